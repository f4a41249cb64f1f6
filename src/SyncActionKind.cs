/*
 * Names the two actions a sync candidate can carry out.
 */
namespace MusikdateienSyncer;

public enum SyncActionKind
{
    Replace,
    CopyMissing
}
