/*
 * Being a positional record, it gets value equality, printing and deconstruction from C# itself.
 */

namespace Gardanor.Screens;

/// <summary>
/// ResumeAt defaults to null when omitted.
/// </summary>
public sealed record EpisodeRef(int Season, int Episode, int? ResumeAt = null);
