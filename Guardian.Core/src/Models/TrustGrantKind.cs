/*
 * Two kinds of trust grant; TrustedTool is zero, so it is the default.
 */
namespace Guardian.Core.Models;

public enum TrustGrantKind
{
    TrustedTool = 0,
    TrustedSupportSession = 1
}
