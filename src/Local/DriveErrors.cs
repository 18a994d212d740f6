/*
 * Turns an upload failure into one user-facing line that names the drive.
 */
using Gardanor.Api;

namespace Gardanor.Local;

/// <summary>
/// A refused upload's own words when the backend says them, a refusal line when
/// the drive answered with a status, the generic line otherwise.
/// </summary>
public static class DriveErrors
{
    /// <summary>
    /// An upstream_error whose DetailStatus is null or 0 falls through to the generic line, as does
    /// any non-API exception.
    /// </summary>
    public static string Text(Exception failure, string driveName) => failure switch
    {
        ApiException { Code: "bad_request" or "conflict" } refused => refused.Message,
        ApiException { Code: "upstream_error", DetailStatus: not null and not 0 } =>
            $"{driveName} didn’t accept this. Try again in a moment.",
        _ => $"Could not reach {driveName}",
    };
}
