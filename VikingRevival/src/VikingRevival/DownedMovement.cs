/*
 * Harmony prefixes on Character, one before walking updates and one before death checks. The
 * walking prefix stops a locked character's ground movement when the plugin exists, is not
 * bypassed and owns that character as a Player. The death prefix lets the plugin's CheckFatal
 * decide whether the death check runs for players.
 */
using HarmonyLib;

using UnityEngine;

namespace VikingRevival
{
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking))]
    static class DownedMovementPatch
    {
        /// <summary>
        /// These accessors read and write the private move-direction and current-velocity fields by
        /// reference, so assignments change the character itself.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Vector3> Direction = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
        static readonly AccessTools.FieldRef<Character, Vector3> Velocity = AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");

        static void Prefix(Character __instance)
        {
            Plugin instance = Plugin.Instance;
            if (instance == null)
            {
                return;
            }

            if (instance.Bypass
                || !Plugin.Owner(__instance as Player)
                || !instance.Locked(__instance))
            {
                return;
            }

            Direction(__instance) = Vector3.zero;

            Vector3 velocity = Velocity(__instance);

            // Only the horizontal parts are cleared, so vertical velocity such as a fall at y = -3
            // is kept.
            velocity.x = 0f;
            velocity.z = 0f;

            Velocity(__instance) = velocity;

            __instance.SetRun(false);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
    static class FatalPatch
    {
        /// <summary>
        /// Runs after other prefixes. Returning false skips the original CheckDeath, while
        /// non-players or a missing plugin always let it run.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(Character __instance)
        {
            return __instance is not Player player || Plugin.Instance == null || Plugin.Instance.CheckFatal(player);
        }
    }
}
