/*
 * One action of the preview: copy Source to DestinationPath, either over the smaller
 * ExistingTarget (Replace) or into the gap on the other side (CopyMissing, no ExistingTarget).
 * IsSelected starts true, so a fresh preview can be synced as it stands, and each change raises
 * PropertyChanged so the window can recount the selection.
 */
using System.ComponentModel;

namespace MusikdateienSyncer;

public sealed class SyncCandidate : INotifyPropertyChanged
{
    private bool _isSelected = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public required SyncActionKind Kind { get; init; }
    public required MediaFileInfo Source { get; init; }
    public MediaFileInfo? ExistingTarget { get; init; }
    public required string DestinationPath { get; init; }
    public required string Direction { get; init; }
    public required string Reason { get; init; }
}
