/*
 * Two health labels with implicit values, so reordering them changes their numbers.
 */
namespace Guardian.Core.Presentation;

public enum CapabilityHealthLabel
{
    Watching,
    NeedsAttention
}
