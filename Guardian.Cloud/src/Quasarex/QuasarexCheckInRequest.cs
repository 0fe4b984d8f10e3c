/*
 * An immutable record whose six string properties serialize under the snake_case JSON names set by
 * their attributes.
 */
using System.Text.Json.Serialization;

namespace Guardian.Cloud.Quasarex;

/// <summary>
/// Each positional parameter becomes an init-only property, and the record compares by value across
/// all six strings.
/// </summary>
public sealed record QuasarexCheckInRequest(
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("os_version")] string OsVersion,
    [property: JsonPropertyName("computer_name")] string ComputerName,
    [property: JsonPropertyName("protection")] string Protection,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("install_id")] string InstallId
);
