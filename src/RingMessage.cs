namespace CursedRingPrototype
{
    /// <summary>
    /// Message kinds on the wire. RingPacket.Read accepts 1 to 10 only, so 0 stays unused.
    /// </summary>
    public enum RingMessage : byte
    {
        Toggle = 1, Shake, Surrender, Defeat, Sync, Snapshot, Damage, Drop, Cue, Drain
    }
}
