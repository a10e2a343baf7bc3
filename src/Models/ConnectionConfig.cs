/*
 * Enums for host connection settings; each type's JsonConverter attribute makes System.Text.Json
 * use CamelEnumConverter for it by default.
 */
using System.Text.Json.Serialization;

namespace Torvono.Models;

[JsonConverter(typeof(CamelEnumConverter<HostProtocol>))]
public enum HostProtocol { Ssh, Rdp }

[JsonConverter(typeof(CamelEnumConverter<AuthMethod>))]
public enum AuthMethod { Password, PrivateKey, System }

[JsonConverter(typeof(CamelEnumConverter<HostOS>))]
public enum HostOS { Unix, Windows }

[JsonConverter(typeof(CamelEnumConverter<ForwardKind>))]
public enum ForwardKind { Local, Remote, Dynamic }
