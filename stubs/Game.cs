// Stand-in for the game's own classes (global namespace): the game and its server are not rebuilt; these carry only the
// members the plug-in uses, with the plain behaviour its comments rely on, and one process's network.
// Methods that the plug-in patches are kept out of the JIT's inlining so a patch always takes hold.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Self, AshlandsOcean }
    public HitType m_hitType;
    public float m_damage;
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
    /// <summary>
    /// One number in this stub; the game's hit carries separate damage types, and this method sums
    /// them.
    /// </summary>
    public float GetTotalDamage() => m_damage;
}

public class SEMan
{
    readonly Character m_character;
    /// <summary>The product of the speed factors of the character's status effects.</summary>
    public float m_speedFactor = 1f;
    public SEMan(Character character) => m_character = character;
    [MethodImpl(NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed) => speed *= m_speedFactor;
}

public class Character : MonoBehaviour
{
    public float m_walkSpeed = 1.6f, m_speed = 4f, m_runSpeed = 7f, m_jumpForce = 8f;
    public bool m_swimming;
    protected float m_health = 100f, m_maxHealth = 100f;
    protected bool m_isDead;
    Vector3 m_moveDir, m_currentVel;
    bool m_walk, m_run;
    protected HitData m_lastHit;
    public SEMan m_seman;

    protected virtual void Awake() => m_seman = new SEMan(this);

    /// <summary>The owner moves the character and writes its ZDO; on other peers the character follows its ZDO.</summary>
    protected virtual void Update()
    {
        var view = GetComponent<ZNetView>();
        if (view && view.IsValid() && !view.IsOwner()) { ReadZDO(view.GetZDO()); return; }
        UpdateWalking(Time.deltaTime);
        if (view && view.IsValid()) WriteZDO(view.GetZDO());
    }
    protected virtual void WriteZDO(ZDO zdo) { zdo.SetPosition(transform.position); zdo.Set("dead", m_isDead); }
    protected virtual void ReadZDO(ZDO zdo) { transform.position = zdo.GetPosition(); m_isDead = zdo.GetBool("dead", false); }

    [MethodImpl(NoInlining)]
    public void UpdateWalking(float dt)
    {
        float speed = m_walk ? m_walkSpeed : m_run ? m_runSpeed : m_speed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed);
        var velocity = m_moveDir * speed;
        m_currentVel = new Vector3(velocity.x, m_currentVel.y - 20f * dt, velocity.z);
        var position = transform.position + m_currentVel * dt;
        // The ground is flat at height 0.
        if (position.y <= 0f) { position.y = 0f; m_currentVel.y = 0f; }
        transform.position = position;
    }
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetRun(bool run) => m_run = run;
    public Vector3 GetVelocity() => m_currentVel;
    public bool IsDead() => m_isDead;
    public bool IsSwimming() => m_swimming;
    /// <summary>
    /// Both are fixed at false in this stub; the game reports its real cutscene and teleport
    /// states.
    /// </summary>
    public bool InCutscene() => false;
    public bool IsTeleporting() => false;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public void SetHealth(float health) => m_health = Math.Min(health, m_maxHealth);

    [MethodImpl(NoInlining)]
    public void ApplyDamage(HitData hit)
    {
        m_lastHit = hit;
        m_health -= hit.GetTotalDamage();
        CheckDeath();
    }
    [MethodImpl(NoInlining)]
    public void CheckDeath()
    {
        if (!m_isDead && m_health <= 0f) OnDeath();
    }
    protected virtual void OnDeath() => m_isDead = true;

    /// <summary>
    /// Jumps every time in this stub, even in midair; the game first checks for ground contact and
    /// stamina.
    /// </summary>
    [MethodImpl(NoInlining)]
    public bool Jump(bool force = false) { m_currentVel.y = m_jumpForce; return true; }
    [MethodImpl(NoInlining)]
    public bool ForceJump(Vector3 force) { m_currentVel += force; return true; }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory(8, 4);
    protected ItemDrop.ItemData m_rightItem;
    public Inventory GetInventory() => m_inventory;
    [MethodImpl(NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack) => m_rightItem != null || !secondaryAttack;
    /// <summary>Drinking a mead takes one from the stack and heals.</summary>
    [MethodImpl(NoInlining)]
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (!inventory.RemoveItem(item, 1)) return false;
        // Any item heals 25 at once in this stub; in the game a mead starts a status effect that
        // heals over time.
        SetHealth(m_health + 25f);
        return true;
    }
    [MethodImpl(NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { m_rightItem = item; return true; }
    [MethodImpl(NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount) => inventory.RemoveItem(item, amount);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    long m_playerID;
    string m_playerName = "";
    GameObject m_visual;
    Ragdoll m_ragdoll;
    float m_stamina = 100f;
    string m_emote = "";

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_visual = new GameObject("Visual");
        m_visual.transform.SetParent(transform, false);
    }
    protected virtual void OnDestroy() => s_players.Remove(this);
    public static List<Player> GetAllPlayers() => s_players;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID; m_playerName = name;
        var view = GetComponent<ZNetView>();
        if (view && view.IsOwner()) WriteZDO(view.GetZDO());
    }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public GameObject GetVisual() => m_visual;
    public Ragdoll GetRagdoll() => m_ragdoll;

    protected override void WriteZDO(ZDO zdo) { base.WriteZDO(zdo); zdo.Set("playerID", m_playerID); zdo.Set("playerName", m_playerName); }
    protected override void ReadZDO(ZDO zdo)
    {
        bool wasDead = m_isDead;
        base.ReadZDO(zdo);
        m_playerID = zdo.GetLong("playerID", 0); m_playerName = zdo.GetString("playerName", "");
        if (m_isDead && !wasDead) m_visual.SetActive(false);
    }

    /// <summary>The game's death: body to a ragdoll, items to a grave, the profile saved and a respawn requested.</summary>
    [MethodImpl(NoInlining)]
    protected override void OnDeath()
    {
        m_isDead = true;
        m_visual.SetActive(false);
        var body = new GameObject(name + "_ragdoll", typeof(ZNetView), typeof(Ragdoll));
        body.transform.position = transform.position;
        m_ragdoll = body.GetComponent<Ragdoll>();
        new Inventory(8, 4).MoveInventoryToGrave(m_inventory);
        Game.instance.SavePlayerProfile(false, false);
        Game.instance.RequestRespawn(10f, afterDeath: true);
    }
    public void OnRespawn() { m_stamina = 100f; m_emote = ""; }
    /// <summary>The game's respawn at the spawn point, alive at full health.</summary>
    internal void Respawn()
    {
        m_isDead = false; m_health = m_maxHealth; m_lastHit = null;
        m_visual.SetActive(true);
        transform.position = Vector3.zero;
    }

    [MethodImpl(NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) { transform.position = pos; return true; }
    [MethodImpl(NoInlining)]
    public bool StartEmote(string emote, bool oneshot = true) { m_emote = emote; return true; }
    [MethodImpl(NoInlining)]
    public bool ActivateGuardianPower() => true;
    [MethodImpl(NoInlining)]
    public bool UpdatePlacement(bool takeInput, float dt) => takeInput;
    [MethodImpl(NoInlining)]
    public bool Dodge(Vector3 dodgeDir) => UseStamina(10f);
    [MethodImpl(NoInlining)]
    public bool UseStamina(float v) { if (m_stamina < v) return false; m_stamina -= v; return true; }
    [MethodImpl(NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt) => go;
}

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    float m_age;
    /// <summary>Once its time is up the ragdoll asks to be destroyed every frame until it is gone.</summary>
    protected virtual void Update() { if ((m_age += Time.deltaTime) >= m_ttl) DestroyNow(); }
    [MethodImpl(NoInlining)]
    public void DestroyNow()
    {
        var view = GetComponent<ZNetView>();
        if (view && view.IsOwner()) view.Destroy();
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    /// <summary>The local player's custom data as last saved: what a crash would keep.</summary>
    public Dictionary<string, string> m_savedCustomData = new Dictionary<string, string>();
    public bool m_shuttingDown;
    protected virtual void Awake() => instance = this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(NoInlining)]
    public void RequestRespawn(float delay, bool afterDeath) => Invoke(nameof(_RequestRespawn), delay);
    void _RequestRespawn() { if (Player.m_localPlayer) Player.m_localPlayer.Respawn(); }
    public void SavePlayerProfile(bool setLogoutPoint, bool closeSession)
    {
        // Only the custom data is copied, and only into memory; the game writes the whole player
        // profile to disk.
        if (Player.m_localPlayer) m_savedCustomData = new Dictionary<string, string>(Player.m_localPlayer.m_customData);
    }
    public bool WaitingForRespawn() => IsInvoking(nameof(_RequestRespawn));
    public bool IsShuttingDown() => m_shuttingDown;
}

public class Hud : MonoBehaviour
{
    public CanvasGroup m_loadingScreen;
    protected virtual void Awake()
    {
        var screen = new GameObject("LoadingScreen", typeof(RectTransform), typeof(CanvasGroup));
        screen.transform.SetParent(transform, false);
        m_loadingScreen = screen.GetComponent<CanvasGroup>();
        screen.SetActive(false);
    }
    protected virtual void Update() => UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);
    /// <summary>The black fade: the loading screen shows while the local player is dead.</summary>
    [MethodImpl(NoInlining)]
    void UpdateBlackScreen(Player player, float dt)
    {
        // Shows and hides at once, with dt unused; the game fades the loading screen's alpha over
        // time.
        bool show = player && player.IsDead();
        m_loadingScreen.gameObject.SetActive(show);
        m_loadingScreen.alpha = show ? 1f : 0f;
    }
}

/// <summary>The camera follows the local player at the offset GetCameraBaseOffset gives.</summary>
public class GameCamera : MonoBehaviour
{
    protected virtual void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player) transform.position = player.transform.position + GetCameraBaseOffset(player);
    }
    [MethodImpl(NoInlining)]
    public Vector3 GetCameraBaseOffset(Player player) => new Vector3(0f, 1.8f, 0f);
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    readonly int m_width, m_height;
    public Inventory(int width, int height) { m_width = width; m_height = height; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    ItemDrop.ItemData Stack(ItemDrop.ItemData item, int amount) =>
        m_inventory.FirstOrDefault(i => i.m_dropPrefab == item.m_dropPrefab && i.m_stack + amount <= i.m_maxStack);
    public bool CanAddItem(ItemDrop.ItemData item, int stack) => Stack(item, stack) != null || m_inventory.Count < m_width * m_height;
    [MethodImpl(NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack)) return false;
        var stack = Stack(item, item.m_stack);
        if (stack != null) stack.m_stack += item.m_stack; else m_inventory.Add(item);
        return true;
    }
    [MethodImpl(NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || item.m_stack < amount) return false;
        if ((item.m_stack -= amount) == 0) m_inventory.Remove(item);
        return true;
    }
    /// <summary>Called on the grave's inventory: every item of the original moves into it.</summary>
    [MethodImpl(NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.AddRange(original.m_inventory);
        original.m_inventory.Clear();
    }
}

public class InventoryGui
{
    public static InventoryGui instance = new InventoryGui();
    static bool s_visible;
    public static bool IsVisible() => s_visible;
    [MethodImpl(NoInlining)]
    public void Show(object container) => s_visible = true;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_maxStack = 10;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public void Save(ZPackage pkg) { pkg.Write(m_dropPrefab ? m_dropPrefab.name : ""); pkg.Write(m_stack); }
        public static (string prefabName, int stack) Load(ZPackage pkg) => (pkg.ReadString(), pkg.ReadInt());
        public static void Load(ZPackage pkg, ItemData item) => item.m_stack = Load(pkg).stack;
    }
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    /// <summary>The item prefabs: the three healing meads.</summary>
    public ObjectDB()
    {
        instance = this;
        foreach (var name in new[] { "MeadHealthMinor", "MeadHealthMedium", "MeadHealthMajor" })
        {
            var prefab = new GameObject(name, typeof(ItemDrop));
            prefab.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = prefab;
            prefab.SetActive(false);
            m_items.Add(prefab);
        }
    }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class ZPackage
{
    readonly MemoryStream m_stream;
    public ZPackage() => m_stream = new MemoryStream();
    public ZPackage(byte[] data) => m_stream = new MemoryStream(data);
    public void Write(string value) => new BinaryWriter(m_stream).Write(value);
    public void Write(int value) => new BinaryWriter(m_stream).Write(value);
    public string ReadString() => new BinaryReader(m_stream).ReadString();
    public int ReadInt() => new BinaryReader(m_stream).ReadInt32();
    public byte[] GetArray() => m_stream.ToArray();
}

public class World
{
    public string m_name;
    public long m_uid;
}

/// <summary>One process's network: this peer (server or client) and its connections to the others.</summary>
public class ZNet : UnityEngine.Object
{
    public static ZNet instance;
    public static bool m_loadError;
    readonly bool m_isServer;
    readonly long m_uid;
    readonly World m_world;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>
    /// No socket is opened here; the game's ZNet starts a server or connects to one when it is
    /// created.
    /// </summary>
    public ZNet(bool isServer, World world, long uid)
    {
        m_isServer = isServer; m_world = world; m_uid = uid;
        instance = this;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
    }
    public static long GetUID() => instance ? instance.m_uid : 0;
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world?.m_uid ?? 0;
    public bool IsServer() => m_isServer;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public void Shutdown()
    {
        instance = null; ZRoutedRpc.instance = null; ZDOMan.instance = null;
        Destroy(this);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID = ZDOID.None;
    public ZNetPeer(ZRpc rpc, long uid, bool server = false) { m_rpc = rpc; m_uid = uid; m_server = server; }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
}

/// <summary>One end of a connection: Invoke calls the handler registered under that name on the other end.</summary>
public class ZRpc
{
    ZRpc m_remote;
    readonly Dictionary<string, Action<ZRpc, object[]>> m_functions = new Dictionary<string, Action<ZRpc, object[]>>();
    public static (ZRpc, ZRpc) Connect()
    {
        var a = new ZRpc(); var b = new ZRpc();
        a.m_remote = b; b.m_remote = a;
        return (a, b);
    }
    /// <summary>
    /// Handlers take exactly one argument in this stub; the game registers handlers with several
    /// arities.
    /// </summary>
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, args) => f(rpc, (T)args[0]);
    public void Invoke(string method, params object[] args)
    {
        // The handler runs at once in the same process and gets the argument objects themselves;
        // the game serializes them into a package, sends it over the connection and runs the
        // handler when it arrives.
        if (m_remote != null && m_remote.m_functions.TryGetValue(method, out var f)) f(m_remote, args);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public class ZDO
{
    public ZDOID m_uid;
    long m_owner;
    Vector3 m_position;
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public ZDO(ZDOID uid, long owner) { m_uid = uid; m_owner = owner; }
    T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out var v) ? (T)v : defaultValue;
    public bool GetBool(string name, bool defaultValue) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue) => Get(name, defaultValue);
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    uint m_next;
    public ZDO CreateNewZDO(long owner)
    {
        var zdo = new ZDO(new ZDOID(owner, ++m_next), owner);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo.m_uid);
}

/// <summary>The networked identity of an object: a ZDO created for it, owned by the peer that made it.</summary>
public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    protected virtual void Awake() => m_zdo = ZDOMan.instance?.CreateNewZDO(ZNet.GetUID());
    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZNet.GetUID();
    public ZDO GetZDO() => m_zdo;
    public void Destroy()
    {
        if (IsValid()) ZDOMan.instance.DestroyZDO(m_zdo);
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Chat : UnityEngine.Object
{
    public static Chat instance;
    public bool m_focused;
    public bool HasFocus() => m_focused;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    protected virtual void Awake() => instance = this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
}

public static class Version
{
    /// <summary>
    /// A fixed string in this stub; the game builds it from its current version numbers.
    /// </summary>
    public static string GetVersionString() => "0.219.16";
}

public static class Utils
{
    /// <summary>The bone is the animator's descendant named after it, or null.</summary>
    public static Transform GetBoneTransform(Animator animator, HumanBodyBones bone) =>
        animator.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == bone.ToString());
}
