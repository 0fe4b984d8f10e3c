/*
 * Story outcomes with implicit values; DetectOnly is zero, so it is the default.
 */
namespace Guardian.Core.Story;

public enum StoryOutcome
{
    DetectOnly,
    Interrupted,
    Partial,
    Failed,
    Unknown
}
