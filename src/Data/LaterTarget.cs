/*
 * Immutable record for a title saved for later; Season and Episode default to null, so a whole
 * title needs only its category and id.
 */
using Gardanor.Api;

namespace Gardanor.Data;

public sealed record LaterTarget(MediaCategory Category, int TmdbId, int? Season = null, int? Episode = null);
