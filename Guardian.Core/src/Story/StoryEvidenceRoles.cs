/*
 * Holds story evidence role names; only Related is defined.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Core.Story;

public static class StoryEvidenceRoles
{
    public const string Related = "Related";
}
