/*
 * Declares the shared enumerations; the ones marked with JsonStringEnumConverter are written to
 * JSON as their member names instead of numbers.
 */
using System.Text.Json.Serialization;

namespace Guardian.Core;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BlockCategory
{
    Adult,
    Gambling,
    Social,
    FakeNews,
}

/// <summary>
/// This enum has no converter attribute, so System.Text.Json writes it as its integer value unless
/// the options used add a converter.
/// </summary>
public enum BlockDecision
{
    None,
    Content,
    Ad,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EngineMode
{
    Hosts,
    DnsProxy,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GuardianMode
{
    Partner,
    Guard,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UnlockPhase
{
    Locked,
    Pending,
    Matured,
}

public enum UpdateDecision
{
    SkipDevBuild,
    UpToDate,
    Available,
    Required,
}
