/*
 * Adds a downed-and-revive layer on top of the game's native death for the local player, and also
 * runs the server-side authority that decides each revival. When an owned player dies, the client
 * reports it to the server as a "down" request. The server's RevivalEngine, fed by JSON Wire
 * requests over the VR2_Request RPC and by a 0.1-second tick, keeps players and revive attempts,
 * writes them to a per-world journal and pushes Snapshot messages over VR2_State. Each client
 * keeps the newest accepted snapshot as View and uses it every frame to decide whether to wait,
 * restore the avatar or request a normal respawn. A rescuer's chosen healing mead is moved into an
 * escrow entry in custom data and is refunded if the attempt aborts. A Unity UI canvas shows the
 * welcome, waiting, respawn and rescue panels, and an OnGUI panel covers respawn when that canvas
 * does not.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyX = HarmonyLib.Harmony;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UI=UnityEngine.UI;
using Core=VikingRevival.Core;
namespace VikingRevival{
/// <summary>
/// Everyone-must-have-mod with patch strictness lets Jotunn reject peers whose mod version differs,
/// so both ends of the Wire and Snapshot JSON share one shape.
/// </summary>
[BepInPlugin(Guid,"Viking Revival","1.1.2")]
[BepInDependency(Jotunn.Main.ModGuid,"2.30.2")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,VersionStrictness.Patch)]
public sealed class Plugin:BaseUnityPlugin{
    /// <summary>
    /// Instance is the static handle the Harmony patches reach. View is the last snapshot accepted
    /// from the server. registered holds the ZRoutedRpc instance that connections were bound
    /// against; when Update sees a different instance, it reinitializes.
    /// </summary>
    public const string Guid="com.vikingrevival"; internal static Plugin Instance; internal Core.RevivalEngine Engine; internal Snapshot View; HarmonyX harmony; ZRoutedRpc registered;
    /// <summary>
    /// Death-related values are stored as "world:event" so that LocalEvent ignores entries written
    /// in another world. The escrow value has a different form, "attemptId:base64item".
    /// </summary>
    internal const string PendingKey="VikingRevival.pending",AppliedKey="VikingRevival.applied",EscrowKey="VikingRevival.escrow",DeathKey="VikingRevival.death",CompletedDeathKey="VikingRevival.deathCompleted";
    internal Core.Rules Rules=new Core.Rules();
    /// <summary>
    /// nextHello, nextTick and nextBroadcast are Utc deadlines. receivedAt is the local realtime at
    /// which the last snapshot arrived, and clockAtReceive is the server Utc carried in that
    /// snapshot. Now combines the two.
    /// </summary>
    string journalPath; long world,sequence; double nextHello,nextTick,nextBroadcast,receivedAt,clockAtReceive;
    /// <summary>
    /// fault latches after any integration error and halts most revival work until Initialize
    /// clears it. restoring lets escrow's own inventory edits pass InventoryBlocked.
    /// </summary>
    bool fault,restoring,nativeWaiting,nativeCompleted,nativeTailReached,nativeRespawnRequested;
    /// <summary>
    /// nativeDeathDepth counts nested EnterDeath/ExitDeath calls. While it is above zero, Bypass is
    /// true and damage and inventory checks step aside.
    /// </summary>
    int nativeDeathDepth; Player nativeDeathPlayer; string nativeDeathEvent=""; double nativeConfirmationUntil, nextDeathAcknowledgement;
    /// <summary>
    /// members maps a network peer uid to the player id it proved in a hello. Only members receive
    /// broadcasts or may send non-hello requests, and each player id may hold one membership at a
    /// time.
    /// </summary>
    readonly HashSet<ZRpc> boundConnections=new HashSet<ZRpc>(); readonly Dictionary<long,long> members=new Dictionary<long,long>();
    /// <summary>
    /// Per-sender rate window for Receive: the start time of the current one-second window and the
    /// number of requests counted in it.
    /// </summary>
    readonly Dictionary<long,double> lastMessage=new Dictionary<long,double>(); readonly Dictionary<long,int> messageCount=new Dictionary<long,int>();
    /// <summary>
    /// session is regenerated by every server Initialize. Clients echo it, so requests stamped for
    /// an earlier session are dropped. lastSequence starts at -1 so the first snapshot of a session
    /// is accepted.
    /// </summary>
    string session=System.Guid.NewGuid().ToString("N"),pending=""; long lastSequence=-1;
    readonly HashSet<Player> observedDead=new HashSet<Player>();
    /// <summary>
    /// True only after Died has marked the native death complete and while the revival window is
    /// still open with no respawn requested. CanRespawnNow below drops the nativeWaiting term, so
    /// it also holds once revival became unavailable.
    /// </summary>
    internal bool WaitingForRevival=>Owner(Player.m_localPlayer)&&Player.m_localPlayer==nativeDeathPlayer&&Player.m_localPlayer.IsDead()&&nativeCompleted&&nativeWaiting&&!nativeRespawnRequested;
    internal bool CanRespawnNow=>Owner(Player.m_localPlayer)&&Player.m_localPlayer==nativeDeathPlayer&&Player.m_localPlayer.IsDead()&&nativeCompleted&&!nativeRespawnRequested;
    /// <summary>
    /// Resets the per-death flags and then opens a revival window only when the client is healthy,
    /// has a snapshot younger than 3 realtime seconds, and the death type and server rules allow
    /// it. On any excluded case it returns with nativeWaiting false and an empty event, which
    /// leaves the normal respawn path.
    /// </summary>
    void BeginNativeDeath(Player p){
        if(!Owner(p))return; nativeDeathPlayer=p; nativeCompleted=nativeRespawnRequested=nativeWaiting=nativeTailReached=false; nativeDeathEvent="";
        // Reads the private last-hit field through a Harmony field reference to classify the cause
        // of death.
        var hit=AccessTools.FieldRefAccess<Character,HitData>("m_lastHit")(p); Core.Cause cause=Classify(hit);
        bool connected=View!=null&&Time.realtimeSinceStartupAsDouble-receivedAt<3;
        if(fault||!connected||!Rules.EnableRevival||p.IsSwimming()||p.InCutscene()||p.IsTeleporting()||cause==Core.Cause.Drowning||cause==Core.Cause.Scripted||(cause==Core.Cause.Pvp&&!Rules.AllowPvPRevival)){
            Logger.LogInfo("Native death: normal respawn; revival unavailable (authority or death type)."); return;}
        // A fresh event id names this death for the server. The confirmation deadline is 3 seconds
        // on the estimated server clock and is later handed to NativeDeathLifecycle.Decide.
        nativeDeathEvent=System.Guid.NewGuid().ToString("N"); nativeWaiting=true; nativeConfirmationUntil=Now+3;
        p.m_customData[DeathKey]=world+":"+nativeDeathEvent; Send(new Wire{Op="down",Id=nativeDeathEvent,Cause=(int)cause});
        Logger.LogInfo("Native death: requesting revival window "+nativeDeathEvent);
    }
    /// <summary>
    /// Called around the native respawn. With afterDeath set inside a native death of the local
    /// player, it records that the tail of the death sequence was reached, which Died requires. It
    /// returns true only while the local window is waiting and no respawn has been requested.
    /// </summary>
    internal bool DeferNativeRespawn(bool afterDeath){
        if(afterDeath&&nativeDeathDepth>0&&nativeDeathPlayer==Player.m_localPlayer) nativeTailReached=true;
        return afterDeath&&nativeWaiting&&!nativeRespawnRequested&&nativeDeathPlayer==Player.m_localPlayer;
    }
    /// <summary>
    /// Runs when the native death sequence finishes for an owned player, and turns a started window
    /// into a completed death the server can act on.
    /// </summary>
    internal void Died(Player p){
        if(!Owner(p))return;
        // If another patch cut the native death short, the tail flag was never set. Revival is
        // then dropped for this event: the server is told to give up its window and the event is
        // acknowledged, and a normal respawn is requested after 10 seconds so the player is not stuck dead.
        if(!p.IsDead()||!nativeTailReached){nativeWaiting=false;if(!string.IsNullOrEmpty(nativeDeathEvent)){p.m_customData[CompletedDeathKey]=world+":"+nativeDeathEvent;Send(new Wire{Op="giveup",Event=nativeDeathEvent});AcknowledgeCompletedDeath(p);}Logger.LogWarning("Another death patch skipped the expected native death sequence. Revival disabled for this event.");if(p.IsDead())Game.instance.RequestRespawn(10,true);return;}
        // From here on, TickNativeDeath may act, and WaitingForRevival/CanRespawnNow can become
        // true.
        nativeCompleted=true;
        // DeathKey already holds "world:event", so the value is copied as is into the
        // completed-death marker that AcknowledgeCompletedDeath reads.
        if(p.m_customData.TryGetValue(DeathKey,out string deathEvent)&&!string.IsNullOrEmpty(deathEvent)) p.m_customData[CompletedDeathKey]=deathEvent;
        p.m_customData.Remove(PendingKey);p.m_customData.Remove(AppliedKey);pending="";
        // A failed save is only logged, so the death flow continues even if the profile could not
        // be written.
        try{Game.instance.SavePlayerProfile(false,false);}catch(Exception e){Logger.LogWarning("Post-death profile save failed: "+e.Message);}
        // With no window waiting, the server is told of the death at once. Otherwise the
        // acknowledgement waits for RespawnNow or a revive decision.
        if(!nativeWaiting)AcknowledgeCompletedDeath(p);
        Logger.LogInfo("Native death completed. Waiting for revival: "+nativeWaiting);
    }
    /// <summary>
    /// Fallback for a native death that threw. The nativeRespawnRequested guard makes only the
    /// first failure act. It closes the window, tells the server to give up the event, acknowledges
    /// it, and asks for an immediate respawn.
    /// </summary>
    internal void NativeDeathFailed(Player p,Exception error){
        if(!Owner(p)||nativeRespawnRequested)return;
        nativeWaiting=false; nativeRespawnRequested=true;
        if(!string.IsNullOrEmpty(nativeDeathEvent)){p.m_customData[CompletedDeathKey]=world+":"+nativeDeathEvent;Send(new Wire{Op="giveup",Event=nativeDeathEvent});AcknowledgeCompletedDeath(p);}
        Logger.LogWarning("Native death threw before completing. Falling back to normal respawn; preserve the log and tombstone. "+error);
        Game.instance.RequestRespawn(0,true);
    }
    /// <summary>
    /// Acts only between Died and a decision, for the player whose death opened the window. Under
    /// fault, connected is false, so the decision still reaches Revive or respawn without live
    /// server data.
    /// </summary>
    void TickNativeDeath(Player p){
        if(p!=nativeDeathPlayer||!nativeCompleted||!nativeWaiting||nativeRespawnRequested)return;
        bool connected=!fault&&View!=null&&Time.realtimeSinceStartupAsDouble-receivedAt<3;
        var decision=Core.NativeDeathLifecycle.Decide(State(Id(p)),nativeDeathEvent,connected,nativeRespawnRequested,Now,nativeConfirmationUntil);
        // Any decision other than Wait or Revive falls through to a normal respawn.
        if(decision==Core.DeathDecision.Wait)return;
        if(decision==Core.DeathDecision.Revive)RestoreNativePlayer(p,State(Id(p)));
        else RespawnNow();
    }
    /// <summary>
    /// The CanRespawnNow guard makes repeated button clicks or Enter presses send giveup and
    /// request respawn only once, because nativeRespawnRequested is set before anything else.
    /// </summary>
    internal void RespawnNow(){
        if(!CanRespawnNow)return; nativeRespawnRequested=true;nativeWaiting=false;
        if(!string.IsNullOrEmpty(nativeDeathEvent))Send(new Wire{Op="giveup",Event=nativeDeathEvent});
        AcknowledgeCompletedDeath(Player.m_localPlayer);
        Logger.LogInfo("Native respawn requested; revival window closed."); Game.instance.RequestRespawn(0,true);
    }
    /// <summary>
    /// Alias used by the downed panel's Respawn now button.
    /// </summary>
    internal void GiveUp()=>RespawnNow();
    /// <summary>
    /// Reverses the native death on the live avatar. It cancels the queued _RequestRespawn invoke
    /// on Game, runs OnRespawn, clears the private dead flag, sets health from the server state,
    /// shows the body again and removes the owned ragdoll. The inventory is not touched, so dropped
    /// items stay wherever the death left them.
    /// </summary>
    void RestoreNativePlayer(Player p,Core.PlayerState state){
        nativeWaiting=false;Game.instance.CancelInvoke("_RequestRespawn");p.OnRespawn();
        AccessTools.FieldRefAccess<Character,bool>("m_isDead")(p)=false;p.SetHealth((float)Core.RevivalEngine.RestoredHealth(state.Health,p.GetMaxHealth()));
        var visual=p.GetVisual();if(visual)visual.SetActive(true);
        var ragdoll=p.GetRagdoll();
        if(ragdoll){var view=ragdoll.GetComponent<ZNetView>();if(view&&view.IsValid()&&view.IsOwner())view.Destroy();}
        AccessTools.FieldRefAccess<Player,Ragdoll>("m_ragdoll")(p)=null;
        // AppliedKey records which event was revived, and the death markers are cleared so that no
        // later acknowledgement is sent for this event.
        p.m_customData[AppliedKey]=world+":"+state.Event;p.m_customData.Remove(DeathKey);p.m_customData.Remove(CompletedDeathKey);p.m_customData.Remove(PendingKey);
        nativeCompleted=false;nativeDeathPlayer=null;
        Game.instance.SavePlayerProfile(false,false);
        Notify("Revived. Your items remain in the tombstone unless already looted.");
        Logger.LogInfo("Native revival restored avatar for event "+state.Event+"; tombstone inventory untouched.");
    }
    /// <summary>
    /// Tracks players seen dead on this client. When one later reports alive, their visual is
    /// re-enabled, so a revived avatar that was hidden as dead becomes visible again.
    /// </summary>
    void SyncResurrectedVisuals(){
        foreach(var player in Player.GetAllPlayers()){
            if(!player||Net(player)==null||!Net(player).IsValid())continue;
            if(player.IsDead())observedDead.Add(player);
            else if(observedDead.Remove(player)){var visual=player.GetVisual();if(visual)visual.SetActive(true);}
        }
        // Unity's overloaded bool treats destroyed players as false, so this drops entries whose
        // objects are gone.
        observedDead.RemoveWhere(x=>!x);
    }
    /// <summary>
    /// System clock as Unix seconds. The server uses it as the authoritative clock.
    /// </summary>
    internal static double Utc=>(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;
    /// <summary>
    /// Estimated server time. For example, a snapshot stamped 1000 that arrived at realtime 50
    /// gives Now 1002.5 at realtime 52.5. Without any snapshot, the local Utc is used.
    /// </summary>
    internal double Now=>View==null?Utc:clockAtReceive+Time.realtimeSinceStartupAsDouble-receivedAt;
    internal static ZNetView Net(Player p)=>p?p.GetComponent<ZNetView>():null;
    /// <summary>
    /// Only the client owning the player's network view passes. Remote copies of other players
    /// fail, so death and damage logic runs on one machine per player.
    /// </summary>
    internal static bool Owner(Player p)=>p&&Net(p)!=null&&Net(p).IsValid()&&Net(p).IsOwner();
    /// <summary>
    /// 0 stands for no player. Update and Receive treat an id of 0 as not ready.
    /// </summary>
    internal static long Id(Player p)=>p?p.GetPlayerID():0;
    /// <summary>
    /// Null when no snapshot has arrived or when the server does not list the player.
    /// </summary>
    internal Core.PlayerState State(long id)=>View?.Players.FirstOrDefault(p=>p.Id==id);
    internal bool Locked(Player p)=>p&&p.IsDead();
    internal bool Locked(Character c)=>c is Player p&&Locked(p);
    /// <summary>
    /// Returns true, letting the fatal check proceed, only for a player who is not already dead.
    /// </summary>
    internal bool CheckFatal(Player p)=>!Locked(p);
    internal bool Bypass=>nativeDeathDepth>0;
    /// <summary>
    /// The depth is raised before BeginNativeDeath so that DeferNativeRespawn calls made during the
    /// death already see it. ExitDeath clamps at zero, so an unmatched exit cannot push the depth
    /// negative.
    /// </summary>
    internal void EnterDeath(Player p){nativeDeathDepth++;BeginNativeDeath(p);PrepareNativeDeath(p);}
    internal void ExitDeath()=>nativeDeathDepth=Math.Max(0,nativeDeathDepth-1);
    /// <summary>
    /// Binds every public Rules field into the "Server" config section by reflection. Bool fields
    /// bind as bool, and every other field is unboxed as double, so a field of another type throws
    /// here and the catch disables revival.
    /// </summary>
    void Awake(){
        Instance=this;
        // Gameplay timings and downed rules are server-authoritative, controlled by server config file.
        try{foreach(var f in typeof(Core.Rules).GetFields()){if(f.FieldType==typeof(bool))f.SetValue(Rules,Config.Bind("Server",f.Name,(bool)f.GetValue(Rules),"Server controlled gameplay rule.").Value);else f.SetValue(Rules,Config.Bind("Server",f.Name,(double)f.GetValue(Rules),"Server controlled gameplay rule. See configuration reference for valid ranges.").Value);}
            // A config holding exactly 75, 45 and 25 for the three knockdown timers is rewritten
            // to 60 for all three, both in memory and in the saved file. Any other combination is
            // left as configured.
            if(Rules.BleedoutSeconds==75&&Rules.SecondKnockdownSeconds==45&&Rules.ThirdKnockdownSeconds==25){Rules.BleedoutSeconds=Rules.SecondKnockdownSeconds=Rules.ThirdKnockdownSeconds=60;foreach(var name in new[]{nameof(Core.Rules.BleedoutSeconds),nameof(Core.Rules.SecondKnockdownSeconds),nameof(Core.Rules.ThirdKnockdownSeconds)})Config.Bind("Server",name,60.0).Value=60.0;Config.Save();}
            // Validate throws on out-of-range values, which lands in the catch below and replaces
            // the rules with a copy that has revival switched off.
            Rules.Validate();}
        catch(Exception e){Logger.LogError("Invalid gameplay configuration: "+e.Message+". Revival disabled until corrected.");Rules=new Core.Rules{EnableRevival=false};}
        
        // Presentation and input settings are local to each client and are not part of the server
        // snapshot.
        hudScale=Config.Bind("Presentation","HudScale",1f,new ConfigDescription("HUD size",new AcceptableValueRange<float>(0.7f,2f)));
        indicators=Config.Bind("Presentation","EnableDownedIndicators",true);indicatorRange=Config.Bind("Presentation","IndicatorRange",80f,new ConfigDescription("World indicator range",new AcceptableValueRange<float>(5,150)));
        audio=Config.Bind("Presentation","EnableDownedAudio",true);audioVolume=Config.Bind("Presentation","SoundVolume",.3f,new ConfigDescription(
            "Feedback volume",new AcceptableValueRange<float>(0,1)));
        cycle=Config.Bind("Input","CycleRevivalOption",new KeyboardShortcut(KeyCode.T),"Choose next available healing mead or No potion. Hold the separate Revive key (R by default); E remains looting.");
        showWelcome=Config.Bind("Presentation","ShowWelcomeOnStartup",true,"Show the gameplay explanation when the main menu opens. The Viking Revival menu button can reopen it anytime.");
        reviveKey=Config.Bind("Input","Revive",new KeyboardShortcut(KeyCode.R),"Hold near a fallen player to revive. E remains normal looting.");
        // Applies every Harmony patch in this assembly. The patches reach this plugin through
        // Instance.
        harmony=new HarmonyX(Guid); harmony.PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo("Viking Revival 1.1.2 candidate loaded. Game: "+Version.GetVersionString()+". Live multiplayer acceptance required.");
    }
    /// <summary>
    /// Input blocking is released before unpatching so that a blocked GUIManager is not left
    /// behind.
    /// </summary>
    void OnDestroy(){nativeUi?.Dispose();RestoreMenuInput();harmony?.UnpatchSelf();Instance=null;}
    /// <summary>
    /// The interface ticks first, even at the main menu, and the network work only starts once a
    /// world is loaded and has a non-zero UID.
    /// </summary>
    void Update(){
        TickNativeUi();
        if(!ZNet.instance||ZRoutedRpc.instance==null||!Game.instance||ZNet.instance.GetWorld()==null||ZNet.m_loadError)return;
        try{
            long id=ZNet.instance.GetWorldUID();if(id==0)return;
            // A new RPC instance or a different world resets all per-world state. BindConnections
            // then picks up any peers not yet bound.
            if(registered!=ZRoutedRpc.instance||world!=id){Initialize(id);}BindConnections();
            // After a fault, only the local death decision keeps running, so a dead player can
            // still reach respawn.
            if(fault){if(Owner(Player.m_localPlayer)&&Player.m_localPlayer.IsDead())TickNativeDeath(Player.m_localPlayer);return;}
            if(ZNet.instance.IsServer())ServerTick();
            var p=Player.m_localPlayer;if(!Owner(p)||Id(p)==0)return;
            // A hello every 2 seconds keeps membership alive and makes the server send this peer a
            // snapshot directly.
            if(Utc>=nextHello){nextHello=Utc+2;Send(new Wire{Op="hello"});}
            // Revive input is handled only while the last snapshot is younger than 3 realtime
            // seconds.
            SyncResurrectedVisuals(); ApplyLocal(p); if(View!=null&&Time.realtimeSinceStartupAsDouble-receivedAt<3)UpdateReviveInput(p);
        }catch(Exception e){if(!fault)Logger.LogError("Revival stopped after an integration error; native respawn remains available. "+e);fault=true;}
    }
    /// <summary>
    /// Clears per-world state on every peer. On a client it stops there. On the server it starts a
    /// new session and engine and reloads the journal named by the world UID.
    /// </summary>
    void Initialize(long id){
        world=id;View=null;Engine=null;members.Clear();lastMessage.Clear();messageCount.Clear();lastSequence=-1;
        pending="";heldAttempt="";nextHello=0;fault=false;if(registered!=ZRoutedRpc.instance){registered=ZRoutedRpc.instance;boundConnections.Clear();}
        if(!ZNet.instance.IsServer())return;
        session=System.Guid.NewGuid().ToString("N");sequence=0;Engine=new Core.RevivalEngine(Rules);journalPath=Path.Combine(Paths.ConfigPath,"VikingRevival",world+".native-v2.json");
        if(File.Exists(journalPath)){
            var j=JsonConvert.DeserializeObject<Journal>(File.ReadAllText(journalPath));
            // A journal that fails these checks throws. The exception reaches Update's catch and
            // latches fault, leaving the file in place.
            if(j==null||j.Protocol!=2||j.World!=world)throw new InvalidDataException("Invalid revival journal; preserve file and restore a verified backup.");
            foreach(var p in j.Players)Engine.Players.Add(p.Id,p);
            // A restart cannot resume an in-flight revive, so every active attempt loads as
            // Aborted. This lets rescuers holding escrow receive their refund.
            foreach(var a in j.Attempts){if(Core.RevivalEngine.Active(a))a.Phase=Core.TransactionPhase.Aborted;Engine.Attempts.Add(a.Id,a);}
            // Paused timers restart from the earlier of now and the pause end. For example, 40
            // seconds remaining with the pause ending at 1010 and a restart at 1005 gives a
            // deadline of 1045. A restart at 1500 gives 1050, which has already passed.
            foreach(var p in Engine.Players.Values){if(p.TimerPaused)p.Deadline=Math.Min(Utc,p.PauseUntil)+p.PausedRemaining;p.TimerPaused=false;p.Attempt="";}
        }
        // Writes the journal even when none existed, so the file reflects this world's engine from
        // the start.
        Persist();
    }
    void Persist(){Storage.Save(journalPath,new Journal{World=world,Players=Engine.Players.Values.ToList(),Attempts=Engine.Attempts.Values.ToList()});}
    /// <summary>
    /// The host is its own server peer. A client uses the server peer's uid, and 0 means no server,
    /// which makes Send a no-op.
    /// </summary>
    long ServerPeer=>ZNet.instance.IsServer()?ZNet.GetUID():ZNet.instance.GetServerPeer()?.m_uid??0;
    /// <summary>
    /// HashSet.Add registers handlers only once per connection. Each handler checks that the call
    /// came through that same connection. Receive uses the peer's uid as sender rather than
    /// anything in the JSON, and state is accepted only from the server peer.
    /// </summary>
    void BindConnections(){foreach(var peer in ZNet.instance.GetPeers())if(boundConnections.Add(peer.m_rpc)){peer.m_rpc.Register<string>("VR2_Request",(rpc,json)=>{if(rpc==peer.m_rpc)Receive(peer.m_uid,json);});peer.m_rpc.Register<string>("VR2_State",(rpc,json)=>{if(rpc==peer.m_rpc&&peer==ZNet.instance.GetServerPeer())ReceiveState(peer.m_uid,json);});}}
    /// <summary>
    /// Requests carry the session from the latest snapshot. Before the first snapshot that session
    /// is empty, so only hello gets past Receive. The host feeds itself directly instead of going
    /// through RPC.
    /// </summary>
    void Send(Wire message){if(fault||registered==null||ServerPeer==0)return;message.Session=View?.Session??"";string text=JsonConvert.SerializeObject(message);if(ZNet.instance.IsServer())Receive(ZNet.GetUID(),text);else ZNet.instance.GetServerPeer()?.m_rpc.Invoke("VR2_Request",text);}
    /// <summary>
    /// Returns the sender's character ZDO only when that peer owns it. The host's own peer uses the
    /// local player's view.
    /// </summary>
    ZDO Character(long peer){
        if(peer==ZNet.GetUID()&&Owner(Player.m_localPlayer))return Net(Player.m_localPlayer).GetZDO();
        var info=ZNet.instance.GetPeer(peer);if(info==null||info.m_characterID==ZDOID.None)return null;
        var z=ZDOMan.instance.GetZDO(info.m_characterID);
        return z!=null&&z.GetOwner()==peer?z:null;
    }
    /// <summary>
    /// Maps a player id back to its character by scanning members, so only players who completed a
    /// hello can be located.
    /// </summary>
    ZDO CharacterById(long id){foreach(var m in members)if(m.Value==id)return Character(m.Key);return null;}
    bool InRange(long a,long b,double range,bool deadTarget=false,bool deadSource=false){
        var source=CharacterById(a);var target=CharacterById(b);
        return source!=null&&target!=null&&Core.AuthorityRange.Allows(source.GetBool("dead",false),target.GetBool("dead",false),Vector3.Distance(source.GetPosition(),target.GetPosition()),range,deadTarget,deadSource);
    }
    /// <summary>
    /// Server-side check for a revive in progress: the target's ZDO must be flagged dead, the pair
    /// must pass the range test with a dead target, and the rescuer must be Alive in the engine.
    /// </summary>
    bool Valid(Core.Attempt a)=>CharacterById(a.Target)?.GetBool("dead",false)==true&&InRange(a.Rescuer,a.Target,Rules.ReviveRange,true,false)&&Engine.Get(a.Rescuer).Life==Core.Life.Alive;
    /// <summary>
    /// Server entry point for client requests. Requests over 2048 characters, or arriving while the
    /// engine is missing or faulted, are dropped.
    /// </summary>
    void Receive(long sender,string json){if(!ZNet.instance||!ZNet.instance.IsServer()||Engine==null||fault||json==null||json.Length>2048)return;
        try{
            // Throttle authenticated-but-malformed or abusive peers before the authority mutates any revival state.
            if(!lastMessage.TryGetValue(sender,out double last)||Utc-last>=1){lastMessage[sender]=Utc;messageCount[sender]=0;}
            if(++messageCount[sender]>40)return;
            var w=JsonConvert.DeserializeObject<Wire>(json);var z=Character(sender);
            if(w==null||w.V!=2||z==null||w.Id==null||w.Id.Length>64||w.Event==null||w.Event.Length>64)return;
            // The acting player id is read from the sender's own character ZDO, never from the
            // message, so a peer can only act as the player it owns.
            long a=z.GetLong("playerID",0);if(a==0)return;
            if(w.Op=="hello"){
                // One player identity holds a single revival membership until
                // its old peer disconnect is observed.
                if(members.Any(m=>m.Key!=sender&&m.Value==a))return;
                // A hello records membership and answers with a snapshot addressed to that peer
                // alone.
                members[sender]=a;Broadcast(sender);return;}
            // Every other operation needs a matching membership and the current session string.
            if(!members.TryGetValue(sender,out long member)||member!=a||w.Session!=session)return;
            bool changed=false;
            switch(w.Op){
            // Causes outside the enum are ignored. Downed is true when the engine already holds
            // this player in any state other than Alive.
            case"down": if(!Enum.IsDefined(typeof(Core.Cause),w.Cause))break;
                var eligibility=new Core.Eligibility{Connected=true,Dead=false,Downed=Engine.Get(a).Life!=Core.Life.Alive,DeepWater=w.Water,Cause=(Core.Cause)w.Cause,HasNearbyTeammate=false};
                changed=Engine.KnockDown(a,w.Id,eligibility,Utc);break;
            // A hit is recorded against the event and also interrupts any attempt involving the
            // player. The result is then forced to changed regardless of what Hit returned.
            case"hit":changed=Engine.Hit(a,w.Event,Utc,true);Engine.Interrupt(a,Utc);changed=true;break;
            case"hurt":Engine.Interrupt(a,Utc);changed=true;break;
            case"begin": if(Engine.Attempts.Count>=10000)break;
                // New attempts stop once 10000 are stored. The target must currently be dead in
                // its ZDO, and range is measured on the server.
                if(CharacterById(w.Target)?.GetBool("dead",false)!=true)break;changed=Engine.Begin(a,w.Target,w.Event,w.Id,(Core.Tier)w.Tier,Utc,InRange(a,w.Target,Rules.ReviveRange,true),w.Available);break;
            // The client's availability claim only counts when the server's own Valid check also
            // passes.
            case"hold": if(!Engine.Attempts.TryGetValue(w.Id,out var held))break;changed=Engine.Hold(a,w.Id,Utc,w.Available&&Valid(held));break;
            case"cancel":changed=Engine.Cancel(a,w.Id,Utc);break;
            // The escrow receipt is committed with the client's availability claim and the
            // server's current validity.
            case"receipt": if(!Engine.Attempts.TryGetValue(w.Id,out var r))break;
                changed=Engine.Commit(a,w.Id,Utc,w.Available,Valid(r));break;
            case"unsafe":Engine.ForceDeath(a);changed=true;break;
            case"giveup":changed=Engine.GiveUp(a,w.Event);break;
            case"dead":Engine.AcknowledgeDeath(a,w.Event);changed=true;break;}
            // Journal write and broadcast happen only when a request changed engine state.
            if(changed){Persist();Broadcast();}
        }catch(JsonException e){Logger.LogWarning("Rejected malformed revival request: "+e.Message);}
        catch(Exception e){fault=true;Logger.LogError("Authority journal/RPC failure: "+e);}
    }
    /// <summary>
    /// Runs at most every 0.1 seconds. Members whose character ZDO is gone are disconnected in the
    /// engine and removed.
    /// </summary>
    void ServerTick(){
        if(Utc<nextTick)return;nextTick=Utc+.1;
        foreach(var peer in members.Keys.ToArray())if(Character(peer)==null){Engine.Disconnect(members[peer],Utc);members.Remove(peer);}
        // Serializing players and attempts before and after Tick detects whether it changed
        // anything, so the journal is rewritten only on real changes.
        var before=JsonConvert.SerializeObject(new{Engine.Players,Engine.Attempts});Engine.Tick(Utc,Valid);var after=JsonConvert.SerializeObject(new{Engine.Players,Engine.Attempts});
        // Full broadcasts go out every 0.25 seconds even without changes, which keeps each
        // client's snapshot younger than the 3-second freshness limit.
        if(before!=after)Persist();if(Utc>=nextBroadcast){nextBroadcast=Utc+.25;Broadcast();}
    }
    /// <summary>
    /// Each snapshot takes the next sequence number. A recipient of 0 means every member, and the
    /// host receives its own copy without RPC.
    /// </summary>
    void Broadcast(long recipient=0){
        var message=new Snapshot{Session=session,Sequence=++sequence,World=world,Now=Utc,Rules=Rules,
            Players=Engine.Players.Values.ToList(),Attempts=Engine.Attempts.Values.ToList()};
        string text=JsonConvert.SerializeObject(message);
        foreach(var peer in members.Keys.ToArray())if(recipient==0||recipient==peer){if(peer==ZNet.GetUID())ReceiveState(peer,text);else ZNet.instance.GetPeer(peer)?.m_rpc.Invoke("VR2_State",text);}
    }
    void ReceiveState(long sender,string json){
        // Client authority memory must come only from the current server.
        if(sender!=ServerPeer||json==null||json.Length>4000000)return;
        try{var next=JsonConvert.DeserializeObject<Snapshot>(json);
            if(next==null||next.V!=2||next.World!=world||next.Rules==null)return;
            // Rules that fail validation throw into the catch, so the whole snapshot is rejected.
            next.Rules.Validate();
            // Within a session, only strictly newer sequence numbers are accepted, which discards
            // reordered or duplicate snapshots.
            if(View!=null&&next.Session==View.Session&&next.Sequence<=lastSequence)return;
            // A new session means a restarted authority. Sequence tracking restarts and the local
            // held attempt id is forgotten.
            if(View!=null&&next.Session!=View.Session){lastSequence=-1;heldAttempt="";}
            // Server rules replace the local ones, and the clock pair used by Now is refreshed.
            View=next;Rules=next.Rules;lastSequence=next.Sequence;receivedAt=Time.realtimeSinceStartupAsDouble;clockAtReceive=next.Now;
        }catch(Exception e){Logger.LogWarning("Rejected invalid authority snapshot: "+e.Message);}
    }
    /// <summary>
    /// Water, drowning and ocean hits count as Drowning before the attacker is checked. Self,
    /// undefined and edge-of-world hits are always Scripted. A hit with no attacker that is not an
    /// EnemyHit counts as environment.
    /// </summary>
    internal static Core.Cause Classify(HitData hit){if(hit==null)return Core.Cause.Scripted;switch(hit.m_hitType){case HitData.HitType.Drowning:case HitData.HitType.Water:case HitData.HitType.AshlandsOcean:return Core.Cause.Drowning;case HitData.HitType.Self:case HitData.HitType.Undefined:case HitData.HitType.EdgeOfWorld:return Core.Cause.Scripted;}if(hit.GetAttacker() is Player||hit.m_hitType==HitData.HitType.PlayerHit)return Core.Cause.Pvp;return hit.GetAttacker()==null&&hit.m_hitType!=HitData.HitType.EnemyHit?Core.Cause.Environment:Core.Cause.Enemy;}

    /// <summary>
    /// Returning false cancels the incoming hit. Damage is blocked during the server's protection
    /// window after a revive, and always while the local player is dead. In that dead state the hit
    /// is only reported to the server: drowning, scripted and disallowed PvP causes end the downed
    /// state, while real damage from other sources, poison or burning counts as a hit against the
    /// event.
    /// </summary>
    internal bool Damage(Player p,HitData hit){if(!Owner(p)||Bypass)return true;var s=State(Id(p));if(s!=null&&s.ProtectedUntil>Now&&s.Life==Core.Life.Alive)return false;if(Locked(p)){
            // A dead owner takes no damage, but the hit is still reported. An unsafe request has
            // the server force the death. A hit request carries the snapshot's event, or the
            // pending fallback, so it counts against the right event.
            if(Classify(hit)==Core.Cause.Drowning||Classify(hit)==Core.Cause.Scripted)Send(new Wire{Op="unsafe"});
            else if(Classify(hit)==Core.Cause.Pvp&&!Rules.AllowPvPRevival)Send(new Wire{Op="unsafe"});
            else if(hit!=null&&hit.GetTotalDamage()>.1f&&(Classify(hit)==Core.Cause.Enemy||hit.m_hitType==HitData.HitType.Poisoned||hit.m_hitType==HitData.HitType.Burning))Send(new Wire{Op="hit",Event=s?.Event??pending});return false;}
        // A living player who takes more than 0.1 damage drops their own held revive and reports
        // hurt, which interrupts attempts on the server.
        if(hit!=null&&hit.GetTotalDamage()>.1f){CancelHeld();Send(new Wire{Op="hurt"});}return true;}
    /// <summary>
    /// While dead, only the death decision runs. While alive, a completed death that matches the
    /// server's still-unresolved event is re-acknowledged (throttled to once a second), then escrow
    /// is advanced.
    /// </summary>
    void ApplyLocal(Player p){if(p.IsDead()){TickNativeDeath(p);return;}if(HasCompletedEvent(p,State(Id(p))?.Event)&&State(Id(p))?.Life!=Core.Life.Alive)AcknowledgeCompletedDeath(p);p.m_customData.Remove(PendingKey);ProcessEscrow(p);}
    /// <summary>
    /// Returns the text after the first colon only when the value starts with this world's id. For
    /// example, in world 42, "42:abc" yields "abc" while "7:abc" yields an empty string.
    /// </summary>
    string LocalEvent(Player p,string key){string v;return p.m_customData.TryGetValue(key,out v)&&v.StartsWith(world+":",StringComparison.Ordinal)?v.Substring(v.IndexOf(':')+1):"";}
    bool HasCompletedEvent(Player p,string evt)=>!string.IsNullOrEmpty(evt)&&LocalEvent(p,CompletedDeathKey)==evt;
    /// <summary>
    /// Ensures the private last-hit field holds a hit object, typed Undefined when it was missing,
    /// so later readers do not get null.
    /// </summary>
    void PrepareNativeDeath(Player p){ref var lastHit=ref AccessTools.FieldRefAccess<Character,HitData>("m_lastHit")(p);if(lastHit==null)lastHit=new HitData{m_hitType=HitData.HitType.Undefined};
        // The event comes from the open window first, then from the server's current event, then
        // from the pending marker.
        string evt=nativeWaiting?nativeDeathEvent:State(Id(p))?.Event;if(string.IsNullOrEmpty(evt))evt=LocalEvent(p,PendingKey);
        if(!string.IsNullOrEmpty(evt))p.m_customData[DeathKey]=world+":"+evt;
        p.m_customData.Remove(PendingKey);p.m_customData.Remove(AppliedKey);pending="";}
    void AcknowledgeCompletedDeath(Player p){
        string evt=LocalEvent(p,CompletedDeathKey);
        // Additional local death patches or retries must not generate another
        // durable request once the authority already knows about this event.
        if(string.IsNullOrEmpty(evt)||Utc<nextDeathAcknowledgement||(State(Id(p))?.Event==evt&&State(Id(p)).DeathAcknowledged))return;
        // Acknowledgements are spaced at least one second apart.
        nextDeathAcknowledgement=Utc+1;Send(new Wire{Op="dead",Event=evt});
    }
    /// <summary>
    /// Tier the local player will offer as a rescuer. The default is Minor.
    /// </summary>
    Core.Tier selected=Core.Tier.Minor;
    /// <summary>
    /// Looks up a mead by the prefab name Rules maps to the tier. The None tier never needs an
    /// item.
    /// </summary>
    ItemDrop.ItemData FindMead(Player p,Core.Tier tier)=>tier==Core.Tier.None?null:p.GetInventory().GetAllItems().FirstOrDefault(i=>i.m_dropPrefab&&i.m_dropPrefab.name==Core.Rules.Prefab(tier)&&i.m_stack>0);
    /// <summary>
    /// Drives the rescuer side of a revive in two stages. The first moves one mead into escrow for
    /// a Preparing attempt. The second resolves the escrow once the server's attempt phase is
    /// known.
    /// </summary>
    void ProcessEscrow(Player p){if(View==null)return;var current=View.Attempts.FirstOrDefault(a=>a.Rescuer==Id(p)&&a.Phase==Core.TransactionPhase.Preparing);
        if(current!=null&&!p.m_customData.ContainsKey(EscrowKey)){
            // The attempt is cancelled unless the player is still holding this exact attempt and
            // the target is within local range.
            if(heldAttempt!=current.Id||!Holding()||!InLocalRange(p,current.Target)){Send(new Wire{Op="cancel",Id=current.Id});return;}
            ItemDrop.ItemData mead=current.Tier==Core.Tier.None?null:FindMead(p,current.Tier);
            if(current.Tier!=Core.Tier.None&&mead==null){Send(new Wire{Op="cancel",Id=current.Id});return;}
            string encoded="";
            // One item is cloned with a stack of 1, serialized, and base64-encoded before the real
            // item is removed. restoring lets the removal pass InventoryBlocked. A failed removal
            // cancels the attempt without writing escrow.
            if(current.Tier!=Core.Tier.None){var one=mead.Clone();one.m_stack=1;var saved=new ZPackage();one.Save(saved);encoded=Convert.ToBase64String(saved.GetArray());restoring=true;try{if(!p.GetInventory().RemoveItem(mead,1)){Send(new Wire{Op="cancel",Id=current.Id});return;}}finally{restoring=false;}}
            // The escrow entry is written after the item is removed and the profile is saved
            // immediately, so the entry and the inventory change persist together.
            p.m_customData[EscrowKey]=current.Id+":"+encoded;Game.instance.SavePlayerProfile(false,false);}
        if(!p.m_customData.TryGetValue(EscrowKey,out string escrow))return;
        int split=escrow.IndexOf(':');
        // A receipt without a colon throws into Update's catch, which latches fault and keeps the
        // entry in the save.
        if(split<0)throw new InvalidDataException("Invalid potion escrow receipt; preserve character save.");
        string attempt=escrow.Substring(0,split),receipt=escrow.Substring(split+1);
        // Escrow is left untouched while the attempt is absent from the snapshot.
        var a=View.Attempts.FirstOrDefault(x=>x.Id==attempt);if(a==null)return;
        // The receipt is resent every frame until the server moves the attempt out of Preparing.
        if(a.Phase==Core.TransactionPhase.Preparing){Send(new Wire{Op="receipt",Id=attempt,Available=true});return;}
        // A channeling attempt keeps the mead held in escrow.
        if(a.Phase==Core.TransactionPhase.Channeling)return;
        // On abort, the item is rebuilt: the prefab name from the first load finds the prefab, and
        // a second load fills a clone of that prefab's item data. If there is no room, a message
        // is shown and the refund is retried next frame.
        if(a.Phase==Core.TransactionPhase.Aborted&&receipt!=""){
            var entry=ItemDrop.ItemData.Load(new ZPackage(Convert.FromBase64String(receipt)));
            var prefab=ObjectDB.instance.GetItemPrefab(entry.Item1);if(!prefab)throw new InvalidDataException("Escrow item prefab missing.");
            var item=prefab.GetComponent<ItemDrop>().m_itemData.Clone();ItemDrop.ItemData.Load(new ZPackage(Convert.FromBase64String(receipt)),item);item.m_dropPrefab=prefab;
            if(!p.GetInventory().CanAddItem(item,1)){feedback="Make room for your refunded healing mead";feedbackUntil=Utc+2;return;}
            restoring=true;try{if(!p.GetInventory().AddItem(item))return;}finally{restoring=false;}
        }
        // Reached for any other phase, or for an aborted No-potion attempt. The entry is dropped
        // and a consumed mead stays spent.
        p.m_customData.Remove(EscrowKey);Game.instance.SavePlayerProfile(false,false);
    }
    /// <summary>
    /// Freezes the local inventory while the player is dead or an escrow is outstanding. Native
    /// death handling and escrow's own edits are let through.
    /// </summary>
    internal bool InventoryBlocked(Inventory inv)=>!Bypass&&!restoring&&Owner(Player.m_localPlayer)&&inv==Player.m_localPlayer.GetInventory()&&(Locked(Player.m_localPlayer)||Player.m_localPlayer.m_customData.ContainsKey(EscrowKey));
    bool Holding()=>reviveKey.Value.IsPressed();
    bool InputAvailable()=>!Menu.IsVisible()&&!Console.IsVisible()&&!TextInput.IsVisible()&&!InventoryGui.IsVisible()&&(!Chat.instance||!Chat.instance.HasFocus());

    /// <summary>
    /// Client-side distance check against the configured revive range. It is false when the target
    /// is not loaded locally.
    /// </summary>
    bool InLocalRange(Player p,long target){var t=Player.GetAllPlayers().FirstOrDefault(x=>Id(x)==target);return t&&Vector3.Distance(p.transform.position,t.transform.position)<=Rules.ReviveRange;}
    /// <summary>
    /// Picks the closest other player within revive range who is dead on this client and Downed in
    /// the snapshot.
    /// </summary>
    internal Player Nearby(Player p)=>Player.GetAllPlayers().Where(x=>x&&x!=p&&x.IsDead()&&State(Id(x))?.Life==Core.Life.Downed&&Vector3.Distance(p.transform.position,x.transform.position)<=Rules.ReviveRange).OrderBy(x=>Vector3.Distance(p.transform.position,x.transform.position)).FirstOrDefault();
    void UpdateReviveInput(Player p){
        if(Locked(p)||p.IsDead()||!InputAvailable()){CancelHeld();return;}
        // When no attempt is held and the chosen mead ran out, the first tier in enum order that
        // is None or still in the inventory is selected.
        if(heldAttempt==""&&selected!=Core.Tier.None&&FindMead(p,selected)==null)selected=Enum.GetValues(typeof(Core.Tier)).Cast<Core.Tier>().First(t=>t==Core.Tier.None||FindMead(p,t)!=null);
        var target=Nearby(p);
        // Without a target or the held key, any attempt is cancelled. The cycle key only works
        // while a target is in reach.
        if(!target||!Holding()){CancelHeld();if(target&&cycle.Value.IsDown())Cycle(p);return;}
        // A held attempt is dropped if the nearest target changed or that target's server event
        // moved on.
        if(heldAttempt!=""&&(heldTarget!=Id(target)||heldEvent!=State(Id(target))?.Event))CancelHeld();
        if(heldAttempt==""){
            if(selected!=Core.Tier.None&&FindMead(p,selected)==null)selected=Enum.GetValues(typeof(Core.Tier)).Cast<Core.Tier>().FirstOrDefault(t=>t==Core.Tier.None||FindMead(p,t)!=null);
            heldStartedAt=Utc;
            // The attempt id is generated on the client and claimed with a begin request. The
            // server decides whether the attempt exists.
            heldAttempt=System.Guid.NewGuid().ToString("N");heldTarget=Id(target);heldEvent=State(heldTarget).Event;
            Send(new Wire{Op="begin",Id=heldAttempt,Target=heldTarget,Event=heldEvent,Tier=(int)selected,Available=selected==Core.Tier.None||FindMead(p,selected)!=null});
        }
        var active=View.Attempts.FirstOrDefault(x=>x.Id==heldAttempt);
        // An attempt that is still missing from the snapshot one second after starting is given
        // up, and the player is told to keep holding.
        if(active==null&&Utc-heldStartedAt>1.0){CancelHeld();Notify("Revival not confirmed. Stay near the fallen player and keep holding R.");return;}
        // Once the server ends the attempt, the id is forgotten without sending a cancel.
        if(active!=null&&!Core.RevivalEngine.Active(active)){
            if(active.Phase==Core.TransactionPhase.Aborted)Notify("Revival interrupted");
            heldAttempt="";return;}
        // A hold heartbeat goes out every 0.2 seconds. Availability also counts a mead already
        // sitting in escrow.
        if(Utc>=nextHold){
            nextHold=Utc+.2;Send(new Wire{Op="hold",Id=heldAttempt,Available=selected==Core.Tier.None||p.m_customData.ContainsKey(EscrowKey)||FindMead(p,selected)!=null});
        }
    }
    /// <summary>
    /// Steps through tier values modulo 4 and picks the next that is None or in stock. For example,
    /// from value 1 it tries 2, 3, 0 and finally 1 again.
    /// </summary>
    void Cycle(Player p){for(int i=1;i<=4;i++){var t=(Core.Tier)(((int)selected+i)%4);if(t==Core.Tier.None||FindMead(p,t)!=null){selected=t;return;}}}
    void CancelHeld(){if(heldAttempt!="")Send(new Wire{Op="cancel",Id=heldAttempt});heldAttempt="";}
    /// <summary>
    /// Shows the text for 3 seconds and plays the first non-looping clip found on the local player
    /// as an audio cue.
    /// </summary>
    void Notify(string text){feedback=text;feedbackUntil=Utc+3;
        if(audio.Value&&audioVolume.Value>0&&Player.m_localPlayer){
            var source=Player.m_localPlayer.GetComponentsInChildren<AudioSource>().FirstOrDefault(s=>s.clip&&!s.loop);
            if(source&&source.clip)source.PlayOneShot(source.clip,audioVolume.Value);}
    }

    #region Native interface and input
    internal bool InteractionBlocked(Player p) => Locked(p);

    NativeInterface nativeUi;
    double nextUiAttempt;
    bool wordsLoaded;
    ConfigEntry<KeyboardShortcut> reviveKey,cycle;
    long heldTarget;
    string heldAttempt="",heldEvent="";
    double feedbackUntil, nextHold, heldStartedAt;
    string feedback="";
    ConfigEntry<float> hudScale,audioVolume,indicatorRange;
    ConfigEntry<bool> indicators,audio,showWelcome;
    /// <summary>
    /// Default interface strings. Text may override them from a localization file.
    /// </summary>
    readonly Dictionary<string,string> words=new Dictionary<string,string>{
        ["downed"]="You are downed",["bleedout"]="Bleed-out",["reviving"]="Reviving",["dying"]="You are dying",
        ["hold"]="Hold Use to revive",["required"]="Healing mead required",["recovery"]="Recovery",
        ["cycle"]="Cycle mead",["none"]="No potion",["minor"]="Minor Healing Mead",["medium"]="Medium Healing Mead",["major"]="Major Healing Mead"};
    
    /// <summary>
    /// Loads the override file once. Only existing keys with non-empty values are replaced, and an
    /// unreadable file is logged and ignored. An unknown key throws.
    /// </summary>
    string Text(string key){
        if(!wordsLoaded){
            string custom=Path.Combine(Paths.ConfigPath,"VikingRevival","localization.json");
            if(File.Exists(custom))try{var values=JsonConvert.DeserializeObject<Dictionary<string,string>>(File.ReadAllText(custom));if(values!=null)foreach(var pair in values)if(words.ContainsKey(pair.Key)&&!string.IsNullOrEmpty(pair.Value))words[pair.Key]=pair.Value;
            }catch(Exception e){Logger.LogWarning("Localization file ignored: "+e.Message);}
            wordsLoaded=true;}
        return words[key];}

    /// <summary>
    /// Skipped on headless servers. After an error, the interface is torn down and rebuilt no
    /// sooner than 3 seconds later.
    /// </summary>
    void TickNativeUi() {
        if (Utc < nextUiAttempt || GUIManager.IsHeadless()) return;
        try {
            if (nativeUi == null) nativeUi = new NativeInterface(this);
            nativeUi.Tick();
        } catch (Exception e) {
            nextUiAttempt = Utc+3;
            nativeUi?.Dispose(); nativeUi = null;
            Logger.LogError("Revival interface will retry after error: "+e);
        }
    }
    /// <summary>
    /// Fallback death panel drawn when respawn is possible but the canvas death panels are not
    /// showing. Enter also triggers respawn unless console or chat has focus.
    /// </summary>
    void OnGUI(){
        if(!CanRespawnNow||nativeUi?.DeathPanelVisible==true)return;
        var rect=new Rect(Mathf.Max(8,(Screen.width-480)/2),Mathf.Max(8,Screen.height*.65f),480,135);
        GUI.Box(rect,"Viking Revival - You died");
        GUI.Label(new Rect(rect.x+20,rect.y+32,440,45),WaitingForRevival?"Waiting for a friend to hold R nearby. Your tombstone can be looted with E.":"You can respawn now.");
        if(GUI.Button(new Rect(rect.x+140,rect.y+88,200,35),"Respawn now (Enter)"))RespawnNow();
        if(!Console.IsVisible()&&(!Chat.instance||!Chat.instance.HasFocus())&&UnityEngine.Input.GetKeyDown(KeyCode.Return))RespawnNow();
    }
    void RestoreMenuInput()=>nativeUi?.ReleaseInput();

    /// <summary>
    /// Canvas-based interface built with Jotunn's GUIManager. It is rebuilt whenever the active
    /// scene changes.
    /// </summary>
    sealed class NativeInterface:IDisposable{
        readonly Plugin owner; GameObject root,welcome,shade,menu,downed,rescue,death;
        UI.Text timer,instructions,rescueText,progress,feedbackLabel; UI.Button giveUp,respawn,startup;
        string scene; bool visited,open,blocked;
        readonly List<UI.Text> markers=new List<UI.Text>();
        static readonly Vector2 TopLeft=new Vector2(0,1),Center=new Vector2(.5f,.5f); static readonly Color Ink=new Color(.94f,.88f,.73f);
        /// <summary>
        /// True when the canvas is active and either the downed or the death panel is shown, which
        /// suppresses the OnGUI fallback.
        /// </summary>
        internal bool DeathPanelVisible=>root&&root.activeInHierarchy&&(downed&&downed.activeInHierarchy||death&&death.activeInHierarchy);
        internal NativeInterface(Plugin plugin){owner=plugin;}
        /// <summary>
        /// Waits for GUIManager's font before building anything. The welcome panel opens once per
        /// main-menu visit when showWelcome is set.
        /// </summary>
        internal void Tick(){
            if(!GUIManager.Instance.AveriaSerif){ReleaseInput();return;}
            string current=UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            if(root&&scene!=current){Dispose();root=null;}
            if(!root){Create();scene=current;}
            bool atMenu=FejdStartup.instance&&!Player.m_localPlayer;
            if(atMenu&&!visited){visited=true;open=owner.showWelcome.Value;}
            if(!atMenu){open=false;visited=false;}
            welcome.SetActive(atMenu&&open);shade.SetActive(atMenu&&open);menu.SetActive(atMenu&&!open);
            if(atMenu&&open&&UnityEngine.Input.GetKeyDown(KeyCode.Escape))Close();
            var player=Player.m_localPlayer;
            var state=player?owner.State(Id(player)):null;
            bool waiting=owner.WaitingForRevival,canRespawn=owner.CanRespawnNow;
            downed.SetActive(waiting);death.SetActive(canRespawn&&!waiting);
            // Game input is blocked while respawn is available, or while waiting with Alt held,
            // which frees the cursor for the panel buttons. Otherwise input is released.
            bool block=!atMenu&&(canRespawn||waiting&&(UnityEngine.Input.GetKey(KeyCode.LeftAlt)||UnityEngine.Input.GetKey(KeyCode.RightAlt)));
            if(block!=blocked){GUIManager.BlockInput(block);blocked=block;}
            if(canRespawn&&!Console.IsVisible()&&(!Chat.instance||!Chat.instance.HasFocus())&&UnityEngine.Input.GetKeyDown(KeyCode.Return))owner.RespawnNow();
            Scale(welcome,760,620,1);Scale(downed,560,260,owner.hudScale.Value);Scale(death,520,210,owner.hudScale.Value);Scale(rescue,520,210,owner.hudScale.Value);
            if(waiting){
                // Until the server's event for this player matches the local window event, a
                // confirmation message is shown instead of the countdown.
                timer.text=state?.Event!=owner.nativeDeathEvent?"Confirming revival availability…":"Revival window  "+Math.Ceiling(Math.Max(0,Core.RevivalEngine.Remaining(state,owner.Now)))+" s"+(state.TimerPaused&&owner.Now<=state.PauseUntil?" (paused)":"");
                instructions.text="Your ragdoll and tombstone are on the ground.\nA friend can loot with E and hold "+owner.reviveKey.Value+" to revive.\nChoose Respawn now, or wait here for help.";
                giveUp.interactable=owner.CanRespawnNow;
                progress.text=Attempt(state);
            }
            // The rescue panel appears only for a living local player who is not waiting and has a
            // Nearby target.
            var target=player&&!waiting&&!player.IsDead()?owner.Nearby(player):null;
            rescue.SetActive(target);
            if(target){
                var targetState=owner.State(Id(target));
                bool ready=owner.selected==Core.Tier.None||owner.FindMead(player,owner.selected)!=null||player.m_customData.ContainsKey(EscrowKey);
                string key=owner.reviveKey.Value.ToString();
                // The hold hint has "Use" replaced by the configured revive key.
                rescueText.text=target.GetPlayerName()+"  ·  "+Math.Ceiling(Math.Max(0,Core.RevivalEngine.Remaining(targetState,owner.Now)))+" s\n"+owner.Text(owner.selected.ToString().ToLowerInvariant())+"  ·  "+owner.Rules.Seconds(owner.selected)+" s\n"+(ready?owner.Text("hold").Replace("Use",key):owner.Text("required"))+"\n"+owner.Text("cycle")+": "+owner.cycle.Value+"\n"+Attempt(targetState);
            }
            // All markers are hidden first. Up to five of the nearest downed players within
            // indicator range and on screen then get one each.
            foreach(var marker in markers)if(marker)marker.gameObject.SetActive(false);
            if(player&&owner.indicators.Value&&Camera.main){
                int used=0;
                foreach(var other in Player.GetAllPlayers().Where(x=>x&&x!=player&&owner.State(Id(x))?.Life==Core.Life.Downed).OrderBy(x=>Vector3.Distance(player.transform.position,x.transform.position))){
                    if(used>=markers.Count||Vector3.Distance(player.transform.position,other.transform.position)>owner.indicatorRange.Value)continue;
                    var screen=Camera.main.WorldToScreenPoint(other.transform.position+Vector3.up*1.2f);
                    // A non-positive z means the point is behind the camera.
                    if(screen.z<=0||screen.x<0||screen.x>Screen.width||screen.y<0||screen.y>Screen.height)continue;
                    var label=markers[used++];label.gameObject.SetActive(true);
                    // Markers are anchored at the canvas centre, so the screen fraction minus one
                    // half is scaled by the canvas size. For example, x 1440 of 1920 on a
                    // 1920-wide canvas lands 480 units right of centre.
                    var size=((RectTransform)root.transform).rect.size;
                    ((RectTransform)label.transform).anchoredPosition=new Vector2((screen.x/Screen.width-.5f)*size.x,(screen.y/Screen.height-.5f)*size.y);
                    label.text=other.GetPlayerName()+" · "+Math.Ceiling(Math.Max(0,Core.RevivalEngine.Remaining(owner.State(Id(other)),owner.Now)))+" s";
                }
            }
            // A recent notification wins. Otherwise a living player inside the server's recovery
            // period sees a countdown and their knockdown count.
            feedbackLabel.text=Utc<owner.feedbackUntil?owner.feedback:state!=null&&!waiting&&!canRespawn&&state.RecoveryUntil>owner.Now?owner.Text("recovery")+"  "+Math.Ceiling(state.RecoveryUntil-owner.Now)+" s  ("+state.Knockdowns+")":"";
        }
        /// <summary>
        /// Progress is elapsed time over the tier's duration, clamped to 0–1. For example, 2
        /// seconds into an 8-second tier shows 25%.
        /// </summary>
        string Attempt(Core.PlayerState state){
            var active=owner.View?.Attempts.FirstOrDefault(x=>x.Id==state?.Attempt&&Core.RevivalEngine.Active(x));
            return active==null?"":owner.Text("reviving")+"  "+Math.Round(Mathf.Clamp01((float)((owner.Now-active.Started)/owner.Rules.Seconds(active.Tier)))*100f)+"%";
        }
        void Create(){
            markers.Clear();
            root=new GameObject("VikingRevival Native UI",typeof(RectTransform),typeof(Canvas),typeof(UI.CanvasScaler),typeof(UI.GraphicRaycaster));
            // A very high sorting order draws this overlay above other canvases.
            var canvas=root.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=31000;
            // Layout units assume 1920x1080 and scale evenly between width and height.
            var scaler=root.GetComponent<UI.CanvasScaler>();scaler.uiScaleMode=UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1920,1080);scaler.matchWidthOrHeight=.5f;
            shade=new GameObject("Welcome backdrop",typeof(RectTransform),typeof(UI.Image));shade.transform.SetParent(root.transform,false);
            var fill=(RectTransform)shade.transform;fill.anchorMin=Vector2.zero;fill.anchorMax=Vector2.one;fill.offsetMin=fill.offsetMax=Vector2.zero;
            shade.GetComponent<UI.Image>().color=new Color(0,0,0,.7f);
            welcome=Panel("Welcome",Center,760,620);
            Label(welcome,"Viking Revival",32,-24,696,48,32);
            Label(welcome,"How revival works",32,-78,696,32,24);
            var guide=Label(welcome,"A fatal eligible hit causes normal Valheim death: your ragdoll falls and your inventory goes into your tombstone. Death penalties apply once.\n\nFriends loot the tombstone normally with E. Hold R near the fallen player to revive. T cycles available meads and No potion.\n\nMinor / Medium / Major: 8 / 5 / 3 seconds by default. No potion: 16 seconds, restoring minor-mead health. Leaving range, releasing R or rescuer damage interrupts revival.\n\nThe window is 60 seconds by default, regardless of teammate distance. Holding R pauses it; interruption resumes it. Choose Respawn now at any time, or wait for help. Reviving leaves items in the tombstone unless someone already looted them.\n\nThe server and every player must run the same mod version. PvP revival is disabled by default.",32,-128,696,365,20);
            var area=new GameObject("Instructions scroll area",typeof(RectTransform),typeof(UI.Image),typeof(UI.RectMask2D),typeof(UI.ScrollRect));area.transform.SetParent(welcome.transform,false);
            var viewport=(RectTransform)area.transform;viewport.anchorMin=viewport.anchorMax=TopLeft;viewport.pivot=TopLeft;viewport.anchoredPosition=new Vector2(32,-128);viewport.sizeDelta=new Vector2(696,365);
            area.GetComponent<UI.Image>().color=Color.clear;
            // The guide text becomes the scroll content. Its height is at least the 365-unit
            // viewport, so short text does not scroll.
            var content=(RectTransform)guide.transform;content.SetParent(area.transform,false);content.anchorMin=content.anchorMax=TopLeft;content.pivot=TopLeft;content.anchoredPosition=Vector2.zero;content.sizeDelta=new Vector2(680,Mathf.Max(365,guide.preferredHeight+16));
            var scroll=area.GetComponent<UI.ScrollRect>();scroll.viewport=viewport;scroll.content=content;scroll.horizontal=false;scroll.movementType=UI.ScrollRect.MovementType.Clamped;scroll.scrollSensitivity=60;
            // Toggling saves the config at once and relabels the button.
            startup=Button(welcome,"Show on startup: "+(owner.showWelcome.Value?"Yes":"No"),32,-514,300,38,()=>{owner.showWelcome.Value=!owner.showWelcome.Value;owner.Config.Save();startup.GetComponentInChildren<UI.Text>().text="Show on startup: "+(owner.showWelcome.Value?"Yes":"No");});
            Button(welcome,"Continue",544,-565,184,42,Close);
            // The menu button reopens the welcome panel at any time.
            menu=Button(root,"Viking Revival",24,-24,200,42,()=>open=true).gameObject;
            downed=Panel("Downed",new Vector2(.5f,.25f),560,260);
            Label(downed,"You have fallen",26,-18,508,36,28);
            timer=Label(downed,"",26,-60,508,34,23);
            instructions=Label(downed,"",26,-100,508,83,18);
            progress=Label(downed,"",26,-181,508,24,18);
            giveUp=Button(downed,"Respawn now",40,-212,220,38,owner.GiveUp);
            Button(downed,"Wait for rescue",300,-212,220,38,()=>owner.Notify("Waiting for a nearby friend to hold R. The timer pauses during an active revive and resumes if interrupted."));
            rescue=Panel("Revive",new Vector2(.5f,.48f),520,210);
            Label(rescue,"Revive your companion",24,-15,472,34,25);
            rescueText=Label(rescue,"",24,-58,472,143,19);
            death=Panel("Respawn",new Vector2(.5f,.25f),520,210);
            Label(death,"You died",24,-18,472,40,30);
            Label(death,"Normal death penalties apply.\nRespawn now, or wait for Valheim's normal respawn.",24,-70,472,65,18);
            respawn=Button(death,"Respawn now",160,-153,200,40,owner.RespawnNow);
            // Exactly five marker labels are created, which caps the number of world indicators.
            for(int i=0;i<5;i++){var marker=Label(root,"",0,0,270,40,18);var rect=(RectTransform)marker.transform;rect.anchorMin=rect.anchorMax=Center;rect.pivot=Center;markers.Add(marker);}
            feedbackLabel=Label(root,"",0,0,700,50,20);
            var line=(RectTransform)feedbackLabel.transform;line.anchorMin=line.anchorMax=new Vector2(.5f,.7f);line.pivot=Center;
        }
        /// <summary>
        /// Panels pivot on their centre so that Scale grows them around their anchor.
        /// </summary>
        GameObject Panel(string name,Vector2 anchor,float width,float height){
            var panel=GUIManager.Instance.CreateWoodpanel(root.transform,anchor,anchor,Vector2.zero,width,height,false);
            panel.name=name;((RectTransform)panel.transform).pivot=Center;return panel;}
        /// <summary>
        /// Labels ignore raycasts so they never block clicks on buttons beneath them.
        /// </summary>
        UI.Text Label(GameObject parent,string value,float x,float y,float width,float height,int size){
            var go=GUIManager.Instance.CreateText(value,parent.transform,TopLeft,TopLeft,new Vector2(x,y),GUIManager.Instance.AveriaSerif,size,Ink,false,Color.black,width,height,false);
            ((RectTransform)go.transform).pivot=TopLeft;var text=go.GetComponent<UI.Text>();text.alignment=TextAnchor.UpperLeft;text.supportRichText=false;text.raycastTarget=false;return text;}
        UI.Button Button(GameObject parent,string value,float x,float y,float width,float height,UnityEngine.Events.UnityAction action){
            var go=GUIManager.Instance.CreateButton(value,parent.transform,TopLeft,TopLeft,new Vector2(x,y),width,height);
            ((RectTransform)go.transform).pivot=TopLeft;var button=go.GetComponent<UI.Button>();button.onClick.AddListener(action);return button;}
        /// <summary>
        /// Fits a panel inside the canvas minus a 32-unit margin, capped by the requested scale and
        /// clamped to 0.25–2. For example, a 560x260 panel on a 1920x200 canvas scales to
        /// (200-32)/260, about 0.65. Nothing changes while the canvas is 32 units or smaller.
        /// </summary>
        void Scale(GameObject panel,float width,float height,float requested){
            var size=((RectTransform)root.transform).rect.size;if(size.x<=32||size.y<=32)return;
            panel.transform.localScale=Vector3.one*Mathf.Clamp(Mathf.Min(requested,Mathf.Min((size.x-32)/width,(size.y-32)/height)),.25f,2f);}
        void Close(){open=false;}
        /// <summary>
        /// Unblocks game input only if this interface was the one blocking it.
        /// </summary>
        internal void ReleaseInput(){if(blocked){GUIManager.BlockInput(false);blocked=false;}}
        /// <summary>
        /// Releasing input before destroying the root avoids leaving game input blocked.
        /// </summary>
        public void Dispose(){ReleaseInput();markers.Clear();if(root)UnityEngine.Object.Destroy(root);}
    }
    #endregion
}
}
