/*
 * Maps shared player state plus the local pending and completed event ids to one client action,
 * testing cases in a fixed priority order.
 */
namespace VikingRevival.Core
{
    public enum LocalAction { None, Die, RestoreRevive, ClearPending, AcknowledgeDeath }
    public static class LocalLifecycle
    {
        public static LocalAction Reconcile(PlayerState state, string pending, string completed)
        {
            // A completed event that matches the current one is handled before the Dying check.
            if (state != null && !string.IsNullOrEmpty(completed) && completed == state.Event)
                return state.Life != Life.Alive || !state.DeathAcknowledged ? LocalAction.AcknowledgeDeath : LocalAction.ClearPending;
            if (state != null && state.Life == Life.Dying) return LocalAction.Die;
            if (string.IsNullOrEmpty(pending)) return LocalAction.None;
            // A pending event the state no longer tracks makes the local player die.
            if (state == null || pending != state.Event) return LocalAction.Die;
            if (state.Life == Life.Downed) return LocalAction.None;
            if (state.DeathAcknowledged) return LocalAction.ClearPending;
            return state.Health > 0 ? LocalAction.RestoreRevive : LocalAction.Die;
        }
    }
}
