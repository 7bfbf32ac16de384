// Stand-in for the loader's UI library (Jotunn): only the members the plug-in uses. The Create* calls build plain
// GameObjects with a RectTransform and the UI components; nothing is drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class GUIManager
    {
        static GUIManager instance;
        public static GUIManager Instance => instance ??= new GUIManager();
        /// <summary>True on a host without a display; the host sets it.</summary>
        public static bool Headless { get; set; }
        /// <summary>Whether game input is blocked; the host reads it.</summary>
        public static bool InputBlocked { get; private set; }
        public static bool IsHeadless() => Headless;
        /// <summary>
        /// Only the flag is recorded in this stub; Jotunn also blocks the game's player and camera
        /// input.
        /// </summary>
        public static void BlockInput(bool state) => InputBlocked = state;
        public Font AveriaSerif { get; } = new Font();

        /// <summary>
        /// The draggable argument is ignored here; in Jotunn, true makes the panel draggable with
        /// the mouse.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable) =>
            Place(new GameObject("Woodpanel", typeof(RectTransform), typeof(Image)), parent, anchorMin, anchorMax, position, width, height);

        /// <summary>
        /// Outline, outline colour and the content size fitter flag are ignored here, where Jotunn
        /// adds those components when asked.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = Place(new GameObject("Text", typeof(RectTransform), typeof(Text)), parent, anchorMin, anchorMax, position, width, height);
            var label = go.GetComponent<Text>();
            label.text = text; label.font = font; label.fontSize = fontSize; label.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = Place(new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button)), parent, anchorMin, anchorMax, position, width, height);
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerif, 16, Color.black, false, Color.black, 0, 0, false);
            return go;
        }

        static GameObject Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.anchoredPosition = position; rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
