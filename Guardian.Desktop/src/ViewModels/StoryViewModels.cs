using Guardian.Core.Demo;
using Guardian.Core.Story;

namespace Guardian.Desktop.ViewModels;

/// <summary>What StoryPage is opened with; a prefetched snapshot saves the service round trip.</summary>
public sealed record StoryNavigationArgs(
    Guid IncidentId,
    Guid? DecisionId,
    IncidentStorySnapshot? PrefetchedSnapshot,
    StoryPresentationMode PresentationMode);

public sealed record StoryBeatVm(string Time, string Description);

public sealed record StoryTechnicalEvidenceVm(string Summary, string? PathLine, string? HashLine);
