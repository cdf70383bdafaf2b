/*
 * Checks the ring's byte format, the encounter policy's state machine and the wear drain's damage
 * timing by calling them directly with hand-built inputs. Packets go through a write-then-read
 * round trip. Each policy test starts a wear, feeds timed frames through Tick and checks the
 * commands and state returned. The drain test sends a sequence of calls with rising times to one
 * instance, so each call's expected result depends on the calls before it.
 */
using System;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Kind = CursedRingPrototype.RingEncounterCommandKind;
using State = CursedRingPrototype.RingEncounterState;

namespace CursedRingPrototype.Tests
{
    /// <summary>The wire format, the encounter's rules and the drain's timing, without a round.</summary>
    public sealed class RuleTests
    {
        private static byte[] Bytes(RingPacket packet)
        {
            // ToArray copies the bytes out before the using block disposes the writer.
            using (FastBufferWriter writer = packet.Write()) return writer.ToArray();
        }

        /// <summary>
        /// The reader wraps the given array, so truncated or altered copies can be fed in without
        /// going through a writer.
        /// </summary>
        private static RingPacket Read(byte[] data) { return RingPacket.Read(new FastBufferReader(data, Allocator.Temp)); }

        [Fact]
        public void Packet_RoundTripsEveryFieldInSixtySevenBytes()
        {
            // Each field is set to a boundary case: the top ulong ring, a negative generation,
            // slot 255, state 6 and a coordinate of 999999. The test at 45 shows these are the
            // highest values a read still accepts.
            var packet = new RingPacket { Kind = RingMessage.Drain, Ring = ulong.MaxValue, Creature = 7, Generation = -3, Slot = 255, State = 6,
                Amount = 9, Sequence = int.MaxValue, Wearing = true, Position = new Vector3(1f, -2f, 999999f), Rotation = new Quaternion(0f, 0.6f, 0f, 0.8f) };
            byte[] data = Bytes(packet);
            // Sixty-seven is the fixed encoded size, and the truncation check at 49 relies on it.
            Assert.Equal(67, data.Length);
            RingPacket back = Read(data);
            Assert.Equal((packet.Kind, packet.Ring, packet.Creature, packet.Generation, packet.Slot, packet.State, packet.Amount, packet.Sequence, packet.Wearing),
                (back.Kind, back.Ring, back.Creature, back.Generation, back.Slot, back.State, back.Amount, back.Sequence, back.Wearing));
            // Only Rotation's y and w are compared because x and z are zero in the packet built
            // above.
            Assert.Equal((1f, -2f, 999999f, 0.6f, 0.8f), (back.Position.x, back.Position.y, back.Position.z, back.Rotation.y, back.Rotation.w));
        }

        [Fact]
        public void Packet_RejectsWrongVersionKindStateSlotAndValues()
        {
            byte[] good = Bytes(new RingPacket { Kind = RingMessage.Toggle, Rotation = Quaternion.identity });
            // Byte 0 holds the version. Any other value is rejected with the same message as a bad
            // kind.
            byte[] version = (byte[])good.Clone(); version[0] = 1;
            byte[] kind = (byte[])good.Clone(); kind[1] = 11;
            // Kind 0 is refused just like the out-of-range 11, so a zeroed header never reads as a
            // valid message.
            byte[] none = (byte[])good.Clone(); none[1] = 0;
            foreach (byte[] bad in new[] { version, kind, none })
                Assert.Equal("Unbekanntes Ringprotokoll", Assert.Throws<ArgumentException>(() => Read(bad)).Message);
            // Writing does no checks, so these invalid packets still serialize and the read is
            // what throws. The accepted limits sit right next to the rejected values: state 6
            // versus 7, slots 0 to 255, and 999999 versus 1000000.
            foreach (RingPacket bad in new[] { new RingPacket { Kind = RingMessage.Cue, State = 7 }, new RingPacket { Kind = RingMessage.Cue, Slot = -2 },
                new RingPacket { Kind = RingMessage.Cue, Slot = 256 }, new RingPacket { Kind = RingMessage.Cue, Position = new Vector3(float.NaN, 0f, 0f) },
                new RingPacket { Kind = RingMessage.Cue, Position = new Vector3(0f, 1000000f, 0f) }, new RingPacket { Kind = RingMessage.Cue, Rotation = new Quaternion(0f, 0f, 0f, float.PositiveInfinity) } })
                Assert.Equal("Ungueltiger Ringzustand", Assert.Throws<ArgumentException>(() => Read(Bytes(bad))).Message);
            // Dropping the last byte leaves the reader short, and it throws OverflowException
            // rather than the ArgumentException seen above.
            Assert.Throws<OverflowException>(() => Read(good.Take(66).ToArray()));
        }

        private static RingEncounterFrame Frame(float now, float distance = 10f, bool touching = false, bool shake = false, int health = 100)
        {
            // By default a frame passes every guard: it is authoritative, for round 1 and wearer
            // 0, the wearer is alive and grounded with line of sight, and the distance of 10 is
            // too far to pounce.
            return new RingEncounterFrame { Authoritative = true, RoundId = 1, WearerId = 0, Now = now, Wearing = true, Alive = true, Health = health,
                Distance = distance, Grounded = true, LineOfSight = true, TouchingWearer = touching, Shake = shake };
        }

        private static Kind[] Kinds(RingEncounterCommand[] commands) { return commands.Select(c => c.Kind).ToArray(); }

        /// <summary>A policy that has just begun to cling at time 10.</summary>
        private static RingEncounterPolicy Clinging(int damage = 3)
        {
            var policy = new RingEncounterPolicy(new RingEncounterSettings { DamagePerTick = damage });
            policy.BeginWear(0, 1, 0f, true);
            policy.Tick(Frame(3f));
            // Pouncing at 9 s and touching a full second later produces a cling. A touch only 0.5
            // s after a pounce (see 92) does not.
            policy.Tick(Frame(9f, distance: 2f));
            Assert.Equal(new[] { Kind.Cling }, Kinds(policy.Tick(Frame(10f, touching: true))));
            return policy;
        }

        [Fact]
        public void Policy_WarnsSpawnsAfterThreeSecondsAndPouncesOnlyWhenCloseSeenAndGrounded()
        {
            var policy = new RingEncounterPolicy(new RingEncounterSettings());
            Assert.Equal(new[] { Kind.Warning }, Kinds(policy.BeginWear(0, 1, 0f, true)));
            Assert.Empty(policy.Tick(Frame(2.9f)));
            Assert.Equal(new[] { Kind.Spawn }, Kinds(policy.Tick(Frame(3f))));
            RingEncounterFrame far = Frame(4f, distance: 2.6f), hidden = Frame(4f, distance: 1f), airborne = Frame(4f, distance: 1f);
            hidden.LineOfSight = false; airborne.Grounded = false;
            foreach (RingEncounterFrame frame in new[] { far, hidden, airborne }) Assert.Empty(policy.Tick(frame));
            // The frame at 2.5 is the first that pounces, so 2.5 is an inclusive limit, while 2.6
            // is too far.
            Assert.Equal(new[] { Kind.Pounce }, Kinds(policy.Tick(Frame(4f, distance: 2.5f))));
            Assert.Equal(State.Leaping, policy.State);
        }

        [Fact]
        public void Policy_AShortLeapRecoversForTwoSecondsThenStalksAgain()
        {
            var policy = new RingEncounterPolicy(new RingEncounterSettings());
            policy.BeginWear(0, 1, 0f, true);
            policy.Tick(Frame(3f));
            policy.Tick(Frame(4f, distance: 1f));
            // A touch 0.5 s after the pounce produces no cling.
            Assert.Empty(policy.Tick(Frame(4.5f, touching: true)));
            Assert.Empty(policy.Tick(Frame(5f)));
            Assert.Equal(State.Recovering, policy.State);
            // The state is still Recovering at 6.9 and is Stalking at 7, which fits two seconds
            // counted from the 5 s tick rather than from the 4.5 s touch.
            policy.Tick(Frame(6.9f));
            Assert.Equal(State.Recovering, policy.State);
            policy.Tick(Frame(7f));
            Assert.Equal(State.Stalking, policy.State);
        }

        [Fact]
        public void Policy_ClingDamagesEachFullSecondAndTakesTheRingAfterFiveSeconds()
        {
            RingEncounterPolicy policy = Clinging();
            // Damage only lands once a whole second has passed since the cling began at 10.
            Assert.Empty(policy.Tick(Frame(10.9f, touching: true)));
            RingEncounterCommand pulse = Assert.Single(policy.Tick(Frame(11f, touching: true)));
            Assert.Equal((Kind.Damage, 3), (pulse.Kind, pulse.Amount));
            // Jumping from 11 to 14 returns three commands, so pulses missed between ticks are
            // caught up in one call. The drain at 172 does not do this.
            Assert.Equal(3, policy.Tick(Frame(14f, touching: true)).Length);
            // At 15 s, five seconds after the cling, the ring is taken, the creature despawns and
            // the wearer is cleared.
            Assert.Equal(new[] { Kind.TakeRing, Kind.Despawn }, Kinds(policy.Tick(Frame(15f, touching: true))));
            Assert.Equal(State.Departed, policy.State);
            Assert.False(policy.HasWearer);
            // With a damage of zero, a due pulse produces no command at all.
            Assert.Empty(Clinging(0).Tick(Frame(12f, touching: true)));
        }

        [Fact]
        public void Policy_ClingEndsOnTheThirdShakeOnLostTouchOrAtOneHealth()
        {
            RingEncounterPolicy shaken = Clinging();
            // The first two shakes only count toward release, and the third releases.
            Assert.Empty(shaken.Tick(Frame(10.1f, touching: true, shake: true)));
            shaken.Tick(Frame(10.2f, touching: true, shake: true));
            RingEncounterCommand release = Assert.Single(shaken.Tick(Frame(10.3f, touching: true, shake: true)));
            Assert.Equal((Kind.Release, RingEncounterReason.ShakenOff, State.Recovering), (release.Kind, release.Reason, shaken.State));
            RingEncounterPolicy lost = Clinging();
            // A frame without contact releases with reason None and goes to Recovering, the same
            // state a shake-off leads to.
            release = Assert.Single(lost.Tick(Frame(10.1f)));
            Assert.Equal((Kind.Release, RingEncounterReason.None, State.Recovering), (release.Kind, release.Reason, lost.State));
            // A health of 1 ends the cling at once with the ring taken, even though no damage time
            // has passed.
            Assert.Equal(new[] { Kind.TakeRing, Kind.Despawn }, Kinds(Clinging().Tick(Frame(10.1f, touching: true, health: 1))));
        }

        [Fact]
        public void Policy_RelinquishEndsEachPhaseAsItShould()
        {
            var warning = new RingEncounterPolicy(new RingEncounterSettings());
            warning.BeginWear(0, 1, 0f, true);
            // Relinquishing before the creature spawns returns no commands and resets to Idle
            // instead of Departed.
            Assert.Empty(warning.Relinquish(0, 1, 1f, true, true));
            Assert.Equal(State.Idle, warning.State);
            // While clinging, a relinquish releases first and only then takes the ring and
            // despawns, in that order.
            Assert.Equal(new[] { Kind.Release, Kind.TakeRing, Kind.Despawn }, Kinds(Clinging().Relinquish(0, 1, 11f, true, true)));
            RingEncounterPolicy stalking = new RingEncounterPolicy(new RingEncounterSettings());
            stalking.BeginWear(0, 1, 0f, true);
            stalking.Tick(Frame(3f));
            RingEncounterFrame off = Frame(4f);
            // A frame saying the ring is off acts like a relinquish while stalking: it despawns
            // and clears the wearer.
            off.Wearing = false;
            Assert.Equal(new[] { Kind.Despawn }, Kinds(stalking.Tick(off)));
            Assert.Equal((State.Departed, false), (stalking.State, stalking.HasWearer));
        }

        [Fact]
        public void Policy_IgnoresOtherWearersRoundsAndNonAuthoritativeCalls()
        {
            RingEncounterPolicy policy = Clinging();
            RingEncounterFrame otherWearer = Frame(20f, touching: true), otherRound = Frame(20f, touching: true), remote = Frame(20f, touching: true);
            // Each frame breaks exactly one guard, so every rejection is checked on its own.
            otherWearer.WearerId = 1; otherRound.RoundId = 2; remote.Authoritative = false;
            foreach (RingEncounterFrame frame in new[] { otherWearer, otherRound, remote }) Assert.Empty(policy.Tick(frame));
            Assert.Empty(policy.Relinquish(1, 1, 20f, true, true));
            Assert.Empty(policy.Relinquish(0, 2, 20f, true, true));
            Assert.Empty(policy.Relinquish(0, 1, 20f, false, true));
            Assert.Empty(new RingEncounterPolicy(new RingEncounterSettings()).BeginWear(0, 1, 0f, false));
            // The mismatched calls above did not disturb the clinging encounter, and the wearer is
            // still held.
            Assert.Equal((State.Clinging, true), (policy.State, policy.HasWearer));
        }

        [Fact]
        public void Drain_PulsesOnceEachIntervalAfterAFullOneWithClampedValues()
        {
            var drain = new RingWearDrain();
            // Only the second and third-to-last drain arguments have parameter names here; the
            // first and third flags are fixed to true and are varied only at 182 and 183.
            int Tick(float now, int damage = 2, float interval = 1f, int slot = 0, int generation = 1, bool canKill = true, int health = 50, bool wearing = true)
            {
                return drain.Tick(true, wearing, true, slot, generation, now, health, damage, interval, canKill);
            }
            // The first call only starts timing, and a pulse needs a full interval after it.
            Assert.Equal(0, Tick(0f));
            Assert.Equal(0, Tick(0.9f));
            Assert.Equal(2, Tick(1f));
            Assert.Equal(0, Tick(1.5f));
            // Although four intervals passed since 1 s, only one pulse comes, and a damage of 50
            // against 50 health is cut to 10.
            Assert.Equal(10, Tick(5f, damage: 50));
            Assert.Equal(0, Tick(5.9f));
            // Changing the generation, then the slot, gives no pulse, even at 6.25 and 6.5, more
            // than a full interval after the 5 s pulse.
            Assert.Equal(0, Tick(6.25f, generation: 2));
            Assert.Equal(0, Tick(6.5f, slot: 1, generation: 2));
            Assert.Equal(0, Tick(7f, wearing: false));
            Assert.Equal(0, Tick(7.25f, interval: 0.1f));
            // A 0.1 s interval is not used as given: 0.25 s after the previous call there is still
            // no pulse.
            Assert.Equal(0, Tick(7.5f, interval: 0.1f));
            // When canKill is false, health 1 receives nothing.
            Assert.Equal(0, Tick(7.75f, interval: 0.1f, canKill: false, health: 1));
            Assert.Equal(0, Tick(8.25f, damage: -4, interval: 0.1f));
            // Here health 2 with canKill false gets 1 of the requested 2, leaving the wearer at 1.
            Assert.Equal(1, Tick(8.75f, interval: 0.1f, canKill: false, health: 2));
            // When either fixed flag is false, the call returns zero.
            Assert.Equal(0, drain.Tick(true, true, false, 1, 2, 10f, 50, 2, 0.5f, true));
            Assert.Equal(0, drain.Tick(false, true, true, 1, 2, 10f, 50, 2, 0.5f, true));
        }
    }
}
