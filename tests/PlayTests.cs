/*
 * Drives the plug-in end to end through World and Peer. Tests kill or hurt the local avatar,
 * advance time with Frames, and press keys or buttons. They then check screen texts, avatar state,
 * and the snapshots or requests a peer recorded. In server worlds a peer sends requests such as
 * hello, down, begin, hold and receipt, and reads back snapshots. In client worlds a Peer created
 * with server set plays the server: it feeds hand-built snapshots and collects the client's
 * requests.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingRevival;
using VikingRevival.Core;
using Xunit;
using Input = UnityEngine.Input;

namespace Tests;

public class PlayTests
{
    /// <summary>
    /// Custom-data key that holds a mead committed to a revive. While it is present the mead is out
    /// of the inventory.
    /// </summary>
    const string Escrow = "VikingRevival.escrow";
    /// <summary>
    /// Now is fixed at 1000, so other times are read relative to it. Downed(2002, 30) gives
    /// Deadline 1030, shown as "30 s".
    /// </summary>
    static Snapshot State(string session, long sequence, params PlayerState[] players) =>
        new Snapshot { Session = session, Sequence = sequence, World = World.WorldUid, Now = 1000, Rules = new Rules(), Players = players.ToList() };
    /// <summary>
    /// Event "e" matches the Event on hand-built attempts such as the one in CyclesMeads.
    /// </summary>
    static PlayerState Downed(long id, double left) => new PlayerState { Id = id, Life = Life.Downed, Event = "e", Deadline = 1000 + left };
    /// <summary>
    /// Connects Bjorn as peer 2 at the given spot and lets time pass before hello. When down is
    /// set, it reports the avatar downed under event d1 and marks its ZDO dead, as a real downed
    /// player looks.
    /// </summary>
    static Peer Friend(World w, Vector3 at, bool down = true)
    {
        var peer = new Peer(2);
        peer.Spawn(2002, "Bjorn", at);
        w.Frames(.3);
        peer.Send("hello");
        if (down) { peer.Send("down", id: "d1"); peer.Zdo.Set("dead", true); }
        return peer;
    }

    [Fact]
    public void ClientTakesSnapshotsFromServerInOrder()
    {
        // Client world: the peer made with server set is treated as the server, and peer 3 is an
        // ordinary client.
        using var w = new World(server: false);
        var server = new Peer(1, server: true);
        var other = new Peer(3);
        // Bjorn's avatar, owned by peer 3, is marked dead so the downed entry has a body to show.
        Host_Dead(Example.Host.SpawnPlayer(2002, "Bjorn", new Vector3(1, 0, 0), 3));
        w.Frames(.2);
        Assert.Contains(server.Requests, r => r.Op == "hello");
        // RecoveryUntil 1100 against Now 1000 reads as "Recovery 100 s", and Knockdowns 1 as
        // "(1)".
        var me = new PlayerState { Id = World.LocalId, RecoveryUntil = 1100, Knockdowns = 1 };
        server.State(State("s1", 5, Downed(2002, 30), me));
        w.Frames(.1);
        Assert.Contains("Bjorn  ·  30 s", w.Screen);
        Assert.Contains("Recovery  100 s  (1)", w.Screen);
        // A lower sequence from the server and a higher one from a non-server peer are both
        // ignored, so "30 s" stays.
        server.State(State("s1", 4, Downed(2002, 10)));
        other.State(State("s1", 9, Downed(2002, 20)));
        w.Frames(.1);
        Assert.Contains("Bjorn  ·  30 s", w.Screen);
        // A new session is accepted even though its sequence 1 is below the earlier 5.
        server.State(State("s2", 1, Downed(2002, 10)));
        w.Frames(.1);
        Assert.Contains("Bjorn  ·  10 s", w.Screen);
        // The client counts down between snapshots: after 1.2 s the 10 s left becomes 8.8, shown
        // as "9 s".
        w.Frames(1.2);
        Assert.Contains("Bjorn  ·  9 s", w.Screen);
    }
    static void Host_Dead(Player p) => p.GetComponent<ZNetView>().GetZDO().Set("dead", true);

    [Fact]
    public void FatalHitWaitsForServer_ThenRevivedWithServersHealth()
    {
        // BleedoutSeconds 5 from the appended settings wins over the base 1, as the "Revival
        // window 5 s" text confirms.
        using var w = new World("BleedoutSeconds = 5\n");
        w.Local.transform.position = new Vector3(5, 0, 5);
        w.Mead(1);
        var peer = Friend(w, new Vector3(6, 0, 5), down: false);
        // Killing with Bjorn in range leaves the avatar dead with a ragdoll and an emptied
        // inventory, but the game is not waiting to respawn.
        w.Kill();
        var ragdoll = w.Local.GetRagdoll();
        Assert.True(w.Local.IsDead() && ragdoll);
        Assert.Empty(w.Local.GetInventory().GetAllItems());
        Assert.False(Game.instance.WaitingForRespawn());
        // With m_ttl zeroed and frames run, the ragdoll must still exist and no loading screen may
        // appear while downed.
        ragdoll.m_ttl = 0;
        w.Frames(.3);
        Assert.True(ragdoll);
        Assert.False(Game.instance.GetComponent<Hud>().m_loadingScreen.gameObject.activeInHierarchy);
        Assert.Contains("Revival window  5 s", w.Screen);
        string evt = peer.State(World.LocalId).Event;
        // The rescuer begins without a potion tier, against the event the server gave the local
        // player's downed state.
        peer.Send("begin", id: "t1", evt: evt, target: World.LocalId, tier: (int)Tier.None);
        // Holds in 0.1 s steps until the attempt leaves Channeling, at most 20 times. By step 3
        // the local screen shows "Reviving" and a paused timer.
        for (int i = 0; i < 20 && peer.Attempt("t1").Phase == TransactionPhase.Channeling; i++)
        {
            peer.Send("hold", id: "t1", available: true);
            w.Frames(.1);
            if (i == 3) Assert.Contains("(paused)", w.Screen);
            if (i == 3) Assert.Contains("Reviving  ", w.Screen);
        }
        // After the receipt the server marks the player alive with 25 health. The client then
        // applies it at the death spot (5,0,5), removes the ragdoll and shows the avatar again.
        peer.Send("receipt", id: "t1", available: true);
        Assert.Equal((Life.Alive, 25.0), (peer.State(World.LocalId).Life, peer.State(World.LocalId).Health));
        w.Frames(.3);
        Assert.False(w.Local.IsDead());
        Assert.Equal((25f, new Vector3(5, 0, 5)), (w.Local.GetHealth(), w.Local.transform.position));
        Assert.False(ragdoll);
        Assert.True(w.Local.GetVisual().activeInHierarchy);
        Assert.Contains("Revived. Your items remain in the tombstone unless already looted.", w.Texts);
    }

    [Fact]
    public void WindowRunsOut_GameRespawns()
    {
        // With a 1 s window the avatar is still dead at 0.5 s. After 1.7 s the game has respawned
        // it at the origin with 100 health.
        using var w = new World();
        w.Local.transform.position = new Vector3(5, 0, 5);
        w.Frames(.3);
        w.Kill();
        w.Frames(.5);
        Assert.True(w.Local.IsDead());
        w.Frames(1.2);
        Assert.False(w.Local.IsDead());
        Assert.Equal((100f, Vector3.zero), (w.Local.GetHealth(), w.Local.transform.position));
    }

    /// <summary>
    /// Columns: hit type, whether Bjorn is the attacker, AllowPvPRevival, swimming, and whether a
    /// window is expected. Enemy hits and falls get one. Drowning, self hits, swimming deaths and
    /// player kills do not, unless PvP revival is on.
    /// </summary>
    [Theory]
    [InlineData(HitData.HitType.EnemyHit, false, false, false, true)]
    [InlineData(HitData.HitType.Fall, false, false, false, true)]
    [InlineData(HitData.HitType.Drowning, false, false, false, false)]
    [InlineData(HitData.HitType.Self, false, false, false, false)]
    [InlineData(HitData.HitType.EnemyHit, false, false, true, false)]
    [InlineData(HitData.HitType.EnemyHit, true, false, false, false)]
    [InlineData(HitData.HitType.EnemyHit, true, true, false, true)]
    public void OnlyEligibleDeathsGetAWindow(HitData.HitType type, bool pvp, bool allowPvP, bool swimming, bool window)
    {
        using var w = new World(allowPvP ? "AllowPvPRevival = true\n" : "");
        var foe = Friend(w, new Vector3(3, 0, 0), down: false);
        w.Local.m_swimming = swimming;
        // Bjorn is the only other player, so a PvP row makes him the attacker.
        w.Kill(type, pvp ? Player.GetAllPlayers().First(p => p != w.Local) : null);
        w.Frames(.3);
        Assert.Equal(window, w.Screen.Contains("Revival window  1 s"));
        Assert.Equal(window, foe.State(World.LocalId)?.Life == Life.Downed);
        // Without a window the game goes straight to its normal respawn wait.
        Assert.Equal(!window, Game.instance.WaitingForRespawn());
    }

    /// <summary>
    /// As a Harmony prefix, returning false skips Player.OnDeath; Throw makes OnDeath fail instead.
    /// </summary>
    static bool Skip() => false;
    static void Throw() => throw new InvalidOperationException("death broke");

    [Fact]
    public void DeathCutShortOrThrowing_FallsBackToNormalRespawn()
    {
        using var w = new World();
        w.Frames(.3);
        var other = new Harmony("tests.other");
        var death = AccessTools.Method(typeof(Player), "OnDeath");
        try
        {
            // Priority.Last orders this prefix after the other prefixes on OnDeath.
            other.Patch(death, prefix: new HarmonyMethod(typeof(PlayTests), nameof(Skip)) { priority = Priority.Last });
            w.Kill();
            // When the death sequence is skipped, the plug-in logs it and the avatar is not left
            // dead.
            Assert.False(w.Local.IsDead());
            Assert.Contains("Another death patch skipped the expected native death sequence", w.Log.ToString());
            other.UnpatchAll("tests.other");
            other.Patch(death, prefix: new HarmonyMethod(typeof(PlayTests), nameof(Throw)) { priority = Priority.Last });
            // The exception still reaches the caller, but after a few frames the plug-in has
            // logged it and restored full health.
            Assert.Throws<InvalidOperationException>(() => w.Local.CheckDeath());
            w.Frames(.2);
            Assert.Contains("Native death threw before completing", w.Log.ToString());
            Assert.Equal(100f, w.Local.GetHealth());
        }
        finally { other.UnpatchAll("tests.other"); }
    }

    [Theory]
    [InlineData("downed panel")]
    [InlineData("death panel")]
    [InlineData("enter")]
    [InlineData("fallback panel")]
    public void RespawnNow(string way)
    {
        // "death panel" turns revival off so the plain death panel's button is used. The other
        // ways keep a 30 s window open so the respawn comes from the player, not a timeout.
        using var w = new World(way == "death panel" ? "EnableRevival = false\n" : "BleedoutSeconds = 30\n");
        // Headless GUIManager makes the plug-in draw its fallback panel, which is clicked through
        // GUI.Click instead of a Button.
        Jotunn.Managers.GUIManager.Headless = way == "fallback panel";
        w.Local.transform.position = new Vector3(5, 0, 5);
        var peer = Friend(w, new Vector3(3, 0, 0), down: false);
        w.Kill();
        w.Frames(.2);
        if (way.EndsWith("panel") && way != "fallback panel") w.Button("Respawn now").Press();
        if (way == "enter") Input.Press(KeyCode.Return);
        if (way == "fallback panel") { Assert.Contains("Viking Revival - You died", w.Texts); GUI.Click("Respawn now (Enter)"); }
        w.Frames(.2);
        Assert.Equal((false, Vector3.zero), (w.Local.IsDead(), w.Local.transform.position));
        // Choosing to respawn is reported to the server as an acknowledged death. Skipped when
        // revival is off, since there is no downed state.
        if (way != "death panel") Assert.Equal((Life.Alive, true), (peer.State(World.LocalId).Life, peer.State(World.LocalId).DeathAcknowledged));
    }

    [Fact]
    public void HoldReviveNearDownedFriend_CommitsWithMead()
    {
        // Holding R 1.5 s is well past the 0.5 s minor revive. One of the two meads is used, Bjorn
        // ends alive with 25 health, and no escrow entry is left.
        using var w = new World("BleedoutSeconds = 10\n");
        var mead = w.Mead(2);
        var peer = Friend(w, new Vector3(1, 0, 0));
        w.Frames(.3);
        Input.Press(KeyCode.R);
        w.Frames(1.5);
        Assert.Equal((Life.Alive, 25.0), (peer.State(2002).Life, peer.State(2002).Health));
        Assert.Equal(TransactionPhase.Committed, peer.Latest.Attempts.Single().Phase);
        Assert.Equal(1, mead.m_stack);
        Assert.DoesNotContain(Escrow, w.Local.m_customData.Keys);
    }

    [Fact]
    public void ReleaseRangeOrDamageCancel_TimerResumes()
    {
        // A 10 s revive so the hold never finishes. The loop tries three interruptions: releasing
        // R, moving 9 units away, and taking 5 damage.
        using var w = new World("BleedoutSeconds = 30\nMinorReviveSeconds = 10\n");
        var peer = Friend(w, new Vector3(1, 0, 0));
        foreach (var interrupt in new Action[] { () => Input.Release(KeyCode.R), () => w.Local.transform.position = new Vector3(9, 0, 0),
            () => w.Local.ApplyDamage(new HitData { m_damage = 5, m_hitType = HitData.HitType.EnemyHit }) })
        {
            // Each round starts back next to Bjorn with a fresh press.
            w.Local.transform.position = Vector3.zero;
            w.Frames(.1);
            Input.Press(KeyCode.R);
            w.Frames(.4);
            var held = peer.Latest.Attempts.Last();
            Assert.Equal(TransactionPhase.Channeling, held.Phase);
            // The target's bleedout timer is paused for as long as someone is channeling on them.
            Assert.True(peer.State(2002).TimerPaused);
            interrupt();
            w.Frames(.3);
            Assert.Equal(TransactionPhase.Aborted, peer.Attempt(held.Id).Phase);
            // After an abort the target no longer points at the dead attempt, so a new one can
            // start.
            Assert.NotEqual(held.Id, peer.State(2002).Attempt);
            Input.Release(KeyCode.R);
            w.Frames(.1);
        }
        // Only the damage interruption costs health: 100 − 5 = 95.
        Assert.Equal(95f, w.Local.GetHealth());
    }

    [Fact]
    public void CyclesMeads_CancelledEscrowRefunds_KeptWhileInventoryFull()
    {
        // Client world fed by a server peer, so meads go through escrow driven by snapshot phases.
        using var w = new World(server: false);
        var server = new Peer(1, server: true);
        Host_Dead(Example.Host.SpawnPlayer(2002, "Bjorn", new Vector3(1, 0, 0), 3));
        w.Mead(1);
        w.Frames(.1);
        server.State(State("s", 1, Downed(2002, 60)));
        w.Frames(.1);
        Assert.Contains("Minor Healing Mead", w.Screen);
        // With one mead, T cycles the choice from Minor to "No potion" and back to Minor.
        Input.Press(KeyCode.T); w.Frames(.05); Input.Release(KeyCode.T);
        Assert.Contains("No potion", w.Screen);
        Input.Press(KeyCode.T); w.Frames(.05); Input.Release(KeyCode.T);
        Assert.Contains("Minor Healing Mead", w.Screen);
        Input.Press(KeyCode.R);
        w.Frames(.1);
        // Holding R sends a begin carrying the chosen Minor tier.
        var begin = server.Requests.Last(r => r.Op == "begin");
        Assert.Equal((int)Tier.Minor, begin.Tier);
        var attempt = new Attempt { Id = begin.Id, Rescuer = World.LocalId, Target = 2002, Event = "e", Phase = TransactionPhase.Preparing };
        // Each report re-sends the same attempt object with a rising sequence, so later changes to
        // its Phase reach the client.
        void Report(long sequence) { var snapshot = State("s", sequence, Downed(2002, 60)); snapshot.Attempts.Add(attempt); server.State(snapshot); }
        Report(2);
        w.Frames(.1);
        // A Preparing attempt moves the mead into escrow: the inventory empties, the key appears
        // in saved custom data, and the client answers with a receipt.
        var inventory = w.Local.GetInventory().GetAllItems();
        Assert.Empty(inventory);
        Assert.Contains(Escrow, Game.instance.m_savedCustomData.Keys);
        Assert.Contains(server.Requests, r => r.Op == "receipt" && r.Id == begin.Id);
        // Fills the inventory with major mead so a refund has no room.
        for (int i = 0; i < 32; i++) inventory.Add(Example.Host.Item("MeadHealthMajor", 10));
        // Aborting the attempt triggers a refund. With a full inventory the client asks for room
        // and keeps the escrow entry.
        attempt.Phase = TransactionPhase.Aborted;
        Report(3);
        w.Frames(.2);
        Assert.Contains("Make room for your refunded healing mead", w.Texts);
        Assert.Contains(Escrow, w.Local.m_customData.Keys);
        // Freeing one slot lets the refund land on the next frames and clears the escrow key.
        inventory.RemoveAt(0);
        w.Frames(.1);
        Assert.Equal(1, inventory.Count(i => i.m_dropPrefab.name == "MeadHealthMinor"));
        Assert.DoesNotContain(Escrow, w.Local.m_customData.Keys);
    }

    [Fact]
    public void DamageRules()
    {
        using var w = new World(server: false);
        var server = new Peer(1, server: true);
        var foe = Example.Host.SpawnPlayer(2002, "Bjorn", new Vector3(3, 0, 0), 3);
        HitData Hit(HitData.HitType type, Character attacker = null) => new HitData { m_damage = 30, m_hitType = type, m_attacker = attacker };
        w.Frames(.1);
        // ProtectedUntil 1005 against Now 1000 blocks the first 30-damage hit.
        server.State(State("s", 1, new PlayerState { Id = World.LocalId, ProtectedUntil = 1005 }));
        w.Frames(.1);
        w.Local.ApplyDamage(Hit(HitData.HitType.EnemyHit));
        Assert.Equal(100f, w.Local.GetHealth());
        // Once a snapshot drops the protection, the hit lands (100 → 70) and a "hurt" request goes
        // out.
        server.State(State("s", 2, new PlayerState { Id = World.LocalId }));
        w.Frames(.1);
        w.Local.ApplyDamage(Hit(HitData.HitType.EnemyHit));
        Assert.Equal(70f, w.Local.GetHealth());
        Assert.Contains(server.Requests, r => r.Op == "hurt");
        w.Kill();
        Assert.Contains(server.Requests, r => r.Op == "down");
        server.Requests.Clear();
        // While downed, drowning and the PvP hit are reported as "unsafe", the enemy hit and fall
        // as "hit", and poison sends nothing. Health stays at 70 − 1000 = −930.
        foreach (var hit in new[] { Hit(HitData.HitType.Drowning), Hit(HitData.HitType.EnemyHit, foe), Hit(HitData.HitType.EnemyHit), Hit(HitData.HitType.Poisoned), Hit(HitData.HitType.Fall) })
            w.Local.ApplyDamage(hit);
        Assert.Equal(new[] { "unsafe", "unsafe", "hit", "hit" }, server.Requests.Select(r => r.Op).Where(op => op != "hello"));
        Assert.Equal(-930f, w.Local.GetHealth());
    }

    [Fact]
    public void LockedOutWhileDead()
    {
        // A 30 s window keeps the avatar downed for the whole test.
        using var w = new World("BleedoutSeconds = 30\n");
        var p = w.Local;
        var inventory = p.GetInventory();
        var mead = w.Mead(3);
        // Each call reports whether the action went through. All succeed while alive and all are
        // refused once downed, including picking up an item.
        bool[] Actions() => new[] { p.StartAttack(null, false), p.UseItem(inventory, mead, false), p.EquipItem(mead), p.DropItem(inventory, mead, 0),
            p.TeleportTo(p.transform.position, Quaternion.identity, false), p.StartEmote("wave"), p.ActivateGuardianPower(), p.UpdatePlacement(true, 0),
            p.Dodge(Vector3.zero), p.UseStamina(1), p.Jump(), p.ForceJump(Vector3.zero), p.Interact(p.gameObject, false, false), inventory.AddItem(Example.Host.Item("MeadHealthMajor", 1)) };
        Assert.All(Actions(), Assert.True);
        p.SetMoveDir(new Vector3(0, 0, 1));
        w.Frames(.3);
        p.SetMoveDir(Vector3.zero);
        var at = p.transform.position;
        Assert.True(at.z > .5f);
        // While alive, the camera sits 1.8 above the avatar.
        Assert.Equal(1.8f, Camera.main.transform.position.y - at.y, 3);
        w.Kill();
        var ragdoll = p.GetRagdoll();
        Assert.All(Actions(), Assert.False);
        Assert.Empty(inventory.GetAllItems());
        InventoryGui.instance.Show(null);
        Assert.False(InventoryGui.IsVisible());
        p.SetMoveDir(new Vector3(0, 0, 1));
        w.Frames(.3);
        // Once downed, movement input no longer changes x or z, walk speed reads 1.6, and the
        // camera drops to 0.7 above the body.
        Assert.Equal((at.x, at.z), (p.transform.position.x, p.transform.position.z));
        Assert.Equal(1.6f, p.m_walkSpeed);
        Assert.Equal(.7f, Camera.main.transform.position.y - p.transform.position.y, 3);
        // A second death check keeps the same ragdoll instead of making another.
        p.CheckDeath();
        Assert.Same(ragdoll, p.GetRagdoll());
    }

    [Fact]
    public void WelcomePanel()
    {
        // Without a started world the welcome panel shows over the main menu.
        using var w = new World(start: false);
        w.Frames(.1);
        Assert.Contains("How revival works", w.Texts);
        Input.Press(KeyCode.Escape);
        w.Frames(.05);
        Assert.DoesNotContain("How revival works", w.Texts);
        w.Button("Viking Revival").Press();
        w.Frames(.05);
        Assert.Contains("How revival works", w.Texts);
        // Toggling the startup option is written straight back to the config file.
        w.Button("Show on startup: Yes").Press();
        Assert.Contains("Show on startup: No", w.Texts);
        Assert.Contains("ShowWelcomeOnStartup = False", System.IO.File.ReadAllText(w.Cfg));
        w.Button("Continue").Press();
        w.Frames(.05);
        Assert.DoesNotContain("How revival works", w.Texts);
    }

    [Fact]
    public void WorldPanels_MarkersScaleAndWords()
    {
        // HudScale 1.5 and a localization file overriding "hold" alongside an unknown "bogus" key.
        // The panel's hold line reads "Halte R".
        using var w = new World("BleedoutSeconds = 30\n[Presentation]\nHudScale = 1.5\n", files: "localization.json|{\"hold\":\"Halte Use\",\"bogus\":\"x\"}");
        w.Mead(1);
        var friend = Friend(w, new Vector3(1, 0, 1));
        // Six far peers at rising distances each report a downed avatar.
        var far = Enumerable.Range(0, 6).Select(i => new Peer(10 + i)).ToList();
        for (int i = 0; i < 6; i++) far[i].Spawn(3000 + i, "Far" + i, new Vector3(i, 0, 10 + i));
        w.Frames(.1);
        foreach (var peer in far) { peer.Send("hello"); peer.Send("down", id: "f"); }
        w.Frames(.2);
        Assert.Contains("Bjorn  ·  30 s\nMinor Healing Mead  ·  0.5 s\nHalte R\nCycle mead: T\n", w.Screen);
        // Exactly five compact markers with a single-spaced dot appear, besides Bjorn's full panel
        // with its double-spaced dots.
        Assert.Equal(5, w.Texts.Count(t => t.Contains(" · ") && !t.Contains("  ·  ")));
        // The "Revive" object carries the configured HUD scale.
        Assert.Equal(1.5f, PlayerLoop.Objects.First(o => o.name == "Revive").transform.localScale.x);
    }

    [Fact]
    public void PlayerRevivedElsewhereGetsVisualBack()
    {
        // Bjorn's visual is hidden while his ZDO is marked dead, and shown again once it is
        // cleared.
        using var w = new World();
        var peer = Friend(w, new Vector3(3, 0, 0));
        var bjorn = Player.GetAllPlayers().First(p => p != w.Local);
        w.Frames(.1);
        Assert.False(bjorn.GetVisual().activeInHierarchy);
        peer.Zdo.Set("dead", false);
        w.Frames(.1);
        Assert.True(bjorn.GetVisual().activeInHierarchy);
    }
}
