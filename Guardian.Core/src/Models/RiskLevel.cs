/*
 * Ranks risk from None (0) to Critical (4), so levels compare numerically.
 */
namespace Guardian.Core.Models
{
    public enum RiskLevel
    {
        None = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Critical = 4
    }
}
