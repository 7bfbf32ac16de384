/*
 * Checks loading, configuration and journal handling, then the server's handling of peer requests.
 * Config tests read the written .cfg file and the redirected Log. Journal tests seed a file
 * through World's files argument before load, then read it back. Server tests send requests from
 * Peer objects and inspect the snapshots sent back.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using VikingRevival;
using VikingRevival.Core;
using Xunit;

namespace Tests;

public class LoadAndServerTests
{
    [Fact]
    public void LoadBindsConfigAndPatches_DestroyUnpatches()
    {
        using var w = new World(start: false);
        var cfg = File.ReadAllText(w.Cfg);
        // Every Rules field and each presentation key must be bound in the written config.
        foreach (var key in typeof(Rules).GetFields().Select(f => f.Name).Concat(new[] { "HudScale", "EnableDownedIndicators", "IndicatorRange", "EnableDownedAudio", "SoundVolume", "ShowWelcomeOnStartup", "CycleRevivalOption", "Revive" }))
            Assert.Contains("\n" + key + " = ", cfg);
        Assert.Contains("BleedoutSeconds = 1\n", cfg);
        Assert.Contains("Viking Revival 1.1.2 candidate loaded", w.Log.ToString());
        int Patched() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        // Loading patches 26 methods under the plug-in's Harmony id, and destroying its GameObject
        // removes them all.
        Assert.Equal(26, Patched());
        Object.Destroy(w.Plugin.gameObject);
        Assert.Equal(0, Patched());
    }

    [Fact]
    public void OldDefaultsMoveTo60_OutOfRangeDisablesRevival()
    {
        // When all three old values 75/45/25 are present they move to 60. Changing the third to 30
        // leaves the file as written.
        using (var w = new World("BleedoutSeconds = 75\nSecondKnockdownSeconds = 45\nThirdKnockdownSeconds = 25\n", start: false))
            foreach (var key in new[] { "BleedoutSeconds", "SecondKnockdownSeconds", "ThirdKnockdownSeconds" }) Assert.Contains(key + " = 60\n", File.ReadAllText(w.Cfg));
        using (var w = new World("BleedoutSeconds = 75\nSecondKnockdownSeconds = 45\nThirdKnockdownSeconds = 30\n", start: false))
            Assert.Contains("BleedoutSeconds = 75\n", File.ReadAllText(w.Cfg));
        // A ReviveRange of 50 is rejected at load, and a later death logs that revival is
        // unavailable.
        using (var w = new World("ReviveRange = 50\n"))
        {
            Assert.Contains("Invalid gameplay configuration", w.Log.ToString());
            w.Frames(.3);
            w.Kill();
            Assert.Contains("revival unavailable", w.Log.ToString());
        }
    }

    [Fact]
    public void JournalLoadsAttemptsCancelledAndSavesAtomically()
    {
        // A downed player paused at PausedRemaining 20 with PauseUntil 100, and an attempt "t"
        // left open.
        var journal = new Journal { World = World.WorldUid };
        journal.Players.Add(new PlayerState { Id = 5, Life = Life.Downed, Event = "e", Attempt = "t", TimerPaused = true, PausedRemaining = 20, PauseUntil = 100 });
        journal.Attempts.Add(new Attempt { Id = "t", Event = "e", Rescuer = 6, Target = 5 });
        using var w = new World(files: World.WorldUid + ".native-v2.json|" + JsonConvert.SerializeObject(journal));
        w.Frames(.2);
        var saved = JsonConvert.DeserializeObject<Journal>(File.ReadAllText(w.Journal));
        // On load the open attempt is aborted and the timer unpaused: Deadline = 100 + 20 = 120,
        // and the attempt link is cleared.
        Assert.Equal(TransactionPhase.Aborted, saved.Attempts.Single().Phase);
        Assert.Equal((120.0, false, ""), (saved.Players.Single().Deadline, saved.Players.Single().TimerPaused, saved.Players.Single().Attempt));
        // The save leaves a .bak copy and no .tmp file behind.
        Assert.True(File.Exists(w.Journal + ".bak"));
        Assert.False(File.Exists(w.Journal + ".tmp"));
    }

    [Fact]
    public void JournalOfAnotherWorldStopsRevivalAndIsLeftAlone()
    {
        // The journal names world 78 while this world is 77, so revival stops, hello gets no
        // reply, and the file is untouched.
        string text = JsonConvert.SerializeObject(new Journal { World = 78 });
        using var w = new World(files: World.WorldUid + ".native-v2.json|" + text);
        var peer = new Peer(2);
        peer.Spawn(2002, "Bjorn", new Vector3(1, 0, 0));
        w.Frames(.3);
        peer.Send("hello");
        Assert.Empty(peer.States);
        Assert.Contains("Revival stopped after an integration error", w.Log.ToString());
        Assert.Equal(text, File.ReadAllText(w.Journal));
    }

    [Fact]
    public void PeerRequestsChangeServerState()
    {
        using var w = new World();
        var peer = new Peer(2);
        peer.Spawn(2002, "Bjorn", new Vector3(1, 0, 0));
        w.Frames(.2);
        peer.Send("hello");
        Assert.Equal(World.WorldUid, peer.Latest.World);
        // down → Downed, a hit during the window records a penalty, giveup → Dying, and dead →
        // alive with the death acknowledged. Each reply is checked straight after sending.
        peer.Send("down", id: "d1", cause: (int)Cause.Enemy);
        Assert.Equal(Life.Downed, peer.State(2002).Life);
        peer.Send("hit", evt: "d1");
        Assert.True(peer.State(2002).LastPenalty > 0);
        peer.Send("giveup", evt: "d1");
        Assert.Equal(Life.Dying, peer.State(2002).Life);
        peer.Send("dead", evt: "d1");
        Assert.Equal((Life.Alive, true), (peer.State(2002).Life, peer.State(2002).DeathAcknowledged));
        Assert.Contains("\"Id\":2002", File.ReadAllText(w.Journal));
        int seen = peer.States.Count;
        w.Frames(1);
        // A second of frames also brings periodic snapshots, between 3 and 5 of them.
        Assert.InRange(peer.States.Count - seen, 3, 5);
    }

    [Fact]
    public void RequestsDroppedWithoutHelloSessionOrOwnAvatar()
    {
        using var w = new World();
        var peer = new Peer(2);
        peer.Spawn(2002, "Bjorn", new Vector3(1, 0, 0));
        // The thief claims Bjorn's character id without owning it, so its hello gets no snapshot.
        var thief = new Peer(3) { Info = { m_characterID = peer.Info.m_characterID } };
        w.Frames(.2);
        // A down sent before hello is ignored.
        peer.Send("down", id: "d0");
        thief.Send("hello");
        Assert.Empty(thief.States);
        peer.Send("hello");
        Assert.Null(peer.State(2002));
        // Rejected: a stale session, an unexpected "V" field, and a 2048-character pad. The 37
        // cancels that follow leave the next valid down ignored too.
        peer.Send("down", id: "d1", session: "old");
        peer.Raw("{\"Op\":\"down\",\"Id\":\"d2\",\"V\":1,\"Session\":\"" + peer.Latest.Session + "\"}");
        peer.Raw("{\"Op\":\"down\",\"Id\":\"d3\",\"Session\":\"" + peer.Latest.Session + "\",\"Pad\":\"" + new string('x', 2048) + "\"}");
        for (int i = 0; i < 37; i++) peer.Send("cancel", id: "none");
        peer.Send("down", id: "d4");
        Assert.Null(peer.State(2002));
        // After 1.1 s the same valid down is accepted.
        w.Frames(1.1);
        peer.Send("down", id: "d5");
        Assert.Equal("d5", peer.State(2002).Event);
    }

    [Fact]
    public void GonePeerIsDroppedAndItsIdentityFreed()
    {
        using var w = new World("BleedoutSeconds = 30\n");
        var peer = new Peer(2);
        var bjorn = peer.Spawn(2002, "Bjorn", new Vector3(1, 0, 0));
        var other = new Peer(4);
        other.Spawn(3003, "Astrid", new Vector3(2, 0, 0));
        w.Frames(.2);
        peer.Send("hello"); other.Send("hello");
        other.Send("down", id: "d1");
        other.Zdo.Set("dead", true);
        peer.Send("begin", id: "t1", evt: "d1", target: 3003, tier: (int)Tier.None);
        Assert.Equal(TransactionPhase.Channeling, peer.Attempt("t1").Phase);
        var again = new Peer(5);
        // Peer 5 claims peer 2's avatar; even after ownership moves to 5, hello is unanswered
        // while peer 2 is still listed.
        again.Info.m_characterID = peer.Info.m_characterID;
        w.Frames(.1);
        peer.Zdo.SetOwner(5);
        again.Send("hello");
        Assert.Null(again.Latest);
        // Removing peer 2 from the peer list drops it: its channeling attempt is aborted, and the
        // avatar's identity becomes free for peer 5.
        ZNet.instance.GetPeers().Remove(peer.Info);
        w.Frames(.3);
        Assert.Equal(TransactionPhase.Aborted, other.Attempt("t1").Phase);
        again.Send("hello");
        Assert.NotNull(again.Latest);
    }
}
