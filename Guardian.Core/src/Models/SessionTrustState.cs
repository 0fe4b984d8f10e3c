/*
 * Two trust states; Untrusted is zero, so it is the default.
 */
namespace Guardian.Core.Models;

public enum SessionTrustState
{
    Untrusted = 0,
    Trusted = 1
}
