/*
 * Holds a sequence number, world number, a double Now, rules, version 2, a session string, and
 * lists of player states and attempts.
 */
using System.Collections.Generic;
using VikingRevival.Core;

namespace VikingRevival;

public sealed class Snapshot
{
    public long Sequence;
    public long World;
    public double Now;
    public Rules Rules;
    public int V = 2;
    public string Session = "";
    public List<PlayerState> Players = new List<PlayerState>();
    public List<Attempt> Attempts = new List<Attempt>();
}
