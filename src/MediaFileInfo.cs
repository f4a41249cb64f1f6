/*
 * Describes one media file found by a scan: where it lies, its path relative to the scanned root,
 * its size and dates, and the bitrate read through the shell when Windows offers one. SizeDisplay
 * gives the exact byte count, so two different sizes never read the same in a Replace reason.
 */
namespace MusikdateienSyncer;

public sealed record MediaFileInfo(string FullPath, string RelativePath, string Name, long Size,
    DateTime Created, DateTime Modified, uint? Bitrate)
{
    public string SizeDisplay => $"{Size:N0} Bytes";
}
