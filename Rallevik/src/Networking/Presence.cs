/*
 * Position, colour index, name and death state of one friend.
 */
namespace Rallevik.Networking
{
    internal sealed class Presence { internal long Id, OwnerId; internal int ColorIndex; internal float X, Y, Z; internal bool Dead; internal string Name = ""; }
}
