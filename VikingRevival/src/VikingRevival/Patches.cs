/*
 * Harmony patches that route game actions, damage, death, respawn, fades, ragdoll cleanup and
 * inventory changes through Plugin.Instance. Every patch lets the original method run unchanged
 * when Plugin.Instance is null. Most prefixes return false to skip the original when the plugin
 * reports the player as locked, blocked or waiting. The death patch brackets Player.OnDeath:
 * EnterDeath before it, Died after it on success, NativeDeathFailed on an exception, and ExitDeath
 * in every case once EnterDeath has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace VikingRevival;

[HarmonyPatch(typeof(Ragdoll), "DestroyNow")]
internal static class WaitingRagdollPatch
{
    /// <summary>
    /// Skips DestroyNow only for the local player's own ragdoll while waiting for revival, so that
    /// body stays in the world; other ragdolls are destroyed as usual.
    /// </summary>
    private static bool Prefix(Ragdoll __instance)
    {
        return Plugin.Instance == null ||
               !Plugin.Instance.WaitingForRevival ||
               Player.m_localPlayer.GetRagdoll() != __instance;
    }
}

[HarmonyPatch(typeof(Game), "RequestRespawn")]
internal static class NativeRespawnPatch
{
    private static bool Prefix(bool afterDeath)
    {
        // A true result from DeferNativeRespawn cancels the game's own respawn request.
        return Plugin.Instance == null || !Plugin.Instance.DeferNativeRespawn(afterDeath);
    }
}

[HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
internal static class WaitingDeathFadePatch
{
    private static bool Prefix(Hud __instance)
    {
        // The fade is suppressed only while waiting for revival and while the game is neither
        // awaiting its own respawn nor shutting down; otherwise the normal black-screen logic
        // runs.
        if (Plugin.Instance == null ||
            !Plugin.Instance.WaitingForRevival ||
            !Game.instance ||
            Game.instance.WaitingForRespawn() ||
            Game.instance.IsShuttingDown())
            return true;

        // Forcing the loading screen transparent and inactive keeps the world visible instead of
        // fading to black.
        __instance.m_loadingScreen.alpha = 0f;
        __instance.m_loadingScreen.gameObject.SetActive(false);
        return false;
    }
}

[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class DamagePatch
{
    private static bool Prefix(Character __instance, HitData hit)
    {
        // Non-player characters always take damage normally; for players, the plugin's Damage
        // result decides whether ApplyDamage runs.
        if (!(__instance is Player player)) return true;

        return Plugin.Instance == null || Plugin.Instance.Damage(player, hit);
    }
}

[HarmonyPatch(typeof(Player), "OnDeath")]
internal static class DeathPatch
{
    private static void Prefix(Player __instance, out bool __state)
    {
        // __state records whether EnterDeath was called, so the finalizer pairs ExitDeath only
        // with a matching EnterDeath.
        __state = Plugin.Owner(__instance) && Plugin.Instance != null;

        if (__state)
            Plugin.Instance.EnterDeath(__instance);
    }

    private static void Postfix(Player __instance)
    {
        // Harmony skips postfixes when the original throws, so Died runs only after OnDeath
        // completes.
        Plugin.Instance?.Died(__instance);
    }

    /// <summary>
    /// Runs whether or not OnDeath threw; returning __exception unchanged rethrows the original
    /// error, or null when there was none.
    /// </summary>
    private static Exception Finalizer(Player __instance, bool __state, Exception __exception)
    {
        if (!__state) return __exception;

        try
        {
            if (__exception != null)
                Plugin.Instance?.NativeDeathFailed(__instance, __exception);
        }
        finally
        {
            // Placed in finally so ExitDeath still runs even if NativeDeathFailed throws.
            Plugin.Instance?.ExitDeath();
        }

        return __exception;
    }
}

[HarmonyPatch]
internal static class ActionPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        var targets = new (Type Type, string Name)[]
        {
            (typeof(Humanoid), "StartAttack"),
            (typeof(Humanoid), "UseItem"),
            (typeof(Humanoid), "EquipItem"),
            (typeof(Humanoid), "DropItem"),
            (typeof(Player), "TeleportTo"),
            (typeof(Player), "StartEmote"),
            (typeof(Player), "ActivateGuardianPower"),
            (typeof(Player), "UpdatePlacement"),
            (typeof(Player), "Dodge"),
            (typeof(Character), "Jump"),
            (typeof(Character), "ForceJump"),
            (typeof(Player), "UseStamina")
        };

        foreach (var target in targets)
        {
            // A missing target throws instead of being skipped, so patching fails loudly rather
            // than leaving that action unguarded.
            var method = AccessTools.Method(target.Type, target.Name);

            if (method == null)
                throw new MissingMethodException(target.Type.FullName, target.Name);

            yield return method;
        }
    }

    private static bool Prefix(Character __instance)
    {
        // With Bypass set, every listed action runs even for a locked character.
        return Plugin.Instance == null || Plugin.Instance.Bypass || !Plugin.Instance.Locked(__instance);
    }
}

[HarmonyPatch(typeof(Player), "Interact")]
internal static class InteractPatch
{
    private static bool Prefix(Player __instance)
    {
        return Plugin.Instance == null || !Plugin.Instance.InteractionBlocked(__instance);
    }
}

[HarmonyPatch(typeof(InventoryGui), "Show")]
internal static class InventoryGuiPatch
{
    private static bool Prefix()
    {
        return Plugin.Instance == null || !Plugin.Instance.Locked(Player.m_localPlayer);
    }
}

[HarmonyPatch]
internal static class InventoryPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Selects every declared overload with these names, so one prefix serves several
        // signatures and reads arguments through __args.
        return AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(m =>
            m.Name == "AddItem" ||
            m.Name == "RemoveItem" ||
            m.Name == "RemoveOneItem" ||
            m.Name == "RemoveAll" ||
            m.Name == "RemoveUnequipped" ||
            m.Name == "MoveAll" ||
            m.Name == "MoveItemToThis" ||
            m.Name == "MoveInventoryToGrave");
    }

    private static bool Prefix(Inventory __instance, object[] __args)
    {
        var plugin = Plugin.Instance;

        if (plugin == null || plugin.Bypass) return true;

        // Blocks the call when the target inventory or any Inventory argument is blocked, e.g.
        // MoveAll with a blocked source inventory is refused even if the target is open.
        return !plugin.InventoryBlocked(__instance) &&
               !__args.OfType<Inventory>().Any(plugin.InventoryBlocked);
    }
}
