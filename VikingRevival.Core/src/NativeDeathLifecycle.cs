/*
 * Decides whether a native death waits, is undone by a revive or proceeds to respawn, using state
 * for the same event id, a confirmation deadline otherwise.
 */
namespace VikingRevival.Core
{
    public enum DeathDecision { Wait, Revive, Respawn }
    public static class NativeDeathLifecycle
    {
        public static DeathDecision Decide(PlayerState state, string evt, bool fresh, bool requestedRespawn, double now, double confirmationUntil)
        {
            if (requestedRespawn) return DeathDecision.Respawn;
            // Unmatched or stale events wait only until confirmationUntil, then respawn.
            if (!fresh || state == null || state.Event != evt) return now < confirmationUntil ? DeathDecision.Wait : DeathDecision.Respawn;
            if (state.Life == Life.Downed && RevivalEngine.Remaining(state, now) > 0) return DeathDecision.Wait;
            return state.Life == Life.Alive && !state.DeathAcknowledged && state.Health > 0 ? DeathDecision.Revive : DeathDecision.Respawn;
        }
    }
}
