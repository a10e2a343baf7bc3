/*
 * Log severity, serialized by CamelEnumConverter like the other model enums.
 */
using System.Text.Json.Serialization;

namespace Torvono.Models;

[JsonConverter(typeof(CamelEnumConverter<LogLevel>))]
public enum LogLevel { Info, Error, Warning }
