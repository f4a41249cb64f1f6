/*
 * Runs SyncPlanner.Scan and SyncPlanner.ExecuteAsync on two small folder trees, A and B, made in a
 * temporary folder for each test, as the main window joins them: the scan's candidates go to the
 * sync unchanged, apart from the selection.
 */
using System.Security.Cryptography;
using Xunit;

namespace MusikdateienSyncer.Tests;

/// <summary>
/// xUnit makes a new instance for each test, so every test gets its own _root with empty A and B
/// folders, and Dispose deletes the root afterwards.
/// </summary>
public sealed class SyncPlannerTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format adds 32 hex digits, so tests running side by side never share a root.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "syncer-" + Guid.NewGuid().ToString("N"));
    private string A => Path.Combine(_root, "A");
    private string B => Path.Combine(_root, "B");

    public SyncPlannerTests()
    {
        Directory.CreateDirectory(A);
        Directory.CreateDirectory(B);
    }

    /// <summary>
    /// The recursive delete removes both trees together with anything the sync wrote into them.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Parent folders are created first, because WriteAllBytes does not create missing ones.
    /// </summary>
    private static void Write(string root, string relative, int size)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Random content means two files of equal size still differ, so the byte comparisons after
        // a sync prove that a copy really took place.
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
    }

    [Fact]
    public void Scan_PairsFilesByRelativePathAndPlansReplaceAndCopyMissing()
    {
        // Folder, name and extension differ only in case, yet the scan pairs them; 3001 against
        // 3000 bytes makes A the larger side.
        Write(A, "Album/Song.mp3", 3001);
        Write(B, "album/song.MP3", 3000);
        Write(A, "Live.wav", 10);
        Write(B, "Live.wav", 20);
        // Equal sizes on both sides yield no candidate at all.
        Write(A, "Same.mp3", 50);
        Write(B, "Same.mp3", 50);
        Write(A, "Only/Clip.mp4", 5);
        Write(B, "Extra.mp3", 7);
        // The .jpg and .txt files are not media, which leaves four counted on each side: Song,
        // Live, Same and Clip on A, and song, Live, Same and Extra on B.
        Write(A, "Cover.jpg", 99);
        Write(B, "notes.txt", 1);

        var result = SyncPlanner.Scan(A, B);

        Assert.Equal(4, result.LeftCount);
        Assert.Equal(4, result.RightCount);
        Assert.Empty(result.Warnings);
        // Assert.Collection also checks order, and the lists expected here run by relative path:
        // Album before Live, Extra before Only.
        Assert.Collection(result.Replacements,
            song =>
            {
                Assert.Equal(SyncActionKind.Replace, song.Kind);
                Assert.Equal(Path.Combine(A, "Album", "Song.mp3"), song.Source.FullPath);
                // The destination keeps B's own spelling rather than taking A's.
                Assert.Equal(Path.Combine(B, "album", "song.MP3"), song.DestinationPath);
                Assert.Equal(song.DestinationPath, song.ExistingTarget!.FullPath);
                Assert.Equal("A → B", song.Direction);
                // With a one-byte difference, SizeDisplay's N0 format still shows every digit, so
                // the two texts differ.
                Assert.NotEqual(song.Source.SizeDisplay, song.ExistingTarget.SizeDisplay);
            },
            live =>
            {
                // Live.wav is larger on B, 20 bytes against 10, so this replacement runs from B to
                // A.
                Assert.Equal(Path.Combine(B, "Live.wav"), live.Source.FullPath);
                Assert.Equal(Path.Combine(A, "Live.wav"), live.DestinationPath);
                Assert.Equal("B → A", live.Direction);
            });
        Assert.Collection(result.Missing,
            extra =>
            {
                Assert.Equal(SyncActionKind.CopyMissing, extra.Kind);
                Assert.Null(extra.ExistingTarget);
                Assert.Equal(Path.Combine(A, "Extra.mp3"), extra.DestinationPath);
                Assert.Equal("B → A", extra.Direction);
            },
            clip =>
            {
                Assert.Equal(Path.Combine(A, "Only", "Clip.mp4"), clip.Source.FullPath);
                Assert.Equal(Path.Combine(B, "Only", "Clip.mp4"), clip.DestinationPath);
                Assert.Equal("A → B", clip.Direction);
            });
    }

    [Fact]
    public void Scan_RefusesEmptySameNestedAndMissingFolders()
    {
        Directory.CreateDirectory(Path.Combine(A, "Sub"));
        Directory.CreateDirectory(A + "2");

        Assert.Throws<ArgumentException>(() => SyncPlanner.Scan("", B));
        // A trailing separator must not make the same folder look like a different one.
        Assert.Throws<ArgumentException>(() => SyncPlanner.Scan(A, A + Path.DirectorySeparatorChar));
        Assert.Throws<ArgumentException>(() => SyncPlanner.Scan(Path.Combine(A, "Sub"), A));
        Assert.Throws<DirectoryNotFoundException>(() => SyncPlanner.Scan(A, Path.Combine(B, "Gone")));
        // A sibling whose name only starts like the other folder is not nested.
        SyncPlanner.Scan(A, A + "2");
    }

    [Fact]
    public async Task ExecuteAsync_CopiesTheSelectedCandidatesOnly()
    {
        Write(A, "Album/Song.mp3", 3000);
        Write(B, "Album/Song.mp3", 1000);
        Write(A, "New/Deep/Clip.mp4", 500);
        Write(B, "Skip.wav", 40);
        var scan = SyncPlanner.Scan(A, B);
        scan.Missing.Single(x => x.Source.Name == "Skip.wav").IsSelected = false;

        // The unselected candidate is passed in as well, so ExecuteAsync itself must skip it; the
        // two done are Song and Clip.
        var result = await SyncPlanner.ExecuteAsync(scan.Replacements.Concat(scan.Missing));

        Assert.Equal(2, result.Completed);
        Assert.Empty(result.Failures);
        Assert.Equal(File.ReadAllBytes(Path.Combine(A, "Album/Song.mp3")), File.ReadAllBytes(Path.Combine(B, "Album/Song.mp3")));
        // New/Deep does not exist on B before the sync, so the copy has to create it.
        Assert.Equal(File.ReadAllBytes(Path.Combine(A, "New/Deep/Clip.mp4")), File.ReadAllBytes(Path.Combine(B, "New/Deep/Clip.mp4")));
        Assert.False(File.Exists(Path.Combine(A, "Skip.wav")));
        // No file ending in .tmp may remain anywhere under either tree.
        Assert.Empty(Directory.GetFiles(_root, "*.tmp", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task ExecuteAsync_RecordsFoldersChangedSinceTheScanAsFailuresAndGoesOn()
    {
        Write(A, "Grown.mp3", 300);
        Write(B, "Grown.mp3", 100);
        Write(A, "Appeared.wav", 10);
        Write(A, "Fine.mp4", 20);
        var scan = SyncPlanner.Scan(A, B);
        // After the scan, B's Grown.mp3 becomes larger than A's 300 bytes and Appeared.wav shows
        // up on B, so both planned copies would now overwrite a file the scan never saw.
        Write(B, "Grown.mp3", 400);
        Write(B, "Appeared.wav", 5);
        var progress = new ProgressLog();

        var result = await SyncPlanner.ExecuteAsync(scan.Replacements.Concat(scan.Missing), progress);

        Assert.Equal(1, result.Completed);
        // Failures follow the order of the candidates: the replacement first, then the missing
        // copy.
        Assert.Equal(new[] { "Grown.mp3", "Appeared.wav" }, result.Failures.Select(x => x.RelativePath));
        // Neither changed file on B was overwritten.
        Assert.Equal(400, new FileInfo(Path.Combine(B, "Grown.mp3")).Length);
        Assert.Equal(5, new FileInfo(Path.Combine(B, "Appeared.wav")).Length);
        Assert.True(File.Exists(Path.Combine(B, "Fine.mp4")));
        // Progress counts failed candidates too, so the last report is three of three.
        Assert.Equal((3, 3), (progress.Last.Completed, progress.Last.Total));
    }

    /// <summary>
    /// Keeps only the latest report, which is all the test checks.
    /// </summary>
    private sealed class ProgressLog : IProgress<(int Completed, int Total, string CurrentPath)>
    {
        public (int Completed, int Total, string CurrentPath) Last { get; private set; }
        public void Report((int Completed, int Total, string CurrentPath) value) => Last = value;
    }
}
