/*
 * Holds a world number, a protocol number defaulting to 2, and lists of player states and
 * attempts.
 */
using System.Collections.Generic;
using VikingRevival.Core;

namespace VikingRevival;

public sealed class Journal
{
    public long World;
    public int Protocol = 2;
    public List<PlayerState> Players = new List<PlayerState>();
    public List<Attempt> Attempts = new List<Attempt>();
}
