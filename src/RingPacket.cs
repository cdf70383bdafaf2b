/*
 * Serializes one ring-network message as a version byte and a kind byte followed by a fixed field
 * sequence, and parses it back. Read checks ranges, so malformed input throws ArgumentException
 * instead of yielding a packet. Write and Read must keep the same field order and types, because
 * the reader consumes bytes by position with no field tags.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CursedRingPrototype
{
    internal struct RingPacket
    {
        internal RingMessage Kind;
        internal ulong Ring;
        internal ulong Creature;
        internal int Generation;
        internal int Slot;
        internal int State;
        internal int Amount;
        internal int Sequence;
        internal bool Wearing;
        internal Vector3 Position;
        internal Quaternion Rotation;

        /// <summary>
        /// Ownership of the returned writer passes to the caller. The payload is 2 header bytes, 16
        /// for the two ulongs, 20 for the five ints, 1 for the bool, 12 for the Vector3 and 16 for
        /// the Quaternion: 67 bytes, inside the 128-byte size.
        /// </summary>
        internal FastBufferWriter Write()
        {
            FastBufferWriter writer = new FastBufferWriter(128, Allocator.Temp);
            // Read rejects any version other than 2, so changing this byte means changing that
            // check too.
            byte version = 2;
            byte kind = (byte)Kind;
            writer.WriteValueSafe(ref version);
            writer.WriteValueSafe(ref kind);
            writer.WriteValueSafe(ref Ring);
            writer.WriteValueSafe(ref Creature);
            writer.WriteValueSafe(ref Generation);
            writer.WriteValueSafe(ref Slot);
            writer.WriteValueSafe(ref State);
            writer.WriteValueSafe(ref Amount);
            writer.WriteValueSafe(ref Sequence);
            writer.WriteValueSafe(ref Wearing);
            writer.WriteValueSafe(ref Position);
            writer.WriteValueSafe(ref Rotation);
            return writer;
        }

        internal static RingPacket Read(FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte version);
            reader.ReadValueSafe(out byte kind);
            // Both bytes are checked before any field is read, and only kinds 1 to 10 are
            // accepted.
            if (version != 2 || kind < 1 || kind > 10)
            {
                throw new ArgumentException("Unbekanntes Ringprotokoll");
            }
            RingPacket packet = new RingPacket { Kind = (RingMessage)kind };
            reader.ReadValueSafe(out packet.Ring);
            reader.ReadValueSafe(out packet.Creature);
            reader.ReadValueSafe(out packet.Generation);
            reader.ReadValueSafe(out packet.Slot);
            reader.ReadValueSafe(out packet.State);
            reader.ReadValueSafe(out packet.Amount);
            reader.ReadValueSafe(out packet.Sequence);
            reader.ReadValueSafe(out packet.Wearing);
            reader.ReadValueSafe(out packet.Position);
            reader.ReadValueSafe(out packet.Rotation);
            // Only Slot (-1 to 255), State (0 to 6), Position and Rotation are validated; the ids,
            // Generation, Amount and Sequence pass through unchecked.
            if (packet.Slot < -1 || packet.Slot > byte.MaxValue || packet.State < 0 || packet.State > 6 ||
                !Finite(packet.Position.x) || !Finite(packet.Position.y) || !Finite(packet.Position.z) ||
                !Finite(packet.Rotation.x) || !Finite(packet.Rotation.y) || !Finite(packet.Rotation.z) || !Finite(packet.Rotation.w))
            {
                throw new ArgumentException("Ungueltiger Ringzustand");
            }
            return packet;
        }

        private static bool Finite(float v)
        {
            // A component passes only if it is a real number below one million in magnitude, so
            // 999999 passes and 1e6 fails.
            return !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) < 1000000f;
        }
    }
}
