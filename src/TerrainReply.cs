/*
 * Four byte-sized reply codes; zero, the default, matches none of them.
 */
namespace WispShovel.Valheim;

internal enum TerrainReply : byte
{
    Changed = 1,
    Unchanged = 2,
    Rejected = 3,
    Indeterminate = 4
}
