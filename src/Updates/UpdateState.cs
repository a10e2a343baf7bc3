/*
 * Stages of an update check and download, ending Ready or Failed.
 */
namespace Torvono.Updates;

public enum UpdateState { Idle, Checking, UpToDate, Available, Downloading, Ready, Failed }
