/*
 * Lifecycle of a forward: Stopped, Starting, then Running or Failed.
 */
namespace Torvono.Services;

public enum ForwardState { Stopped, Starting, Running, Failed }
