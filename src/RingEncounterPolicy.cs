using System.Collections.Generic;

namespace CursedRingPrototype
{
    /// <summary>
    /// Phase of one ring's encounter. The numeric values travel in snapshot packets, which accept
    /// 0 to 6 only, so the order must not change.
    /// </summary>
    public enum RingEncounterState
    {
        Idle,
        Warning,
        Stalking,
        Leaping,
        Clinging,
        Recovering,
        Departed
    }

    public enum RingEncounterCommandKind
    {
        Warning,
        Spawn,
        Pounce,
        Cling,
        Release,
        Damage,
        TakeRing,
        Despawn
    }

    public enum RingEncounterReason
    {
        None,
        ShakenOff
    }

    /// <summary>
    /// One step for the caller to carry out. Reason is only set on Release and Amount only on
    /// Damage.
    /// </summary>
    public struct RingEncounterCommand
    {
        public RingEncounterCommandKind Kind;
        public RingEncounterReason Reason;
        public int Amount;
    }

    public sealed class RingEncounterSettings
    {
        /// <summary>
        /// Dealt once per full second of cling. Zero or less deals nothing.
        /// </summary>
        public int DamagePerTick;
    }

    /// <summary>
    /// What the host saw of the wearer and the creature in one frame.
    /// </summary>
    public struct RingEncounterFrame
    {
        public bool Authoritative;
        public int RoundId;
        public ulong WearerId;
        public float Now;
        public bool Wearing, Alive;
        public int Health;
        public float Distance;
        public bool Grounded, LineOfSight, TouchingWearer, Shake;
    }

    /// <summary>
    /// Engine-free state machine for one ring. It only decides; the caller turns the returned
    /// commands into cues, spawns and damage, in array order. Every call that is not authoritative
    /// or names another wearer or round is ignored, so stale input can't move the encounter.
    /// </summary>
    public sealed class RingEncounterPolicy
    {
        private const float WarningDuration = 3f, PounceRange = 2.5f, LeapDuration = 0.65f;
        private const float ClingLimit = 5f, RecoverDuration = 2f;
        private const int ShakesToFree = 3;
        private static readonly RingEncounterCommand[] Nothing = new RingEncounterCommand[0];
        private readonly int damagePerTick;
        private ulong wearer;
        private int round, shakes, pulses;
        private float entered;

        public RingEncounterPolicy(RingEncounterSettings settings)
        {
            // The value is copied, so a later change to the settings object can't alter a running
            // encounter.
            damagePerTick = settings.DamagePerTick;
        }

        public RingEncounterState State { get; private set; }
        public bool HasWearer { get; private set; }

        /// <summary>
        /// Starts over from any state, so a wear that follows a departed or abandoned one never
        /// inherits its timers or counts.
        /// </summary>
        public RingEncounterCommand[] BeginWear(ulong wearerId, int roundId, float now, bool authoritative)
        {
            if (!authoritative) return Nothing;
            wearer = wearerId; round = roundId; HasWearer = true;
            shakes = 0; pulses = 0;
            Enter(RingEncounterState.Warning, now);
            return Commands(RingEncounterCommandKind.Warning);
        }

        public RingEncounterCommand[] Relinquish(ulong wearerId, int roundId, float now, bool authoritative, bool surrender)
        {
            if (!Accepts(wearerId, roundId, authoritative)) return Nothing;
            HasWearer = false;
            // Before the spawn there is no creature to release, remove or hand the ring to.
            if (State == RingEncounterState.Warning) { Enter(RingEncounterState.Idle, now); return Nothing; }
            // A clinging creature lets go first, so the release is cued before the ring changes
            // hands or the creature leaves.
            var kinds = new List<RingEncounterCommandKind>();
            if (State == RingEncounterState.Clinging) kinds.Add(RingEncounterCommandKind.Release);
            if (surrender) kinds.Add(RingEncounterCommandKind.TakeRing);
            kinds.Add(RingEncounterCommandKind.Despawn);
            Enter(RingEncounterState.Departed, now);
            return Commands(kinds.ToArray());
        }

        /// <summary>
        /// Makes at most one state change per frame; a follow-up condition is checked on the next
        /// frame.
        /// </summary>
        public RingEncounterCommand[] Tick(RingEncounterFrame frame)
        {
            if (!Accepts(frame.WearerId, frame.RoundId, frame.Authoritative)) return Nothing;
            // Taking the ring off or dying ends the encounter before anything else is looked at.
            if (!frame.Wearing || !frame.Alive) return Relinquish(wearer, round, frame.Now, true, false);
            switch (State)
            {
                case RingEncounterState.Warning:
                    if (!Passed(frame.Now, WarningDuration)) return Nothing;
                    Enter(RingEncounterState.Stalking, frame.Now);
                    return Commands(RingEncounterCommandKind.Spawn);
                case RingEncounterState.Stalking:
                    if (frame.Distance > PounceRange || !frame.LineOfSight || !frame.Grounded) return Nothing;
                    Enter(RingEncounterState.Leaping, frame.Now);
                    return Commands(RingEncounterCommandKind.Pounce);
                case RingEncounterState.Leaping:
                    if (!Passed(frame.Now, LeapDuration)) return Nothing;
                    // A leap that lands short just recovers quietly; there is nothing to cue.
                    if (!frame.TouchingWearer) { Enter(RingEncounterState.Recovering, frame.Now); return Nothing; }
                    shakes = 0; pulses = 0;
                    Enter(RingEncounterState.Clinging, frame.Now);
                    return Commands(RingEncounterCommandKind.Cling);
                case RingEncounterState.Clinging:
                    return Cling(frame);
                case RingEncounterState.Recovering:
                    if (!Passed(frame.Now, RecoverDuration)) return Nothing;
                    Enter(RingEncounterState.Stalking, frame.Now);
                    return Nothing;
            }
            return Nothing;
        }

        private RingEncounterCommand[] Cling(RingEncounterFrame frame)
        {
            // Escapes come before the take, so a third shake or a break in contact on the very
            // frame the time runs out still saves the ring.
            if (frame.Shake && ++shakes >= ShakesToFree)
            {
                Enter(RingEncounterState.Recovering, frame.Now);
                return new[] { new RingEncounterCommand { Kind = RingEncounterCommandKind.Release, Reason = RingEncounterReason.ShakenOff } };
            }
            if (!frame.TouchingWearer)
            {
                Enter(RingEncounterState.Recovering, frame.Now);
                return Commands(RingEncounterCommandKind.Release);
            }
            // The take comes before damage, so the pulse that would fall on the same frame is not
            // dealt: the wearer has lost the ring and is no longer mauled for it.
            if (Passed(frame.Now, ClingLimit) || frame.Health <= 1)
            {
                HasWearer = false;
                Enter(RingEncounterState.Departed, frame.Now);
                return Commands(RingEncounterCommandKind.TakeRing, RingEncounterCommandKind.Despawn);
            }
            // Pulses are counted against whole seconds since the cling began, so a long frame
            // catches up on the seconds it skipped instead of losing them. The take above ends
            // the cling at 5 s, so at most four pulses are ever due.
            int due = pulses;
            while (Passed(frame.Now, due + 1)) due++;
            if (damagePerTick <= 0 || due == pulses) return Nothing;
            var damage = new RingEncounterCommand[due - pulses];
            for (int i = 0; i < damage.Length; i++) damage[i] = new RingEncounterCommand { Kind = RingEncounterCommandKind.Damage, Amount = damagePerTick };
            pulses = due;
            return damage;
        }

        private bool Accepts(ulong wearerId, int roundId, bool authoritative)
        {
            return authoritative && HasWearer && wearerId == wearer && roundId == round;
        }

        private void Enter(RingEncounterState state, float now) { State = state; entered = now; }

        /// <summary>
        /// Compares against entered + duration rather than now - entered, so a frame stamped
        /// exactly at the deadline counts as reached despite float rounding.
        /// </summary>
        private bool Passed(float now, float duration) { return now >= entered + duration; }

        private static RingEncounterCommand[] Commands(params RingEncounterCommandKind[] kinds)
        {
            var commands = new RingEncounterCommand[kinds.Length];
            for (int i = 0; i < kinds.Length; i++) commands[i] = new RingEncounterCommand { Kind = kinds[i] };
            return commands;
        }
    }
}
