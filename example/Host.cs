// The start's stand-in host: it plays the game's part around the plug-in, as the mod loader and the game would.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    public static class Host
    {
        /// <summary>The loader: the config folder is set, then the plug-in is added to a GameObject (Awake runs).</summary>
        public static VikingRevival.Plugin Load(string configPath)
        {
            Paths.ConfigPath = configPath;
            return new GameObject("BepInEx_Manager").AddComponent<VikingRevival.Plugin>();
        }

        public static void MainMenu()
        {
            SceneManager.LoadScene("start");
            new GameObject("FejdStartup", typeof(FejdStartup));
        }

        /// <summary>A world starts: this peer (server or client), the game, its HUD and camera, and the local player.</summary>
        public static Player StartWorld(bool server, long worldUid, long uid, long playerID, string name)
        {
            if (FejdStartup.instance) Object.Destroy(FejdStartup.instance.gameObject);
            SceneManager.LoadScene("main");
            new ZNet(server, new World { m_name = "Midgard", m_uid = worldUid }, uid);
            new ObjectDB();
            new GameObject("_GameMain", typeof(Game), typeof(Hud));
            new GameObject("Main Camera", typeof(Camera), typeof(GameCamera));
            return Player.m_localPlayer = SpawnPlayer(playerID, name, Vector3.zero, uid);
        }

        /// <summary>A player's avatar, owned by the given peer; another peer's avatar follows the ZDO that peer writes.</summary>
        public static Player SpawnPlayer(long playerID, string name, Vector3 position, long owner)
        {
            var player = new GameObject(name, typeof(ZNetView), typeof(Player)).GetComponent<Player>();
            var zdo = player.GetComponent<ZNetView>().GetZDO();
            zdo.SetOwner(owner);
            zdo.Set("playerID", playerID); zdo.Set("playerName", name); zdo.SetPosition(position);
            player.transform.position = position;
            player.SetPlayerID(playerID, name);
            return player;
        }

        public static ItemDrop.ItemData Item(string prefab, int stack)
        {
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            return item;
        }

        /// <summary>Runs the engine's frames for the given real time, about a hundred a second.</summary>
        public static void Frames(double seconds)
        {
            var clock = Stopwatch.StartNew();
            do { PlayerLoop.RunFrame(); Thread.Sleep(10); } while (clock.Elapsed.TotalSeconds < seconds);
        }

        /// <summary>What the screen shows: the active texts, then what OnGUI drew in the last frame.</summary>
        public static List<string> Texts() => PlayerLoop.Objects.Where(o => o.activeInHierarchy)
            .Select(o => o.GetComponent<UnityEngine.UI.Text>()).Where(t => t && t.text != "").Select(t => t.text)
            .Concat(GUI.Drawn).ToList();

        /// <summary>The game quits: every object is destroyed (the plug-in's OnDestroy runs) and the network closes.</summary>
        public static void Quit()
        {
            foreach (var o in PlayerLoop.Objects) Object.Destroy(o);
            ZNet.instance?.Shutdown();
            Player.m_localPlayer = null;
        }
    }
}
