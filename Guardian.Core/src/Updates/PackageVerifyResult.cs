/*
 * Outcome of a package check; Ok is one shared success instance with no error.
 */
namespace Guardian.Core.Updates;

public sealed record PackageVerifyResult(bool Success, string? Error)
{
    public static PackageVerifyResult Ok { get; } = new(true, null);

    public static PackageVerifyResult Fail(string error) => new(false, error);
}
