/*
 * Checks the revival core with xUnit: knockdown deadlines and hits, the recovery window that
 * shortens later bleed-outs, the revive transaction from Begin through Hold and Tick to Commit,
 * and the rules, range and lifecycle helpers. Each test builds its own engine from Rules with
 * short fixed timings so every expected deadline can be worked by hand, and Revive runs one whole
 * no-potion revive for the lifecycle tests.
 */
using System;
using VikingRevival.Core;
using Xunit;

namespace Tests;

public class CoreTests
{
    /// <summary>
    /// Connected and downed by an enemy, which KnockDown accepts.
    /// </summary>
    static readonly Eligibility Ok = new Eligibility { Connected = true, Cause = Cause.Enemy };
    /// <summary>
    /// Bleed-outs of 30, 20 and 10 seconds for the first three knockdowns inside a 100-second
    /// window; None-tier revives keep the default 16 seconds.
    /// </summary>
    static RevivalEngine Engine() => new RevivalEngine(new Rules { BleedoutSeconds = 30, SecondKnockdownSeconds = 20, ThirdKnockdownSeconds = 10, RecoveryWindowSeconds = 100, MediumReviveSeconds = 5 });

    /// <summary>A no-potion revive of player 2 by player 1, held every second from now on.</summary>
    static void Revive(RevivalEngine e, string evt, double now)
    {
        Assert.True(e.Begin(1, 2, evt, "t" + evt, Tier.None, now, true, false));
        // Holds each second through now + 16 cover the 16-second None time, so the Commit then is
        // accepted; transaction ids are "t" plus the event.
        for (double t = now + 1; t <= now + 16; t++) { Assert.True(e.Hold(1, "t" + evt, t, true)); e.Tick(t, _ => true); }
        Assert.True(e.Commit(1, "t" + evt, now + 16, true, true));
    }

    [Fact]
    public void KnockdownLifecycle()
    {
        var e = Engine();
        Assert.True(e.KnockDown(2, "a", Ok, 0));
        Assert.Equal(30, e.Get(2).Deadline);
        Assert.False(e.KnockDown(2, "b", Ok, 0));
        Assert.True(e.Hit(2, "a", 1, true));
        Assert.False(e.Hit(2, "a", 1.5, true));
        // The hit at 1 took 5 seconds off, 30 to 25; a second hit half a second later is refused.
        Assert.Equal(25, e.Get(2).Deadline);
        Revive(e, "a", 2);
        Assert.False(e.KnockDown(2, "a", Ok, 30));
        Assert.True(e.KnockDown(2, "b", Ok, 30));
        // The revive committed at 18, so 30 is inside the window and counts as the second
        // knockdown: 30 + 20.
        Assert.Equal(50, e.Get(2).Deadline);
        Revive(e, "b", 31);
        Assert.True(e.KnockDown(2, "c", Ok, 60));
        // Third knockdown: 60 + 10.
        Assert.Equal(70, e.Get(2).Deadline);
        e.Tick(70, _ => true);
        // A tick exactly at the deadline is enough.
        Assert.Equal(Life.Dying, e.Get(2).Life);
        e.AcknowledgeDeath(2, "c");
        Assert.Equal((Life.Alive, 0), (e.Get(2).Life, e.Get(2).Knockdowns));
        Assert.True(e.KnockDown(2, "d", Ok, 80));
        // A stale event id cannot give up.
        Assert.False(e.GiveUp(2, "c"));
        Assert.True(e.GiveUp(2, "d"));
        Assert.Equal(Life.Dying, e.Get(2).Life);
        Assert.True(e.KnockDown(3, "e", Ok, 300));
        e.ForceDeath(3);
        Assert.Equal(Life.Dying, e.Get(3).Life);
        Assert.True(e.KnockDown(4, "f", Ok, 300));
        Assert.True(e.Begin(1, 4, "f", "g", Tier.None, 301, true, false));
        e.Disconnect(1, 301);
        // The reviver disconnecting aborts their open attempt.
        Assert.Equal(TransactionPhase.Aborted, e.Attempts["g"].Phase);
    }

    [Fact]
    public void KnockdownRefusalsAndRecoveryWindow()
    {
        var e = Engine();
        Assert.False(e.KnockDown(2, "", Ok, 0));
        // Empty and 65-character event ids are refused.
        Assert.False(e.KnockDown(2, new string('x', 65), Ok, 0));
        foreach (var cause in new[] { Cause.Drowning, Cause.Scripted, Cause.Pvp })
            Assert.False(e.KnockDown(2, "a", new Eligibility { Connected = true, Cause = cause }, 0));
        Assert.False(e.KnockDown(2, "a", new Eligibility { Connected = true, DeepWater = true }, 0));
        Assert.False(e.KnockDown(2, "a", new Eligibility { Cause = Cause.Enemy }, 0));
        Assert.True(new RevivalEngine(new Rules { AllowPvPRevival = true }).KnockDown(2, "a", new Eligibility { Connected = true, Cause = Cause.Pvp }, 0));
        Assert.True(e.KnockDown(2, "a", Ok, 0));
        Revive(e, "a", 1);
        // The revive commits at 17; a knockdown one second later is still refused.
        Assert.False(e.KnockDown(2, "b", Ok, 18));
        Assert.True(e.KnockDown(2, "b", Ok, 200));
        // 183 seconds after the revive, outside the window, so the count starts over: 200 + 30.
        Assert.Equal(230, e.Get(2).Deadline);
        Assert.False(e.Hit(2, "b", 201, false));
        Assert.True(e.Hit(2, "b", 202, true));
        Assert.True(e.Begin(1, 2, "b", "h", Tier.None, 203, true, false));
        Assert.True(e.Hit(2, "b", 204, true));
        // Begin at 203 froze the remaining time at 225 - 203 = 22, and the hit at 204 took 5 off,
        // giving 17 instead of the 16 a running clock would show.
        Assert.Equal(17, RevivalEngine.Remaining(e.Get(2), 204));
    }

    [Fact]
    public void ReviveTransaction()
    {
        var e = Engine();
        e.KnockDown(2, "a", Ok, 0);
        Assert.True(e.Begin(1, 2, "a", "t", Tier.Medium, 10, true, true));
        // Begin at 10 pauses bleed-out: 30 - 10 = 20 left at 11.
        Assert.Equal(20, RevivalEngine.Remaining(e.Get(2), 11));
        for (int t = 11; t <= 15; t++) { Assert.True(e.Hold(1, "t", t, true)); e.Tick(t, _ => true); }
        // The 5-second Medium time has passed, yet the attempt stays Preparing until Commit.
        Assert.Equal(TransactionPhase.Preparing, e.Attempts["t"].Phase);
        Assert.True(e.Commit(1, "t", 15.5, true, true));
        // Repeating a Commit still returns true.
        Assert.True(e.Commit(1, "t", 15.6, true, true));
        Assert.Equal((Life.Alive, 50.0), (e.Get(2).Life, e.Get(2).Health));
        // Capped at the maximum, and 1 when the maximum is 0.
        Assert.Equal(new[] { 50.0, 100, 1 }, new[] { RevivalEngine.RestoredHealth(50, 100), RevivalEngine.RestoredHealth(150, 100), RevivalEngine.RestoredHealth(5, 0) });
        e.KnockDown(3, "b", Ok, 0);
        Assert.True(e.Begin(1, 3, "b", "u", Tier.Minor, 10, true, true));
        Assert.True(e.Cancel(1, "u", 11));
        // Cancel restarts the clock from the paused 20 seconds: 11 + 20 = 31.
        Assert.Equal(31, e.Get(3).Deadline);
        Assert.Equal(20, RevivalEngine.Remaining(e.Get(3), 11));
    }

    [Fact]
    public void TransactionRefusals()
    {
        var e = Engine();
        e.KnockDown(2, "a", Ok, 0);
        // Refused in turn: self-revive, wrong event, seventh flag false, Minor tier with eighth
        // flag false, undefined tier, target not down.
        Assert.False(e.Begin(2, 2, "a", "x", Tier.None, 1, true, false));
        Assert.False(e.Begin(1, 2, "other", "x", Tier.None, 1, true, false));
        Assert.False(e.Begin(1, 2, "a", "x", Tier.None, 1, false, false));
        Assert.False(e.Begin(1, 2, "a", "x", Tier.Minor, 1, true, false));
        Assert.False(e.Begin(1, 2, "a", "x", (Tier)7, 1, true, true));
        Assert.False(e.Begin(1, 5, "a", "x", Tier.None, 1, true, false));
        Assert.True(e.Begin(1, 2, "a", "x", Tier.None, 1, true, false));
        Assert.False(e.Begin(3, 2, "a", "y", Tier.None, 1, true, false));
        // A Commit half a second after Begin, with no holds, fails and aborts the attempt.
        Assert.False(e.Commit(1, "x", 1.5, true, true));
        Assert.Equal(TransactionPhase.Aborted, e.Attempts["x"].Phase);
        Assert.True(e.Begin(1, 2, "a", "z", Tier.None, 2, true, false));
        // A first Hold 1.5 seconds after Begin is refused.
        Assert.False(e.Hold(1, "z", 3.5, true));
        Assert.True(e.Begin(1, 2, "a", "w", Tier.Major, 4, true, true));
        Assert.False(e.Hold(1, "w", 4.5, false));
        Assert.True(e.Begin(1, 2, "a", "v", Tier.Major, 5, true, true));
        for (int t = 6; t <= 8; t++) { e.Hold(1, "v", t, true); e.Tick(t, _ => true); }
        e.Hold(1, "v", 9, true); e.Tick(11.5, _ => true);
        // No Commit came after the holds, and the tick at 11.5 finds the attempt aborted.
        Assert.Equal(TransactionPhase.Aborted, e.Attempts["v"].Phase);
        Assert.True(e.Begin(1, 2, "a", "r", Tier.None, 12, true, false));
        // A Tick whose check returns false aborts the open attempt.
        e.Tick(12.5, _ => false);
        Assert.Equal(TransactionPhase.Aborted, e.Attempts["r"].Phase);
    }

    [Fact]
    public void RulesValidateAndPerTier()
    {
        var r = new Rules();
        r.Validate();
        Assert.Equal((16.0, 25.0, ""), (r.Seconds(Tier.None), r.Health(Tier.None), Rules.Prefab(Tier.None)));
        Assert.Equal((8.0, 25.0, "MeadHealthMinor"), (r.Seconds(Tier.Minor), r.Health(Tier.Minor), Rules.Prefab(Tier.Minor)));
        Assert.Equal((5.0, 50.0, "MeadHealthMedium"), (r.Seconds(Tier.Medium), r.Health(Tier.Medium), Rules.Prefab(Tier.Medium)));
        Assert.Equal((3.0, 100.0, "MeadHealthMajor"), (r.Seconds(Tier.Major), r.Health(Tier.Major), Rules.Prefab(Tier.Major)));
        Assert.Throws<ArgumentOutOfRangeException>(() => new Rules { ReviveRange = 50 }.Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => new Rules { BleedoutSeconds = double.NaN }.Validate());
        // The engine's constructor validates its Rules too.
        Assert.Throws<ArgumentOutOfRangeException>(() => new RevivalEngine(new Rules { MajorReviveHealth = 0 }));
    }

    [Fact]
    public void AuthorityRangeAllows()
    {
        Assert.True(AuthorityRange.Allows(false, false, 2.5, 2.5));
        Assert.False(AuthorityRange.Allows(false, false, 2.6, 2.5));
        // The second flag set fails unless deadTarget; both flags set fail even with deadTarget;
        // the first flag alone passes with deadSource.
        Assert.False(AuthorityRange.Allows(false, true, 1, 2.5));
        Assert.True(AuthorityRange.Allows(false, true, 1, 2.5, deadTarget: true));
        Assert.False(AuthorityRange.Allows(true, true, 1, 2.5, deadTarget: true));
        Assert.True(AuthorityRange.Allows(true, false, 1, 2.5, deadSource: true));
        // NaN and negative distances fail.
        Assert.False(AuthorityRange.Allows(false, false, double.NaN, 2.5));
        Assert.False(AuthorityRange.Allows(false, false, -1, 2.5));
    }

    [Fact]
    public void LocalLifecycleReconcile()
    {
        PlayerState S(Life life, double health = 0, bool ack = false) => new PlayerState { Event = "e", Life = life, Health = health, DeathAcknowledged = ack };
        // The state's event matching the third argument: Dying is acknowledged, acknowledged Alive
        // clears.
        Assert.Equal(LocalAction.AcknowledgeDeath, LocalLifecycle.Reconcile(S(Life.Dying), "", "e"));
        Assert.Equal(LocalAction.ClearPending, LocalLifecycle.Reconcile(S(Life.Alive, ack: true), "e", "e"));
        // Both arguments empty: Dying dies, Alive does nothing.
        Assert.Equal(LocalAction.Die, LocalLifecycle.Reconcile(S(Life.Dying), "", ""));
        Assert.Equal(LocalAction.None, LocalLifecycle.Reconcile(S(Life.Alive), "", ""));
        // A second argument with no state, or naming another event, means Die.
        Assert.Equal(LocalAction.Die, LocalLifecycle.Reconcile(null, "e", ""));
        Assert.Equal(LocalAction.Die, LocalLifecycle.Reconcile(S(Life.Alive), "old", ""));
        // Second argument matching: Downed waits, acknowledged Alive clears, Alive with health
        // restores the revive, Alive without health dies.
        Assert.Equal(LocalAction.None, LocalLifecycle.Reconcile(S(Life.Downed), "e", ""));
        Assert.Equal(LocalAction.ClearPending, LocalLifecycle.Reconcile(S(Life.Alive, ack: true), "e", ""));
        Assert.Equal(LocalAction.RestoreRevive, LocalLifecycle.Reconcile(S(Life.Alive, 25), "e", ""));
        Assert.Equal(LocalAction.Die, LocalLifecycle.Reconcile(S(Life.Alive), "e", ""));
    }

    [Fact]
    public void NativeDeathDecide()
    {
        var downed = new PlayerState { Event = "e", Life = Life.Downed, Deadline = 10 };
        // With the fourth flag set the player respawns; with another event id they wait.
        Assert.Equal(DeathDecision.Respawn, NativeDeathLifecycle.Decide(downed, "e", true, true, 0, 3));
        Assert.Equal(DeathDecision.Wait, NativeDeathLifecycle.Decide(downed, "other", true, false, 0, 3));
        // Third flag false respawns at once; true waits until the deadline of 10.
        Assert.Equal(DeathDecision.Respawn, NativeDeathLifecycle.Decide(downed, "e", false, false, 5, 3));
        Assert.Equal(DeathDecision.Wait, NativeDeathLifecycle.Decide(downed, "e", true, false, 5, 3));
        Assert.Equal(DeathDecision.Respawn, NativeDeathLifecycle.Decide(downed, "e", true, false, 10, 3));
        // Restored health gives Revive until the death is acknowledged.
        Assert.Equal(DeathDecision.Revive, NativeDeathLifecycle.Decide(new PlayerState { Event = "e", Health = 25 }, "e", true, false, 5, 3));
        Assert.Equal(DeathDecision.Respawn, NativeDeathLifecycle.Decide(new PlayerState { Event = "e", Health = 25, DeathAcknowledged = true }, "e", true, false, 5, 3));
    }
}
