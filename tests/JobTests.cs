/*
 * Runs each feature of the plug-in end to end on a simulated host or client, driving it only
 * through player actions, config text and packets, while Host.Wait advances simulated time. The
 * timings in the asserts follow the encounter schedule these tests expect: a warning by 2.8 s of
 * wearing, the creature by 2.95 s, pounce and cling within the next second, theft about 4 s later
 * and removal about 2 s after that. The client-side tests check that a client only sends requests
 * and then follows the host's snapshots and commands.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using CursedRingPrototype.Example;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace CursedRingPrototype.Tests
{
    /// <summary>One test for each job the plug-in offers, run the way the host runs it.</summary>
    public sealed class JobTests : HostTest
    {
        [Fact]
        public void Start_ReadsTheConfigFileSellsTheRingAndPatchesEnemySight()
        {
            // Out-of-range values are not taken as given: a price of -5 is expected to end at 0,
            // and a speed of 12 with a trailing # remark is expected to end at 8.
            Start("[Ring]\nShopPrice = -5\n\n[Comedy]\nGollumSpeed = 12 # zu schnell\n");
            Assert.Equal(("Der Eine Ring", 0), (Items.ShopItems.Last().Item.itemName, Items.ShopItems.Last().Price));
            Assert.Equal(8f, Plugin.CreaturePrefab.GetComponent<NavMeshAgent>().speed);
            // The plug-in's components sit on the BepInEx manager object, which HostRuleTests
            // destroys to unload the plug-in.
            Assert.NotNull(Chainloader.ManagerObject.GetComponent<RingNet>());
            Assert.NotNull(Chainloader.ManagerObject.GetComponent<RingWearEffects>());
            Assert.Contains("zenbetia.meinschatz", Harmony.GetPatchInfo(typeof(EnemyAI).GetMethod(nameof(EnemyAI.CheckLineOfSightForPlayer))).Owners);
        }

        [Fact]
        public void Start_CarriesOutCommandsTypedBeforeAnyWait()
        {
            TextReader keyboard = Console.In;
            // The commands are queued as keyboard input before the program starts, so all of them
            // must run even though no wait came first; status then reports the ring as worn.
            Console.SetIn(new StringReader("buy\ngrab\nuse\nwait 0.1\nstatus\n"));
            // The entry point of the test host's assembly is the console program itself, called
            // with no arguments.
            try { Assert.Contains(" getragen", Logged(() => typeof(GameHost).Assembly.EntryPoint.Invoke(null, null))); }
            finally { Console.SetIn(keyboard); }
        }

        [Fact]
        public void FreeRing_LiesInTheShipOncePerRound()
        {
            Start();
            Host.Wait(1f);
            CursedRingItem ring = Assert.Single(Host.Rings);
            Assert.True(Vector3.Distance(ring.transform.position, Host.Round.middleOfShipNode.position) < 0.5f);
        }

        [Fact]
        public void FreeRing_StaysAwayWhenSwitchedOff()
        {
            Start("[Ring]\nFirstRoundRing = false\n");
            Host.Wait(1f);
            Assert.Empty(Host.Rings);
        }

        [Fact]
        public void Buy_DeliversAWearableRingIntoTheShip()
        {
            Start();
            Host.Buy();
            // Two grabs are needed before the bought ring, the last of Host.Rings, is the held
            // item.
            Host.Grab();
            Host.Grab();
            CursedRingItem bought = Host.Rings.Last();
            Assert.Same(bought, Host.Player.currentlyHeldObjectServer);
            Host.Use();
            Host.Wait(0.1f);
            Assert.True(bought.Wearing);
        }

        [Fact]
        public void PrimaryAction_PutsTheRingOnAndTakesItOff()
        {
            Start();
            CursedRingItem ring = Wear();
            Assert.True(ring.Wearing);
            Assert.True(RingNet.IsWearingRing(Host.Player));
            // A second use 0.1 s after putting the ring on is ignored; after another 0.4 s, half a
            // second in all, the next use takes the ring off.
            Host.Use();
            Host.Wait(0.1f);
            Assert.True(ring.Wearing);
            Host.Wait(0.4f);
            Host.Use();
            Host.Wait(0.1f);
            Assert.False(ring.Wearing);
            Assert.False(RingNet.IsWearingRing(Host.Player));
            // On until the creature comes, off, then on and off again inside its last 2 s.
            Host.Wait(0.4f);
            Host.Use();
            Host.Wait(3.1f);
            GollumActor creature = Host.Creature;
            foreach (float wait in new[] { 0.5f, 0.5f, 1.1f }) { Host.Use(); Host.Wait(wait); }
            Assert.True(creature == null);
        }

        [Fact]
        public void WornRing_HidesTheWearerFromOrdinaryEnemiesButNotFromTheCreature()
        {
            Start();
            // Host.Look prints the enemy's plain, closest-player and eye-level checks; in this
            // line all three find player 0.
            const string seen = "Feind sieht: Spieler0; naechster: Spieler0; Augenhoehe: ja";
            Assert.Equal(seen, Host.Look());
            Assert.NotNull(Host.Enemy.GetAllPlayersInLineOfSight(45f, 60, null, -1f));
            Wear();
            // While the ring is worn, all three checks miss the wearer, and
            // GetAllPlayersInLineOfSight gives null rather than an empty array.
            Assert.Equal("Feind sieht: niemand; naechster: niemand; Augenhoehe: nein", Host.Look());
            Assert.Null(Host.Enemy.GetAllPlayersInLineOfSight(45f, 60, null, -1f));
            // The creature still finds the wearer and pounces.
            Host.Wait(3.5f);
            Assert.True(Heard("pounce"));
            Host.Use();
            Host.Wait(0.1f);
            // Taking the ring off, well past the half-second lock, makes the player visible again.
            Assert.Equal(seen, Host.Look());
        }

        [Fact]
        public void RemoteWearer_IsHiddenOnTheHostUntilTheRingComesOff()
        {
            Start();
            var remote = Remote(1, out CursedRingItem ring);
            Renderer body = remote.GetComponentInChildren<MeshRenderer>();
            // The same Toggle packet is sent twice; the 0.4 s wait after the first 0.1 s is what
            // lets the second one take the ring off.
            var toggle = new RingPacket { Kind = RingMessage.Toggle, Ring = ring.NetworkObjectId, Slot = 1 };
            FromClient(1, toggle);
            Host.Wait(0.1f);
            // Only the wearer's body renderer is hidden; the host's own player stays visible.
            Assert.False(body.enabled);
            Assert.True(Host.Player.GetComponentInChildren<MeshRenderer>().enabled);
            Host.Wait(0.4f);
            FromClient(1, toggle);
            Host.Wait(0.1f);
            Assert.True(body.enabled);
        }

        [Fact]
        public void WearDrain_TakesHealthEachIntervalDownToOneAndStopsWhenTakenOff()
        {
            // Cling damage is set to zero so the creature, which arrives near 2.95 s, adds no
            // loss. Worked: from 5 health at 2 per second, 3 after 1.1 s and 1 after 3 s, where
            // the third tick would give -1 but stops at 1.
            Start("[Ring]\nWearDamage = 2\nWearDamageInterval = 1\nWearDrainCanKill = false\n[Comedy]\nClingDamage = 0\n");
            Host.Player.health = 5;
            Wear();
            Host.Wait(1.1f);
            Assert.Equal(3, Host.Player.health);
            Host.Wait(1.9f);
            Assert.Equal(1, Host.Player.health);
            // With the ring off and health reset to 5, two more seconds take nothing.
            Host.Use();
            Host.Player.health = 5;
            Host.Wait(2f);
            Assert.Equal(5, Host.Player.health);
        }

        [Fact]
        public void WearDrain_KillsWhenAllowed()
        {
            // The same ticks, 5 to 3 to 1, but the third tick at 3 s may kill, and the death is
            // reported with cause Unknown.
            Start("[Ring]\nWearDamage = 2\nWearDamageInterval = 1\nWearDrainCanKill = true\n");
            Host.Player.health = 5;
            Wear();
            Host.Wait(3f);
            Assert.True(Host.Player.isPlayerDead);
            Assert.Equal(CauseOfDeath.Unknown, Host.Player.causeOfDeath);
        }

        [Fact]
        public void Encounter_WarnsSpawnsPouncesClingsAndStealsTheRing()
        {
            Start();
            CursedRingItem ring = Wear();
            // At 2.8 s the warning has sounded but the creature has not come; 0.15 s later it is
            // there and stalking.
            Host.Wait(2.8f);
            Assert.True(Heard("warning"));
            Assert.Null(Host.Creature);
            Host.Wait(0.15f);
            GollumActor creature = Host.Creature;
            Assert.Equal(RingEncounterState.Stalking, creature.Phase);
            Host.Wait(1f);
            Assert.True(Heard("pounce") && Heard("cling"));
            Assert.Equal(RingEncounterState.Clinging, creature.Phase);
            int health = Host.Player.health;
            Host.Wait(1f);
            // One second of clinging costs 3 health with the default settings.
            Assert.Equal(health - 3, Host.Player.health);
            Host.Wait(4.2f);
            Assert.True(Heard("stolen"));
            Assert.Null(Host.Player.currentlyHeldObjectServer);
            Host.Wait(2.1f);
            // 2.1 s after the theft both the ring and the creature are destroyed; == null is true
            // for destroyed Unity objects.
            Assert.True(ring == null && creature == null);
        }

        [Fact]
        public void ShakingOff_WithTheLeftActionOrAJump_BreaksTheCling()
        {
            Start();
            CursedRingItem ring = Wear();
            Host.Wait(4f);
            // Interact(false) is the left action; two presses 0.6 s apart are expected not to
            // break the cling, while a jump does.
            Host.Interact(false);
            Host.Wait(0.6f);
            Host.Interact(false);
            Host.Wait(0.6f);
            Assert.Equal(RingEncounterState.Clinging, Host.Creature.Phase);
            Host.Jump();
            Host.Wait(0.1f);
            Assert.Equal(RingEncounterState.Recovering, Host.Creature.Phase);
            Assert.True(Heard("hit"));
            // Breaking free puts the creature into Recovering and leaves the ring worn.
            Assert.True(ring.Wearing);
            // Moving away and waiting 3.4 s lets the creature recover and cling again.
            Host.Move(4f, 1f);
            Host.Wait(3.4f);
            Assert.Equal(RingEncounterState.Clinging, Host.Creature.Phase);
        }

        [Fact]
        public void Surrender_HandsTheRingOverOnlyWhileTheCreatureIsNear()
        {
            Start();
            CursedRingItem ring = Wear();
            // Interact(true) is the surrender action; at 0.1 s of wearing no creature is near, so
            // the ring stays on.
            Host.Interact(true);
            Host.Wait(0.6f);
            Assert.True(ring.Wearing);
            Host.Wait(3f);
            // About 3.7 s in, the creature is near, and the same action gives the ring up: it is
            // stolen and the creature departs.
            Host.Interact(true);
            Host.Wait(0.1f);
            Assert.True(Heard("stolen"));
            Assert.Equal(RingEncounterState.Departed, Host.Creature.Phase);
            Assert.Null(Host.Player.currentlyHeldObjectServer);
        }

        [Fact]
        public void Hits_DefeatTheCreatureAndTheRingStaysOn()
        {
            Start();
            CursedRingItem ring = Wear();
            Host.Wait(3.1f);
            GollumActor creature = Host.Creature;
            // The creature takes three hits of force 1: after two it is hit but not dead, the
            // third makes it depart, and the ring stays worn.
            Host.Hit(1);
            Host.Hit(1);
            Host.Wait(0.1f);
            Assert.True(Heard("hit"));
            Assert.False(creature.isEnemyDead);
            Host.Hit(1);
            Host.Wait(0.1f);
            Assert.Equal(RingEncounterState.Departed, creature.Phase);
            Host.Wait(2.1f);
            Assert.True(creature == null);
            Assert.True(ring.Wearing);
        }

        [Fact]
        public void Stun_EndsTheEncounter()
        {
            Start();
            Wear();
            Host.Wait(3.1f);
            GollumActor creature = Host.Creature;
            // A stun of 1 s is expected to make the creature depart and to be removed 2.1 s later.
            Host.Stun(1f);
            Host.Wait(0.1f);
            Assert.Equal(RingEncounterState.Departed, creature.Phase);
            Host.Wait(2.1f);
            Assert.True(creature == null);
        }

        [Fact]
        public void ShipLeaving_EndsTheEncounterAndAllWearing()
        {
            Start();
            CursedRingItem ring = Wear();
            Host.Wait(3.5f);
            GollumActor creature = Host.Creature;
            // Leaving takes every ring off and sends the creature away; 0.4 s later, past the
            // half-second lock, Use still cannot put the ring back on.
            Host.Leave();
            Host.Wait(0.1f);
            Assert.False(ring.Wearing);
            Assert.Equal(RingEncounterState.Departed, creature.Phase);
            Host.Wait(0.4f);
            Host.Use();
            Host.Wait(0.1f);
            Assert.False(ring.Wearing);
        }

        [Fact]
        public void RemoteClient_RequestsAndReceivesSnapshotsCuesDrainAndItsSyncReply()
        {
            // A 1 s drain interval makes one drain tick fall inside the 1.1 s wait.
            Start("[Ring]\nWearDamageInterval = 1\n");
            Remote(1, out CursedRingItem ring);
            FromClient(1, new RingPacket { Kind = RingMessage.Toggle, Ring = ring.NetworkObjectId, Slot = 1 });
            Host.Wait(1.1f);
            // Sent to client 1: a snapshot showing its ring worn, a cue with Amount 0, and a drain
            // of 1 with State 1.
            RingPacket[] sent = SentTo(1);
            Assert.Contains(sent, p => p.Kind == RingMessage.Snapshot && p.Wearing && p.Ring == ring.NetworkObjectId);
            Assert.Contains(sent, p => p.Kind == RingMessage.Cue && p.Amount == 0);
            Assert.Contains(sent, p => p.Kind == RingMessage.Drain && p.Amount == 1 && p.State == 1);
            Host.Network.CustomMessagingManager.Sent.Clear();
            // A Sync from that client is answered with exactly one snapshot.
            FromClient(1, new RingPacket { Kind = RingMessage.Sync, Slot = 1 });
            Assert.Equal(RingMessage.Snapshot, Assert.Single(SentTo(1)).Kind);
        }

        [Fact]
        public void Client_SendsRequestsAndFollowsTheHostsSnapshotsCommandsAndCues()
        {
            // Local client id 1 makes the test host a client: its start sends exactly one Sync
            // naming slot 1 to the server, and no free ring appears there.
            Start(localClientId: 1);
            // Instantiates the prefab, spawns it with the given owner and returns its component of
            // type T.
            T Spawn<T>(GameObject prefab, ulong owner) => Host.Spawn(UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity), owner).GetComponent<T>();
            RingPacket sync = Assert.Single(SentTo(NetworkManager.ServerClientId));
            Assert.Equal((RingMessage.Sync, 1), (sync.Kind, sync.Slot));
            Host.Wait(1f);
            Assert.Empty(Host.Rings);
            CursedRingItem mine = Spawn<CursedRingItem>(Plugin.RingPrefab, 1);
            Host.Grab();
            Host.Use();
            // Using the client's own ring only sends a Toggle to the host; the ring is not worn
            // until a snapshot says so.
            Host.Wait(0.1f);
            RingPacket toggle = SentTo(NetworkManager.ServerClientId).Last();
            Assert.Equal((RingMessage.Toggle, mine.NetworkObjectId, 1), (toggle.Kind, toggle.Ring, toggle.Slot));
            Assert.False(mine.Wearing);

            PlayerControllerB hostPlayer = Host.Round.allPlayerScripts[0];
            Renderer body = hostPlayer.transform.Find("Koerper").GetComponent<MeshRenderer>();
            CursedRingItem theirs = Spawn<CursedRingItem>(Plugin.RingPrefab, 0);
            theirs.playerHeldBy = hostPlayer; theirs.isHeld = true;
            GollumActor creature = Spawn<GollumActor>(Plugin.CreaturePrefab, 0);
            // On arrival this snapshot hides the host player's body, places the worn ring model
            // under its serverItemHolder, and hands the creature the ring id, generation, wearer
            // slot, phase and, the first time, the exact position.
            var snapshot = new RingPacket { Kind = RingMessage.Snapshot, Ring = theirs.NetworkObjectId, Creature = creature.NetworkObjectId, Slot = 0, Generation = 1,
                Sequence = 1, State = (int)RingEncounterState.Stalking, Wearing = true, Position = new Vector3(4f, 0f, 4f), Rotation = Quaternion.identity };
            FromClient(0, snapshot);
            Host.Wait(0.1f);
            Assert.True(theirs.Wearing && !body.enabled);
            Assert.NotNull(hostPlayer.serverItemHolder.Find("DerEineRing_Angezogen"));
            Assert.Equal((theirs.NetworkObjectId, 1, 0, RingEncounterState.Stalking), (creature.RingId, creature.Generation, creature.WearerSlot, creature.Phase));
            Assert.True(Vector3.Distance(creature.transform.position, snapshot.Position) < 0.001f);
            // Sequence 2 moves the target to x 6; after one frame the creature is expected between
            // 4.1 and 5.9, so it moves there over time, while phase and wearing change at once.
            snapshot.Sequence = 2; snapshot.Wearing = false; snapshot.State = (int)RingEncounterState.Leaping; snapshot.Position = new Vector3(6f, 0f, 4f);
            FromClient(0, snapshot);
            Host.Wait(GameHost.FrameTime);
            Assert.True(creature.transform.position.x > 4.1f && creature.transform.position.x < 5.9f);
            Assert.Equal(RingEncounterState.Leaping, creature.Phase);
            Assert.True(body.enabled);

            // Generation 2 is first given to the local ring; after that, damage and drop from
            // client 2 are ignored and only client 0's apply, even though the same generation and
            // sequence are reused for damage, drain and drop.
            FromClient(0, new RingPacket { Kind = RingMessage.Snapshot, Ring = mine.NetworkObjectId, Slot = 1, Generation = 2, Sequence = 1, Wearing = true });
            var command = new RingPacket { Kind = RingMessage.Damage, Ring = mine.NetworkObjectId, Slot = 1, Generation = 2, Sequence = 1, Amount = 30 };
            FromClient(2, command);
            Assert.Equal(100, Host.Player.health);
            FromClient(0, command);
            Assert.Equal(70, Host.Player.health);
            command.Kind = RingMessage.Drain;
            FromClient(0, command);
            Assert.Equal(60, Host.Player.health);
            command.Kind = RingMessage.Drop;
            FromClient(2, command);
            Assert.Same(mine, Host.Player.currentlyHeldObjectServer);
            FromClient(0, command);
            Assert.Null(Host.Player.currentlyHeldObjectServer);
            // Cue Amount 4 is the hit cue; it is heard after one frame.
            FromClient(0, new RingPacket { Kind = RingMessage.Cue, Ring = mine.NetworkObjectId, Amount = 4 });
            Host.Wait(GameHost.FrameTime);
            Assert.True(Heard("hit"));

            // On a client, killing the creature only reports a Defeat to the host, naming the
            // ring, the creature, generation 1 and local slot 1; the creature itself stays alive.
            creature.KillEnemy();
            RingPacket defeat = SentTo(NetworkManager.ServerClientId).Last();
            Assert.Equal((RingMessage.Defeat, theirs.NetworkObjectId, creature.NetworkObjectId, 1, 1), (defeat.Kind, defeat.Ring, defeat.Creature, defeat.Generation, defeat.Slot));
            Assert.False(creature.isEnemyDead);
        }

        [Fact]
        public void CueSounds_LoadBesideThePluginAndABadFileOnlySilencesItsCue()
        {
            string folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "audio");
            byte[] warning = File.ReadAllBytes(Path.Combine(folder, "warning.wav"));
            // The warning sound beside the plug-in is replaced by three bytes that cannot be read
            // as a wave file, and the finally restores it even if the test fails.
            File.WriteAllBytes(Path.Combine(folder, "warning.wav"), new byte[] { 1, 2, 3 });
            string log;
            try
            {
                log = Logged(() =>
                {
                    // Start, Wear and the waits all run inside Logged, so a load failure is
                    // captured whenever it happens.
                    Start();
                    Wear();
                    Host.Wait(3.5f);
                });
            }
            finally { File.WriteAllBytes(Path.Combine(folder, "warning.wav"), warning); }
            // Only the warning cue is reported as not loaded; the pounce cue still plays.
            Assert.Contains("Gollum-Ton nicht geladen: warning", log);
            Assert.True(Heard("pounce"));
        }
    }
}
