/*
 * Checks the host-side rules behind the ring features by delivering crafted packets as if they
 * came from chosen client ids, then letting simulated time pass. Each test starts a fresh round
 * through HostTest.Start, creates remote holders with Remote, sends requests or host commands with
 * FromClient, and reads the result from ring, player and creature state. Packets from the wrong
 * client, for the wrong slot, out of order or repeated are expected to change nothing. The short
 * Host.Wait calls after each request give the host a frame to act on it.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace CursedRingPrototype.Tests
{
    /// <summary>The host's rules that the jobs rest on: requests, packets, cleanup, theft and the creature.</summary>
    public sealed class HostRuleTests : HostTest
    {
        /// <summary>
        /// Builds a put-on/take-off request that names the ring by its network id and the
        /// requesting player's slot; generation and sequence stay at their defaults.
        /// </summary>
        private static RingPacket Toggle(CursedRingItem ring, int slot) { return new RingPacket { Kind = RingMessage.Toggle, Ring = ring.NetworkObjectId, Slot = slot }; }

        [Fact]
        public void Requests_CountOnlyFromTheRingsOwnerForTheHoldersSlot()
        {
            Start();
            Remote(1, out CursedRingItem ring);
            // Client 2 does not own the ring, and slot 0 is not the holder's slot (Remote put the
            // ring in slot 1's hands), so neither request may put it on.
            FromClient(2, Toggle(ring, 1));
            FromClient(1, Toggle(ring, 0));
            Host.Wait(0.1f);
            Assert.False(ring.Wearing);
            // Only the owner asking for its own slot counts.
            FromClient(1, Toggle(ring, 1));
            Host.Wait(0.1f);
            Assert.True(ring.Wearing);
        }

        [Fact]
        public void PuttingOn_IsRefusedForAFourthWearerAndForASecondRingOnOneSlot()
        {
            Start();
            // Index 0 stays unused, so rings[slot] lines up with slots and client ids 1 to 3.
            var rings = new CursedRingItem[4];
            for (int slot = 1; slot <= 3; slot++)
            {
                Remote(slot, out rings[slot]);
                FromClient((ulong)slot, Toggle(rings[slot], slot));
            }
            // Three remote players already wear rings, so the host's attempt as a fourth wearer is
            // expected to be refused.
            CursedRingItem mine = Wear();
            Assert.False(mine.Wearing);
            // This 0.4 s plus Wear's 0.1 s lets half a second pass since client 3 put its ring on;
            // a second toggle sooner than that is ignored, as the take-off test in JobTests shows.
            Host.Wait(0.4f);
            // Client 3 takes its ring off, which leaves two wearers, so the host's next use
            // succeeds.
            FromClient(3, Toggle(rings[3], 3));
            Host.Use();
            Host.Wait(0.1f);
            Assert.True(mine.Wearing);
            // The host now holds a second ring while already wearing one; wearing both would put
            // two rings on slot 0, so this is refused.
            Host.Buy();
            Host.Grab();
            Host.Use();
            Host.Wait(0.1f);
            Assert.False(((CursedRingItem)Host.Player.currentlyHeldObjectServer).Wearing);
        }

        [Fact]
        public void Packets_MalformedForeignStaleOrRepeatedAreDropped()
        {
            Start();
            CursedRingItem ring = Wear();
            // Generation 1 is the one the host's freshly worn ring accepts; Amount 30 turns 100
            // health into 70.
            var damage = new RingPacket { Kind = RingMessage.Damage, Ring = ring.NetworkObjectId, Slot = 0, Generation = 1, Sequence = 1000, Amount = 30 };
            // A single byte cannot be read as a packet and is expected to be logged as dropped.
            Assert.Contains("Ring-Nachricht verworfen", Logged(() => FromClient(1, new byte[] { 2 })));
            // Damage is a host command, so only client 0, the server's own id, may send it; from
            // client 1 it changes nothing.
            FromClient(1, damage);
            Assert.Equal(100, Host.Player.health);
            FromClient(0, damage);
            Assert.Equal(70, Host.Player.health);
            // The identical packet again is a repeat and must not take another 30.
            FromClient(0, damage);
            // Generation 2 differs from the generation 1 the host accepted, so even a higher
            // sequence is dropped and health stays at 70.
            damage.Generation = 2; damage.Sequence = 1001;
            FromClient(0, damage);
            Assert.Equal(70, Host.Player.health);
        }

        [Fact]
        public void Snapshots_ThatAreOlderDoNotRollTheRingBack()
        {
            Start();
            CursedRingItem ring = Host.Rings[0];
            // Worked order: (generation 2, sequence 5) is applied; the same pair again is a
            // repeat; (1, 9) is older because generation is compared before sequence; only (3, 1)
            // is newer and applies.
            var snapshot = new RingPacket { Kind = RingMessage.Snapshot, Ring = ring.NetworkObjectId, Generation = 2, Sequence = 5, Wearing = true };
            FromClient(0, snapshot);
            Assert.True(ring.Wearing);
            snapshot.Wearing = false;
            FromClient(0, snapshot);
            snapshot.Generation = 1; snapshot.Sequence = 9;
            FromClient(0, snapshot);
            Host.Wait(0.1f);
            Assert.True(ring.Wearing);
            snapshot.Generation = 3; snapshot.Sequence = 1;
            FromClient(0, snapshot);
            Assert.False(ring.Wearing);
        }

        [Fact]
        public void DefeatRequest_CountsOnlyFromTheAttackersClientForTheCurrentCreature()
        {
            Start();
            CursedRingItem ring = Wear();
            // 3.1 s of wearing is enough for the creature to arrive; the encounter test has it
            // appear between 2.8 and 2.95 s.
            Host.Wait(3.1f);
            Remote(1, out _);
            GollumActor creature = Host.Creature;
            // Slot 1 names the attacker, controlled by client 1, but this first send names the
            // next generation rather than the current creature's, so it must be ignored.
            var defeat = new RingPacket { Kind = RingMessage.Defeat, Ring = ring.NetworkObjectId, Creature = creature.NetworkObjectId, Generation = creature.Generation + 1, Slot = 1 };
            FromClient(1, defeat);
            defeat.Generation--;
            // Right generation this time, but sent by client 2, which does not control slot 1.
            FromClient(2, defeat);
            Host.Wait(0.1f);
            Assert.NotEqual(RingEncounterState.Departed, creature.Phase);
            FromClient(1, defeat);
            Host.Wait(0.1f);
            Assert.Equal(RingEncounterState.Departed, creature.Phase);
        }

        [Fact]
        public void Unloading_ShowsHiddenPlayersAgainAndRemovesThePatches()
        {
            Start();
            PlayerControllerB remote = Remote(1, out CursedRingItem theirs);
            FromClient(1, Toggle(theirs, 1));
            Host.Wait(0.1f);
            Renderer body = remote.GetComponentInChildren<MeshRenderer>();
            Assert.False(body.enabled);
            // Destroying the manager object that carries the plug-in's components counts as
            // unloading: the hidden body must be shown again at once, without a frame passing, and
            // no Harmony owner may remain on the patched sight method.
            UnityEngine.Object.Destroy(Chainloader.ManagerObject);
            Assert.True(body.enabled);
            Assert.Null(Harmony.GetPatchInfo(typeof(EnemyAI).GetMethod(nameof(EnemyAI.CheckLineOfSightForPlayer)))?.Owners.FirstOrDefault());
        }

        [Fact]
        public void NewRound_EndsTheEncounterAndBringsAnotherFreeRing()
        {
            Start();
            CursedRingItem ring = Wear();
            Host.Wait(3.1f);
            GollumActor creature = Host.Creature;
            // A second StartOfRound component stands for the next round; it gets the same players,
            // local player and ship node that the first round had.
            var next = new GameObject("Runde2").AddComponent<StartOfRound>();
            next.allPlayerScripts = Host.Round.allPlayerScripts;
            next.localPlayerController = Host.Player;
            next.middleOfShipNode = Host.Round.middleOfShipNode;
            Host.Wait(0.1f);
            // == null uses Unity's check, so a destroyed creature compares equal to null.
            Assert.True(creature == null);
            Assert.False(ring.Wearing);
            // The first round's free ring plus the new round's free ring.
            Assert.Equal(2, Host.Rings.Length);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Theft_SwitchesToAPocketedRingToDropItUnlessBothHandsAreFull(bool twoHanded)
        {
            Start();
            CursedRingItem worn = Wear();
            Host.Buy();
            // After this grab the current slot is 1, so the worn ring in slot 0 is only pocketed.
            Host.Grab();
            Host.Player.twoHanded = twoHanded;
            // 11 s covers warning, spawn, pounce, cling and theft, which end near 9.2 s in the
            // encounter test.
            string log = Logged(() => Host.Wait(11f));
            Assert.True(Heard("stolen"));
            Assert.NotNull(Host.Player.ItemSlots[1]);
            // With a free hand the host switches to slot 0 and drops the ring, which is then
            // destroyed, so worn compares to null; with both hands full it cannot switch, logs
            // that the theft was cut off, and the ring stays.
            Assert.Equal(twoHanded, worn != null);
            Assert.Equal(twoHanded ? 1 : 0, Host.Player.currentItemSlot);
            Assert.Equal(twoHanded, log.Contains("Ringdiebstahl ohne bestaetigtes Ablegen abgebrochen"));
        }

        [Fact]
        public void ClingDamage_LeavesOneHealthAndThenTheRingIsTaken()
        {
            // Wear drain is off, so only the cling hurts: from 30 health one 25-point hit leaves
            // 5, and the next would go below zero, so health stops at 1 instead of the player
            // dying; the theft still follows within 6 s.
            Start("[Comedy]\nClingDamage = 25\n[Ring]\nWearDamage = 0\n");
            Host.Player.health = 30;
            Wear();
            Host.Wait(6f);
            Assert.Equal(1, Host.Player.health);
            Assert.False(Host.Player.isPlayerDead);
            Assert.True(Heard("stolen"));
        }

        [Fact]
        public void CreatureHits_WithOneIdCountOnceInAMomentAndNoForceDoesNothing()
        {
            Start();
            Wear();
            Host.Wait(3.1f);
            GollumActor creature = Host.Creature;
            // The creature starts with 3 HP: the two hits with id 7 count once (3 to 2), and the
            // force-0 hit with id 8 changes nothing.
            creature.HitEnemy(1, Host.Player, false, 7);
            creature.HitEnemy(1, Host.Player, false, 7);
            creature.HitEnemy(0, Host.Player, false, 8);
            Assert.Equal(2, creature.enemyHP);
            Host.Wait(0.2f);
            // After 0.2 s the same id 7 counts again, taking HP from 2 to 1.
            creature.HitEnemy(1, Host.Player, false, 7);
            Assert.Equal(1, creature.enemyHP);
        }

        [Fact]
        public void Creature_IsStoppedByAWallAndCannotPounceThroughIt()
        {
            Start();
            Host.Move(30f, 30f);
            Wear();
            Host.Wait(3f);
            GollumActor creature = Host.Creature;
            Vector3 toPlayer = Host.Player.transform.position - creature.transform.position;
            var wall = new GameObject("Wand");
            // The wall stands halfway along the creature-to-player line and faces the player; the
            // 8 by 4 by 0.4 box is lifted by 2, so it reaches from the wall's origin up to 4 m.
            wall.transform.SetPositionAndRotation(creature.transform.position + toPlayer * 0.5f, Quaternion.LookRotation(toPlayer));
            var box = wall.AddComponent<BoxCollider>();
            box.size = new Vector3(8f, 4f, 0.4f); box.center = new Vector3(0f, 2f, 0f);
            Host.Wait(3f);
            // Blocked by the wall, the creature is expected neither to pounce nor to cling but to
            // stay Stalking, on its own side of the wall (a negative dot product along toPlayer)
            // and within 0.6 m of the wall's centre.
            Assert.Equal(RingEncounterState.Stalking, creature.Phase);
            Assert.True(Vector3.Dot(creature.transform.position - wall.transform.position, toPlayer) < 0f);
            Assert.True(Vector3.Distance(creature.transform.position, wall.transform.position) < 0.6f);
        }

        [Fact]
        public void Sight_HidesOnlyTheWearerSoAnotherPlayerIsStillSeen()
        {
            Start();
            PlayerControllerB remote = Remote(1, out _);
            Wear();
            // The host wears the ring and the remote player does not, so all three sight queries
            // are expected to return the remote player rather than nothing.
            Assert.Same(remote, Host.Enemy.CheckLineOfSightForPlayer(45f, 60, -1));
            Assert.Same(remote, Host.Enemy.CheckLineOfSightForClosestPlayer(45f, 60, -1, 0f));
            Assert.Equal(new[] { remote }, Host.Enemy.GetAllPlayersInLineOfSight(45f, 60, null, -1f));
        }
    }
}
