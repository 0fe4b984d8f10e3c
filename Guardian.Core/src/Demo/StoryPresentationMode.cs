namespace Guardian.Core.Demo
{
    /// <summary>How an incident story is presented.</summary>
    public enum StoryPresentationMode
    {
        /// <summary>A real incident.</summary>
        RealIncident = 0,

        /// <summary>A product demo playback.</summary>
        ProductDemo = 1
    }
}
