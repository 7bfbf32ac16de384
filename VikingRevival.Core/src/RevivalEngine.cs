/*
 * Runs a downed-and-revive state machine: KnockDown puts a player in Downed with a bleedout
 * deadline, a rescuer's Begin opens an attempt that pauses it, and Hold calls must keep arriving
 * within 1.25 s. Tick aborts stale attempts, moves finished channels to Preparing, and kills
 * players whose time ran out; Commit, within 3 s of Preparing, sets the target Alive with
 * tier-based health. Abort turns the paused remainder back into a running deadline, and Die leaves
 * a player Dying until AcknowledgeDeath resets the record. All times are caller-supplied seconds
 * on one clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingRevival.Core
{
    public enum Life { Alive, Downed, Dying }
    public enum Cause { Enemy, Environment, Pvp, Drowning, Scripted }
    public enum Tier { Minor, Medium, Major, None }
    public enum TransactionPhase { Channeling, Preparing, Committed, Aborted }

    public sealed class Rules
    {
        public bool EnableRevival = true;
        /// <summary>
        /// The three bleedout budgets apply to the first, second and third-or-later knockdown
        /// inside one recovery window.
        /// </summary>
        public double BleedoutSeconds = 60, SecondKnockdownSeconds = 60, ThirdKnockdownSeconds = 60, RecoveryWindowSeconds = 300, EnemyHitBleedoutPenalty = 5, EnemyHitPenaltyCooldown = 1, ReviveRange = 2.5, TeammateEligibilityRange = 150,
            CrawlForwardSpeedMultiplier = 0.2, CrawlBackwardSpeedMultiplier = 0.12, CrawlLateralSpeedMultiplier = 0.15, MinorReviveSeconds = 8, MediumReviveSeconds = 5, MajorReviveSeconds = 3,
            MinorReviveHealth = 25, MediumReviveHealth = 50, MajorReviveHealth = 100, PostReviveProtectionSeconds = 2;
        public bool AllowSoloRevival, AllowPvPRevival;
        /// <summary>
        /// Checks each numeric setting against an inclusive range and throws on the first failure;
        /// the flags and TeammateEligibilityRange are not checked.
        /// </summary>
        public void Validate()
        {
            Check(BleedoutSeconds, 1, 3600); Check(SecondKnockdownSeconds, 1, 3600); Check(ThirdKnockdownSeconds, 1, 3600); Check(RecoveryWindowSeconds, 1, 86400);
            Check(EnemyHitBleedoutPenalty, 0, 300); Check(EnemyHitPenaltyCooldown, .1, 60); Check(ReviveRange, .5, 10);
            Check(CrawlForwardSpeedMultiplier, .01, .3); Check(CrawlBackwardSpeedMultiplier, .01, .3); Check(CrawlLateralSpeedMultiplier, .01, .3);
            Check(MinorReviveSeconds, .5, 120); Check(MediumReviveSeconds, .5, 120); Check(MajorReviveSeconds, .5, 120);
            Check(MinorReviveHealth, 1, 1000); Check(MediumReviveHealth, 1, 1000); Check(MajorReviveHealth, 1, 1000); Check(PostReviveProtectionSeconds, 0, 30);
        }
        /// <summary>
        /// NaN is tested explicitly because comparisons with NaN are false and would otherwise
        /// pass.
        /// </summary>
        static void Check(double x, double lo, double hi) { if (double.IsNaN(x) || double.IsInfinity(x) || x < lo || x > hi) throw new ArgumentOutOfRangeException(nameof(x), $"Value {x} outside {lo}..{hi}"); }
        /// <summary>
        /// Tier.None needs no item and takes twice the minor channel time, e.g. 16 s with defaults;
        /// Major is the fallback branch.
        /// </summary>
        public double Seconds(Tier tier) => tier == Tier.None ? MinorReviveSeconds * 2 : tier == Tier.Medium ? MediumReviveSeconds : tier == Tier.Minor ? MinorReviveSeconds : MajorReviveSeconds;
        public double Health(Tier tier) => tier == Tier.None ? MinorReviveHealth : tier == Tier.Medium ? MediumReviveHealth : tier == Tier.Minor ? MinorReviveHealth : MajorReviveHealth;
        /// <summary>
        /// None maps to an empty name because Begin requires no inventory for it.
        /// </summary>
        public static string Prefab(Tier tier) => tier == Tier.None ? "" : tier == Tier.Medium ? "MeadHealthMedium" : tier == Tier.Minor ? "MeadHealthMinor" : "MeadHealthMajor";
    }
    public sealed class Eligibility
    {
        public bool Connected, Dead, Downed, DeepWater, HasNearbyTeammate; public Cause Cause;
        /// <summary>
        /// Drowning and scripted causes never qualify, and Pvp causes qualify only with
        /// AllowPvPRevival.
        /// </summary>
        public static bool Allows(Rules r, Eligibility e) => r.EnableRevival && e.Connected && !e.Dead && !e.Downed && !e.DeepWater && e.Cause != Cause.Drowning && e.Cause != Cause.Scripted && (e.Cause != Cause.Pvp || r.AllowPvPRevival);
    }
    public sealed class PlayerState
    {
        public long Id;
        public Life Life;
        public int Knockdowns;
        /// <summary>
        /// Deadline is the absolute bleedout end while the timer runs; RecoveryUntil bounds the
        /// window in which knockdowns accumulate; ProtectedUntil blocks knockdowns after a revive.
        /// </summary>
        public double Deadline, RecoveryUntil, ProtectedUntil, Health;
        public bool DeathAcknowledged;
        public bool TimerPaused;
        /// <summary>
        /// While TimerPaused, bleedout is PausedRemaining, which drains again only once now passes
        /// PauseUntil.
        /// </summary>
        public double PausedRemaining, PauseUntil;
        public string Event = "";
        /// <summary>
        /// Every accepted knockdown event id; duplicates are rejected, and KnockDown refuses more
        /// once 10000 are stored.
        /// </summary>
        public List<string> SeenEvents = new List<string>();
        /// <summary>
        /// double.MinValue lets the first hit after a knockdown pass the cooldown check.
        /// </summary>
        public double LastPenalty = double.MinValue;
        /// <summary>
        /// Id of the attempt bound to this player as target, or empty.
        /// </summary>
        public string Attempt = "";
    }
    public sealed class Attempt
    {
        public string Id = "", Event = "";
        public long Rescuer, Target;
        public Tier Tier; public TransactionPhase Phase;
        /// <summary>
        /// Started drives channel completion, LastHold the 1.25 s heartbeat, PrepareUntil the 3 s
        /// commit window.
        /// </summary>
        public double Started, LastHold, PrepareUntil;
    }
    public sealed class RevivalEngine
    {
        public readonly Rules Rules;
        /// <summary>
        /// Get adds a record on demand, so looking up any unknown id creates a player.
        /// </summary>
        public readonly Dictionary<long,PlayerState> Players = new Dictionary<long,PlayerState>();
        /// <summary>
        /// Finished attempts stay here as Committed or Aborted, so Begin rejects a reused id.
        /// </summary>
        public readonly Dictionary<string,Attempt> Attempts = new Dictionary<string,Attempt>();
        /// <summary>
        /// Rules are validated once here; later edits to the instance are not rechecked.
        /// </summary>
        public RevivalEngine(Rules rules) { rules.Validate(); Rules = rules; }
        public PlayerState Get(long id) { if (!Players.TryGetValue(id, out var p)) Players.Add(id, p = new PlayerState{Id=id}); return p; }
        public bool KnockDown(long id, string request, Eligibility eligibility, double now)
        {
            // Invalid event ids are rejected before any player record is created.
            if (string.IsNullOrEmpty(request) || request.Length > 64) return false;
            var p = Get(id); if (p.Life != Life.Alive || p.ProtectedUntil > now || p.SeenEvents.Contains(request) || p.SeenEvents.Count >= 10000 || !Eligibility.Allows(Rules, eligibility)) return false;
            // With RecoveryUntil 300, a knockdown at 200 counts as the second, while one at 300 or
            // later restarts at 1.
            if (p.RecoveryUntil <= now) p.Knockdowns = 0; p.Knockdowns++; p.SeenEvents.Add(request);
            // Interrupt aborts attempts where this player is rescuer or target; with no time
            // given, a paused target's deadline is rebuilt from the last hold.
            Interrupt(id); p.Health = 0; p.TimerPaused = false; p.PausedRemaining = p.PauseUntil = 0;
            p.Life = Life.Downed; p.Event = request; p.Attempt = ""; p.DeathAcknowledged = false;
            // Third and later knockdowns all use ThirdKnockdownSeconds.
            p.Deadline = now + (p.Knockdowns == 1 ? Rules.BleedoutSeconds : p.Knockdowns == 2 ? Rules.SecondKnockdownSeconds : Rules.ThirdKnockdownSeconds);
            p.RecoveryUntil = now + Rules.RecoveryWindowSeconds; p.LastPenalty = double.MinValue; return true;
        }
        /// <summary>
        /// Applies at most one penalty per cooldown for the current event: a paused timer loses it
        /// from PausedRemaining, a running one pulls Deadline in but not before now, e.g. 12 s left
        /// becomes 7; reaching zero kills at once.
        /// </summary>
        public bool Hit(long id, string evt, double now, bool qualifying) { var p=Get(id); if (p.Life != Life.Downed || p.Event != evt || !qualifying || now - p.LastPenalty < Rules.EnemyHitPenaltyCooldown) return false; p.LastPenalty=now; if (p.TimerPaused) p.PausedRemaining=Math.Max(0,p.PausedRemaining-Rules.EnemyHitBleedoutPenalty); else p.Deadline=Math.Max(now,p.Deadline-Rules.EnemyHitBleedoutPenalty); if(Remaining(p,now)<=0) Die(p); return true; }
        public bool Begin(long rescuer, long target, string evt, string id, Tier tier, double now, bool inRange, bool inventoryAvailable)
        {
            if (!Enum.IsDefined(typeof(Tier), tier) || string.IsNullOrEmpty(id) || id.Length > 64 || Attempts.ContainsKey(id) || rescuer == target) return false;
            var p = Get(target);
            // The target must be downed for this exact event with time left and no bound attempt;
            // every tier except None needs an item.
            if (p.Life != Life.Downed || p.Event != evt || p.Deadline <= now || p.Attempt != "" || Get(rescuer).Life != Life.Alive || !inRange || (tier != Tier.None && !inventoryAvailable)) return false;
            // A rescuer may run only one active attempt at a time.
            if (Attempts.Values.Any(a => a.Rescuer == rescuer && Active(a))) return false;
            // The running deadline becomes PausedRemaining, frozen for 1.25 s; each Hold extends
            // the freeze, so bleedout resumes only if holds lapse.
            Attempts.Add(id, new Attempt{Id=id, Event=evt, Target=target, Rescuer=rescuer, Tier=tier, Started=now, LastHold=now}); p.Attempt=id; p.PausedRemaining=p.Deadline-now; p.PauseUntil=now+1.25; p.TimerPaused=true; return true;
        }
        /// <summary>
        /// A gap over 1.25 s or a failed validity flag aborts the attempt; otherwise the target's
        /// freeze is pushed 1.25 s past this hold.
        /// </summary>
        public bool Hold(long rescuer, string id, double now, bool valid) { if (!Attempts.TryGetValue(id, out var a) || a.Rescuer != rescuer || !Active(a)) return false; if (!valid || now - a.LastHold > 1.25) { Abort(a,now); return false; } a.LastHold=now; Get(a.Target).PauseUntil=now+1.25; return true; }
        public void Interrupt(long id, double now=double.NaN)
        {
            foreach (var a in Attempts.Values.Where(a => Active(a) && (a.Rescuer == id || a.Target == id)).ToArray()) Abort(a,now);
        }
        public bool Cancel(long rescuer, string id, double now=double.NaN) { if (!Attempts.TryGetValue(id, out var a) || a.Rescuer != rescuer || !Active(a)) return false; Abort(a,now); return true; }
        public void Tick(double now, Func<Attempt,bool> valid)
        {
            foreach (var a in Attempts.Values.Where(Active).ToArray())
            {
                // Drops attempts whose holds stopped, whose caller check fails, or whose target is
                // no longer downed for the same event.
                if (now - a.LastHold > 1.25 || !valid(a) || Get(a.Target).Life != Life.Downed || Get(a.Target).Event != a.Event) Abort(a,now);
                else if (a.Phase == TransactionPhase.Preparing && now >= a.PrepareUntil) Abort(a,now);
                else if (a.Phase == TransactionPhase.Channeling && now - a.Started >= Rules.Seconds(a.Tier))
                { a.Phase = TransactionPhase.Preparing; a.PrepareUntil = now + 3; }
            }
            // Runs after the attempt loop, so a target whose attempt was just aborted is judged on
            // its rebuilt deadline.
            foreach (var p in Players.Values.ToArray()) if (p.Life == Life.Downed && Remaining(p,now) <= 0) Die(p);
        }
        public bool Commit(long rescuer,string id,double now,bool receipt,bool valid)
        {
            if(!Attempts.TryGetValue(id,out var a)||a.Rescuer!=rescuer)return false;
            // Repeating a commit on an already committed attempt returns true.
            if(a.Phase==TransactionPhase.Committed)return true;
            var p=Get(a.Target);
            // Any failed precondition aborts a still-active attempt, so a rejected commit cannot
            // be retried.
            if(a.Phase!=TransactionPhase.Preparing||!receipt||!valid||now>=a.PrepareUntil||now-a.LastHold>1.25||Remaining(p,now)<=0||p.Life!=Life.Downed||p.Event!=a.Event){if(Active(a))Abort(a,now);return false;}
            // Refreshing RecoveryUntil makes a knockdown soon after the revive count toward the
            // later knockdown budgets.
            a.Phase=TransactionPhase.Committed; p.Life=Life.Alive; p.Attempt=""; p.TimerPaused=false; p.Health=Rules.Health(a.Tier); p.ProtectedUntil=now+Rules.PostReviveProtectionSeconds; p.RecoveryUntil=now+Rules.RecoveryWindowSeconds; return true;
        }
        /// <summary>
        /// Only aborts attempts; a downed player keeps bleeding out through Tick.
        /// </summary>
        public void Disconnect(long id, double now = double.NaN) => Interrupt(id, now);
        public void ForceDeath(long id) { var p=Get(id); if(p.Life==Life.Downed) Die(p); }
        public bool GiveUp(long id,string evt){ var p=Get(id); if(p.Life!=Life.Downed||p.Event!=evt||string.IsNullOrEmpty(evt))return false; Die(p); return true; }
        /// <summary>
        /// Accepts Dying or still-Downed players on the current event and returns the record to
        /// Alive with counters, timers and health zeroed.
        /// </summary>
        public void AcknowledgeDeath(long id,string evt){ var p=Get(id); if((p.Life!=Life.Dying&&p.Life!=Life.Downed)||p.Event!=evt||string.IsNullOrEmpty(evt))return; Interrupt(id); p.DeathAcknowledged=true; p.Life=Life.Alive; p.Knockdowns=0; p.RecoveryUntil=0; p.ProtectedUntil=0; p.Health=0; p.Deadline=0; p.TimerPaused=false; p.PausedRemaining=p.PauseUntil=0;}
        /// <summary>
        /// Clamps to 1..max with max floored at 1, e.g. requested 150, max 100 gives 100; requested
        /// 0 gives 1.
        /// </summary>
        public static double RestoredHealth(double requested,double max)=>Math.Min(Math.Max(1,max),Math.Max(1,requested));
        public static bool Active(Attempt a) => a.Phase == TransactionPhase.Channeling || a.Phase == TransactionPhase.Preparing;
        /// <summary>
        /// E.g. paused with PausedRemaining 30, PauseUntil 10, now 12 leaves 28; the result is
        /// never below zero.
        /// </summary>
        public static double Remaining(PlayerState p, double now) => Math.Max(0, p.TimerPaused ? p.PausedRemaining - Math.Max(0, now - p.PauseUntil) : p.Deadline - now);
        void Abort(Attempt a,double now=double.NaN)
        {
            a.Phase = TransactionPhase.Aborted; var p=Get(a.Target);
            // An attempt no longer bound to the target leaves its timer untouched.
            if(p.Attempt!=a.Id)return;
            // Counts from the earlier of now and PauseUntil, since time before PauseUntil did not
            // drain, e.g. PauseUntil 11.25, now 13, PausedRemaining 20 gives 31.25; a NaN now uses
            // LastHold.
            if(p.TimerPaused)p.Deadline=(double.IsNaN(now)?a.LastHold:Math.Min(now,p.PauseUntil))+p.PausedRemaining;
            p.TimerPaused=false;
            p.Attempt="";
        }
        /// <summary>
        /// Aborts the player's attempts and clears any pause; Dying persists until
        /// AcknowledgeDeath.
        /// </summary>
        void Die(PlayerState p) { Interrupt(p.Id); p.Life = Life.Dying; p.Attempt = ""; p.TimerPaused=false; }
    }
}
