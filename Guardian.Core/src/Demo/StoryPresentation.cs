namespace Guardian.Core.Demo;

/// <summary>Where the threat story came from (presentation only; does not change incident data).</summary>
public static class StoryPresentation
{
    /// <summary>
    /// True only for ProductDemo; every other mode is treated as real data.
    /// </summary>
    public static bool IsProductDemoSimulation(StoryPresentationMode presentationMode) =>
        presentationMode == StoryPresentationMode.ProductDemo;

    /// <summary>The service's story is not fetched while the demo is shown.</summary>
    public static bool ShouldSkipServiceStoryFetch(StoryPresentationMode presentationMode) =>
        presentationMode == StoryPresentationMode.ProductDemo;
}
