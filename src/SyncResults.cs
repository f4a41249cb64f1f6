/*
 * What SyncPlanner hands back to the window. A scan gives the Replace and CopyMissing candidates,
 * the number of media files on each side and the warnings for entries it could not read; a sync
 * gives the number of files copied and one failure, with its message, for each file that was not.
 */
namespace MusikdateienSyncer;

public sealed record ScanResult(IReadOnlyList<SyncCandidate> Replacements, IReadOnlyList<SyncCandidate> Missing,
    int LeftCount, int RightCount, IReadOnlyList<string> Warnings);

public sealed record SyncResult(int Completed, IReadOnlyList<SyncFailure> Failures);

public sealed record SyncFailure(string RelativePath, string Message);
