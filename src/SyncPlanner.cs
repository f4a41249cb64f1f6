/*
 * Compares two separate folder trees of .mp3, .mp4 and .wav files by case-insensitive relative
 * path, and copies the chosen files between them. Scan validates both roots and indexes each tree.
 * A path found on only one side becomes a CopyMissing candidate, and a path on both sides with
 * different sizes becomes a Replace candidate taken from the larger file. ExecuteAsync copies the
 * candidates marked as selected, and re-checks the scan's conditions first because the folders may
 * have changed since.
 */
using System.IO;

namespace MusikdateienSyncer;

public static class SyncPlanner
{
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".mp4", ".wav"
    };

    public static ScanResult Scan(string leftRoot, string rightRoot, CancellationToken cancellationToken = default)
    {
        // Both roots are normalized before the relationship check, so trailing separators or
        // relative input cannot hide that they are the same folder or nested folders.
        leftRoot = NormalizeAndValidateRoot(leftRoot);
        rightRoot = NormalizeAndValidateRoot(rightRoot);
        ValidateRootRelationship(leftRoot, rightRoot);

        var warnings = new List<string>();
        var left = Enumerate(leftRoot, warnings, cancellationToken);
        var right = Enumerate(rightRoot, warnings, cancellationToken);
        var replacements = new List<SyncCandidate>();
        var missing = new List<SyncCandidate>();
        // Keys are relative paths, so "Album\Song.mp3" on A and "album\song.MP3" on B are one
        // entry. The union is sorted to give a stable display order.
        var names = left.Keys.Union(right.Keys, StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase);

        foreach (var relative in names)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var hasLeft = left.TryGetValue(relative, out var leftFile);
            var hasRight = right.TryGetValue(relative, out var rightFile);

            // Paths found on one side only go to the missing list, with the destination built
            // under the opposite root from the same relative path.
            if (hasLeft && !hasRight)
            {
                missing.Add(CreateMissing(leftFile!, Path.Combine(rightRoot, relative), "A → B"));
            }
            else if (!hasLeft && hasRight)
            {
                missing.Add(CreateMissing(rightFile!, Path.Combine(leftRoot, relative), "B → A"));
            }
            else if (leftFile!.Size != rightFile!.Size)
            {
                // Example: A has 5,000,000 bytes and B has 4,200,000, so A is the source, B's file
                // is overwritten and the direction is "A → B". Modification times only change the
                // wording of Reason, never which file wins.
                var source = leftFile.Size > rightFile.Size ? leftFile : rightFile;
                var existing = ReferenceEquals(source, leftFile) ? rightFile : leftFile;
                var direction = ReferenceEquals(source, leftFile) ? "A → B" : "B → A";
                var newerNote = source.Modified > existing.Modified ? "größer und neuer" :
                    source.Modified < existing.Modified ? "größer (trotz älterem Änderungsdatum)" : "größer";
                replacements.Add(new SyncCandidate
                {
                    Kind = SyncActionKind.Replace,
                    Source = source,
                    ExistingTarget = existing,
                    DestinationPath = existing.FullPath,
                    Direction = direction,
                    Reason = $"Quelle ist {newerNote}: {source.SizeDisplay} statt {existing.SizeDisplay}"
                });
            }
        }

        return new ScanResult(replacements, missing, left.Count, right.Count, warnings);
    }

    public static async Task<SyncResult> ExecuteAsync(IEnumerable<SyncCandidate> candidates,
        IProgress<(int Completed, int Total, string CurrentPath)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var selected = candidates.Where(x => x.IsSelected).ToList();
        var failures = new List<SyncFailure>();
        var completed = 0;

        foreach (var candidate in selected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await CopyOneAsync(candidate, cancellationToken);
                completed++;
            }
            catch (Exception ex)
            {
                // A failing file is recorded with its message and the loop moves on, so one bad
                // copy does not stop the rest.
                failures.Add(new SyncFailure(candidate.Source.RelativePath, ex.Message));
            }
            // The first number counts processed items, successes plus failures, so progress
            // reaches the total even when some copies fail.
            progress?.Report((completed + failures.Count, selected.Count, candidate.Source.RelativePath));
        }

        return new SyncResult(completed, failures);
    }

    /// <summary>
    /// Throws when the state seen at scan time no longer holds: the source is gone, a Replace
    /// target has vanished or is no longer smaller, or a CopyMissing target has appeared in the
    /// meantime.
    /// </summary>
    private static async Task CopyOneAsync(SyncCandidate candidate, CancellationToken cancellationToken)
    {
        var sourceInfo = new FileInfo(candidate.Source.FullPath);
        if (!sourceInfo.Exists) throw new FileNotFoundException("Die Quelldatei ist nicht mehr vorhanden.", sourceInfo.FullName);

        if (candidate.Kind == SyncActionKind.Replace)
        {
            var destination = new FileInfo(candidate.DestinationPath);
            if (!destination.Exists) throw new IOException("Die Zieldatei wurde seit der Vorschau entfernt. Bitte neu einlesen.");
            // Current lengths are compared, so a source that shrank or a target that grew after
            // the scan is rejected instead of overwriting a larger file.
            if (sourceInfo.Length <= destination.Length)
                throw new IOException("Die Größenregel ist nicht mehr erfüllt. Bitte neu einlesen.");
        }
        else if (File.Exists(candidate.DestinationPath))
        {
            throw new IOException("Am Ziel existiert inzwischen eine Datei. Bitte neu einlesen.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(candidate.DestinationPath)
            ?? throw new IOException("Der Zielordner konnte nicht ermittelt werden."));
        // The temporary file sits next to the destination with a unique suffix, so the final Move
        // is a rename inside the destination folder and a half-written copy never carries the real
        // name.
        var tempPath = candidate.DestinationPath + $".sync-{Guid.NewGuid():N}.tmp";
        try
        {
            // CreateNew fails if the temporary name already exists, and FileShare.None keeps other
            // processes from opening the file while it is being written.
            await using (var input = new FileStream(sourceInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            await using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await input.CopyToAsync(output, 128 * 1024, cancellationToken);
                await output.FlushAsync(cancellationToken);
            }

            var tempInfo = new FileInfo(tempPath);
            if (tempInfo.Length != sourceInfo.Length)
                throw new IOException("Die kopierte Dateigröße stimmt nicht mit der Quelle überein.");

            File.Move(tempPath, candidate.DestinationPath, overwrite: true);
            File.SetCreationTime(candidate.DestinationPath, sourceInfo.CreationTime);
            File.SetLastWriteTime(candidate.DestinationPath, sourceInfo.LastWriteTime);
        }
        finally
        {
            // This also runs after success, but a successful Move leaves nothing at the temporary
            // path, so only leftovers from failed or cancelled copies are deleted.
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    private static SyncCandidate CreateMissing(MediaFileInfo source, string destination, string direction) => new()
    {
        Kind = SyncActionKind.CopyMissing,
        Source = source,
        DestinationPath = destination,
        Direction = direction,
        Reason = "Datei fehlt auf der Gegenseite"
    };

    private static Dictionary<string, MediaFileInfo> Enumerate(string root, List<string> warnings, CancellationToken cancellationToken)
    {
        var files = new Dictionary<string, MediaFileInfo>(StringComparer.OrdinalIgnoreCase);
        // Inaccessible entries are skipped silently, and entries with reparse-point or system
        // attributes are left out, so linked folders are not walked into.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System
        };

        try
        {
            foreach (var path in Directory.EnumerateFiles(root, "*", options))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!SupportedExtensions.Contains(Path.GetExtension(path))) continue;
                try
                {
                    var info = new FileInfo(path);
                    var relative = Path.GetRelativePath(root, path);
                    files[relative] = new MediaFileInfo(info.FullName, relative, info.Name, info.Length,
                        info.CreationTime, info.LastWriteTime, MediaMetadataReader.TryGetBitrate(info.FullName));
                }
                catch (Exception ex)
                {
                    warnings.Add($"{path}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            // An error while walking the tree ends the enumeration, but the files gathered up to
            // that point are still returned.
            warnings.Add($"{root}: {ex.Message}");
        }
        return files;
    }

    private static string NormalizeAndValidateRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Bitte beide Ordner auswählen.");
        // A trailing separator is removed so that "D:\Music\" and "D:\Music" compare equal. A drive
        // root such as "E:\" keeps it, because "E:" alone would mean the drive's current folder.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException($"Der Ordner wurde nicht gefunden: {full}");
        return full;
    }

    private static void ValidateRootRelationship(string left, string right)
    {
        if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Ordner A und Ordner B müssen verschieden sein.");
        var separator = Path.DirectorySeparatorChar.ToString();
        // Appending the separator limits prefix matches to whole folder names: "D:\Music" with
        // "D:\Music\Rock" is rejected, while "D:\Music" with "D:\Music2" passes. A drive root
        // already ends with the separator, so it is not doubled.
        if (left.StartsWith(right.TrimEnd(Path.DirectorySeparatorChar) + separator, StringComparison.OrdinalIgnoreCase) ||
            right.StartsWith(left.TrimEnd(Path.DirectorySeparatorChar) + separator, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Die Ordner dürfen nicht ineinander liegen. Wählen Sie zwei getrennte Ordner.");
    }
}
