using System;

namespace CursedRingPrototype
{
    /// <summary>
    /// Times the slow health drain of wearing the ring. It only says how much a pulse deals; the
    /// caller deals it. A pulse needs one full interval of unbroken wear, on the host, by a live
    /// wearer.
    /// </summary>
    public sealed class RingWearDrain
    {
        private const int MaximumDamage = 10;
        private const float MinimumInterval = 0.5f, MaximumInterval = 30f;
        private bool counting;
        private int wearSlot, wearGeneration;
        private float nextPulse;

        public int Tick(bool server, bool wearing, bool alive, int slot, int generation, float now,
            int health, int damage, float interval, bool canKill)
        {
            // Any break, not only taking the ring off, starts the count again. Off the host it
            // never runs, and a dead wearer has stopped wearing in all but name, so neither is
            // worth resuming mid-interval.
            if (!server || !wearing || !alive) { counting = false; return 0; }
            interval = Math.Min(Math.Max(interval, MinimumInterval), MaximumInterval);
            // A new slot or generation is a new wear, even without a frame off in between.
            if (!counting || slot != wearSlot || generation != wearGeneration)
            {
                counting = true; wearSlot = slot; wearGeneration = generation;
                nextPulse = now + interval;
                return 0;
            }
            if (now < nextPulse) return 0;
            // Scheduled from this frame, not from the missed time, so a long frame gives one pulse
            // rather than a burst.
            nextPulse = now + interval;
            damage = Math.Min(Math.Max(damage, 0), MaximumDamage);
            // Health 1 without canKill gives 0, but the pulse is still spent.
            return canKill ? damage : Math.Min(damage, Math.Max(0, health - 1));
        }
    }
}
