/*
 * Gives each test its own plug-in world. World writes a temporary config directory with a
 * one-second bleedout and a half-second minor revive, then sends console output to Log. It loads
 * the plug-in through Host and can start a world, and Dispose undoes each step. Peer adds another
 * connection through ZRpc.Connect and decodes incoming VR2_State and VR2_Request JSON into States
 * and Requests. It sends Wire requests stamped with the last session it saw. Parallel test runs
 * are off because World swaps the global console writer and drives static Host, Input and
 * GUIManager state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Newtonsoft.Json;
using UnityEngine;
using VikingRevival;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The plug-in loaded by the stand-in host from a config file of short timings, in a world of its own.</summary>
public sealed class World : IDisposable
{
    /// <summary>
    /// WorldUid also names the journal file (see Journal), and LocalId is the player id Start gives
    /// the local avatar.
    /// </summary>
    public const long WorldUid = 77, LocalId = 1001;
    /// <summary>
    /// A new GUID-named temp directory for each World, so config and journal files from other runs
    /// cannot leak in; Dispose deletes it recursively.
    /// </summary>
    public readonly string Config = Path.Combine(Path.GetTempPath(), "vr-" + Guid.NewGuid().ToString("N"));
    public readonly StringWriter Log = new StringWriter();
    /// <summary>
    /// Captured before the constructor redirects output, so Dispose can put the real writer back.
    /// </summary>
    readonly TextWriter console = System.Console.Out;
    public readonly Plugin Plugin;
    public Player Local;

    /// <summary>
    /// settings is appended after the base [Server] lines and may open its own section, as
    /// "[Presentation]" does. files is "name|content", written into the VikingRevival folder before
    /// the plug-in loads.
    /// </summary>
    public World(string settings = "", bool server = true, bool start = true, string files = null)
    {
        Directory.CreateDirectory(Path.Combine(Config, "VikingRevival"));
        // Cfg reads only the static Plugin.Guid, so it works here before the Plugin field is
        // assigned.
        File.WriteAllText(Cfg, "[Server]\nBleedoutSeconds = 1\nMinorReviveSeconds = 0.5\n" + settings);
        // The text is split on every '|' and only the first two pieces are used, so content
        // containing '|' would be cut short.
        if (files != null) File.WriteAllText(Path.Combine(Config, "VikingRevival", files.Split('|')[0]), files.Split('|')[1]);
        // Redirected before Host.Load so the plug-in's load message lands in Log.
        System.Console.SetOut(Log);
        Host.MainMenu();
        Plugin = Host.Load(Config);
        if (start) Start(server);
    }
    public string Cfg => Path.Combine(Config, Plugin.Guid + ".cfg");
    public string Journal => Path.Combine(Config, "VikingRevival", WorldUid + ".native-v2.json");
    /// <summary>
    /// A server world passes 1 and a client world passes 2 as the second count. The local avatar is
    /// always Ragnhild with LocalId.
    /// </summary>
    public void Start(bool server) => Local = Host.StartWorld(server, WorldUid, server ? 1 : 2, LocalId, "Ragnhild");
    public List<string> Texts => Host.Texts();
    /// <summary>
    /// Joins all texts with newlines so a test can match a multi-line block, as WorldPanels does.
    /// </summary>
    public string Screen => string.Join("\n", Texts);
    public void Frames(double seconds) => Host.Frames(seconds);
    /// <summary>
    /// 1000 damage is far above the 100 health seen in these tests, so one call is fatal.
    /// </summary>
    public void Kill(HitData.HitType type = HitData.HitType.EnemyHit, Character attacker = null) =>
        Local.ApplyDamage(new HitData { m_damage = 1000, m_hitType = type, m_attacker = attacker });
    /// <summary>
    /// Returns the very item added, so tests can later read its m_stack after a revive uses one.
    /// </summary>
    public ItemDrop.ItemData Mead(int stack) { var mead = Host.Item("MeadHealthMinor", stack); Local.GetInventory().AddItem(mead); return mead; }
    /// <summary>
    /// First throws when no visible button has exactly this text, which fails the calling test.
    /// </summary>
    public UnityEngine.UI.Button Button(string text) => PlayerLoop.Objects.Where(o => o.activeInHierarchy)
        .Select(o => o.GetComponent<UnityEngine.UI.Button>()).First(b => b && b.GetComponentInChildren<UnityEngine.UI.Text>().text == text);

    public void Dispose()
    {
        Host.Quit();
        // Releases every KeyCode so a key held in one test, such as R for reviving, is not still
        // down in the next.
        foreach (var key in Enum.GetValues<KeyCode>()) UnityEngine.Input.Release(key);
        Jotunn.Managers.GUIManager.Headless = false;
        System.Console.SetOut(console);
        Directory.Delete(Config, true);
    }
}

/// <summary>Another peer, connected to this one through a ZRpc pair: it sends requests or snapshots and keeps what it gets.</summary>
public sealed class Peer
{
    /// <summary>
    /// Added to ZNet's peer list so the plug-in treats it as connected; removing it from the list
    /// makes it a gone peer.
    /// </summary>
    public readonly ZNetPeer Info;
    readonly ZRpc end;
    public readonly List<Snapshot> States = new List<Snapshot>();
    public readonly List<Wire> Requests = new List<Wire>();
    public Peer(long uid, bool server = false)
    {
        (var near, end) = ZRpc.Connect();
        Info = new ZNetPeer(near, uid, server);
        ZNet.instance.GetPeers().Add(Info);
        // Each message is appended, never replaced, so tests can count them or read the last one.
        end.Register<string>("VR2_State", (_, json) => States.Add(JsonConvert.DeserializeObject<Snapshot>(json)));
        end.Register<string>("VR2_Request", (_, json) => Requests.Add(JsonConvert.DeserializeObject<Wire>(json)));
    }
    public Player Spawn(long playerID, string name, Vector3 at)
    {
        var player = Host.SpawnPlayer(playerID, name, at, Info.m_uid);
        // Ties this peer to its avatar's ZDO. Requests are only accepted for a peer's own avatar,
        // as RequestsDroppedWithoutHelloSessionOrOwnAvatar shows.
        Info.m_characterID = player.GetComponent<ZNetView>().GetZDO().m_uid;
        return player;
    }
    public ZDO Zdo => ZDOMan.instance.GetZDO(Info.m_characterID);
    public Snapshot Latest => States.LastOrDefault();
    /// <summary>
    /// Null until a snapshot has arrived, or when that snapshot has no entry for the id.
    /// </summary>
    public VikingRevival.Core.PlayerState State(long id) => Latest?.Players.FirstOrDefault(p => p.Id == id);
    public VikingRevival.Core.Attempt Attempt(string id) => Latest?.Attempts.FirstOrDefault(a => a.Id == id);
    public void Raw(string json) => end.Invoke("VR2_Request", json);
    /// <summary>
    /// Session falls back to the latest snapshot's session, then to "", so requests sent before any
    /// reply carry an empty session.
    /// </summary>
    public void Send(string op, string id = "", string evt = "", long target = 0, int tier = 0, int cause = 0, bool available = false, string session = null) =>
        Raw(JsonConvert.SerializeObject(new Wire { Op = op, Id = id, Event = evt, Target = target, Tier = tier, Cause = cause, Available = available, Session = session ?? Latest?.Session ?? "" }));
    public void State(Snapshot snapshot) => end.Invoke("VR2_State", JsonConvert.SerializeObject(snapshot));
}
