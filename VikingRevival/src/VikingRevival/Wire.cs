/*
 * Carries a target number, tier and cause codes, two flags, version 2 and four strings defaulting
 * to empty.
 */
namespace VikingRevival;

public sealed class Wire
{
    public long Target;
    public int Tier;
    public int Cause;
    public bool Available;
    public bool Water;
    public int V = 2;
    public string Op = "";
    public string Id = "";
    public string Event = "";
    public string Session = "";
}
