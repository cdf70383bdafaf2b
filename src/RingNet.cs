/*
 * Coordinates cursed-ring encounters over one named Netcode message channel, with the host
 * deciding wear state, creature spawns, damage and ring theft. Clients send requests to the host:
 * toggle, shake, surrender, defeat and sync. The host checks each request against the ring holder
 * and the sender, keeps one Encounter per ring id, and drives each encounter's policy every frame
 * in Update, turning the returned commands into spawns, cues, damage and drops. The host
 * broadcasts snapshots about every 0.1 s and again after each accepted change. Clients keep the
 * newest snapshot per ring and apply it to ring items and creature poses, and all state is reset
 * when the session or round object changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// Autoritaer: der Host besitzt Tragezustand und Angriffsauslösung.
// Der Clientspieler benennt nur Ring und Aktion. Jeder Wunsch wird am Ziel erneut geprüft.
namespace CursedRingPrototype
{
    /// <summary>
    /// The static entry points reach the live component through the instance field set in Awake,
    /// and do nothing while no instance exists.
    /// </summary>
    public sealed class RingNet : MonoBehaviour
    {
        /// <summary>
        /// Registry of spawned rings keyed by network object id, shared by host and clients.
        /// RingSpawned and RingDespawned maintain it. Clear only resets the Wearing flags of its
        /// entries and never empties it.
        /// </summary>
        private static readonly Dictionary<ulong, CursedRingItem> rings = new Dictionary<ulong, CursedRingItem>();
        private const string Channel = "ZenbeTia.MeinSchatz.v2";
        /// <summary>
        /// Cue ids travel in the Amount field of Cue packets and are passed to RingAudio.Play on
        /// every peer.
        /// </summary>
        private const int CueWarning = 0, CuePounce = 1, CueCling = 2, CueTake = 3, CueHit = 4;
        /// <summary>
        /// A Toggle that would start a wear while this many encounters are already wearing is
        /// dropped.
        /// </summary>
        private const int MaximumSimultaneousWearers = 3;
        /// <summary>
        /// Upper bound applied on the receiving side in DamageDrainLocal, whatever amount the
        /// packet carries.
        /// </summary>
        private const int MaximumDrainPerTick = 10;
        private static RingNet instance;
        private CustomMessagingManager messaging;
        private NetworkManager manager;
        private StartOfRound round;
        /// <summary>
        /// Filled only on the host, because Handle creates encounters after its server check.
        /// </summary>
        private readonly Dictionary<ulong, Encounter> encounters = new Dictionary<ulong, Encounter>();
        /// <summary>
        /// Newest Snapshot per ring, ordered by Generation and then Sequence; both host and clients
        /// apply these.
        /// </summary>
        private readonly Dictionary<ulong, RingPacket> snapshots = new Dictionary<ulong, RingPacket>();
        /// <summary>
        /// Last accepted Sequence per "Kind:ringId" key for the non-snapshot host messages, so
        /// repeated or older packets are skipped.
        /// </summary>
        private readonly Dictionary<string, int> received = new Dictionary<string, int>();
        /// <summary>
        /// generationSerial rises on every new wear across all rings. epoch rises whenever the
        /// round object changes and is handed to the policy as the round id.
        /// </summary>
        private int generationSerial, epoch = 1;
        /// <summary>
        /// delivered limits the free ring to one per round object; leaving latches while the ship
        /// leaves so the mass relinquish runs once.
        /// </summary>
        private bool delivered, leaving;

        /// <summary>
        /// Host-side state for one ring. Slot indexes allPlayerScripts, Sequence is bumped by every
        /// packet built, and RemoveAt of 0 means no removal is scheduled. TakeUntil is the deadline
        /// of a pending theft, and NextRequest rate-limits client requests.
        /// </summary>
        private sealed class Encounter
        {
            internal CursedRingItem Ring;
            internal GollumActor Actor;
            internal RingEncounterPolicy Policy;
            internal int Slot, Sequence, Generation;
            internal bool Wearing, Shake, PendingTake;
            internal float NextSend, RemoveAt, TakeUntil, NextRequest;
            internal readonly RingWearDrain Drain = new RingWearDrain();
        }

        /// <summary>
        /// True only while the network is listening and some registered, spawned ring is both worn
        /// and held by this living player; DamageDrainLocal uses it as a final check.
        /// </summary>
        internal static bool IsWearingRing(PlayerControllerB player)
        {
            return player != null && !player.isPlayerDead && NetworkManager.Singleton != null &&
                NetworkManager.Singleton.IsListening &&
                rings.Values.Any(r => r != null && r.IsSpawned && r.Wearing &&
                r.isHeld && r.playerHeldBy == player);
        }

        /// <summary>
        /// Lists each distinct living player who currently wears a held ring, based on the shared
        /// registry, so it works on every peer.
        /// </summary>
        internal static PlayerControllerB[] Wearers()
        {
            return rings.Values.Where(r => r != null && r.playerHeldBy != null &&
                IsWearingRing(r.playerHeldBy)).Select(r => r.playerHeldBy).Distinct().ToArray();
        }

        private void Awake() { instance = this; RingAudio.Initialize(); }

        /// <summary>
        /// A snapshot can arrive before the ring spawns locally, so the cached snapshots are
        /// applied again once it registers.
        /// </summary>
        internal static void RingSpawned(CursedRingItem ring) { rings[ring.NetworkObjectId] = ring; if (instance != null) instance.ApplyCached(); }
        internal static void RingDespawned(CursedRingItem ring)
        {
            // Wear is cleared first, then every per-ring record is removed. Keys are built as kind
            // + ":" + id, so the ":" + id suffix matches only this ring's entries: ":5" matches
            // "Drain:5" but not "Drain:15".
            ring.Wearing = false; ulong id = ring.NetworkObjectId; rings.Remove(id);
            if (instance == null) return;
            if (instance.encounters.TryGetValue(id, out Encounter e)) { instance.RemoveActor(e); instance.encounters.Remove(id); }
            instance.snapshots.Remove(id);
            string suffix = ":" + id;
            foreach (string key in instance.received.Keys.Where(k => k.EndsWith(suffix, StringComparison.Ordinal)).ToArray()) instance.received.Remove(key);
        }

        /// <summary>
        /// The creature may spawn on a client after its snapshot arrived, so cached poses are
        /// re-applied.
        /// </summary>
        public static void ActorSpawned(GollumActor actor)
        {
            if (instance != null) instance.ApplyCached();
        }

        public static void ActorDespawned(GollumActor actor) { }

        /// <summary>
        /// Acts only on the host, and only for the creature currently bound to the encounter while
        /// the policy still has a wearer. Any other defeat report is ignored.
        /// </summary>
        public static void CreatureDefeated(GollumActor actor)
        {
            if (instance == null || !Server || !instance.encounters.TryGetValue(actor.RingId, out Encounter e) ||
                e.Actor != actor || !e.Policy.HasWearer) return;
            instance.Commands(e, e.Policy.Relinquish((ulong)e.Slot, epochValue, Time.time, true, false));
            instance.Broadcast(e, true);
        }

        /// <summary>
        /// Plays the hit cue for everyone, but only for the encounter's current creature.
        /// </summary>
        public static void CreatureHit(GollumActor actor)
        {
            if (instance != null && Server && instance.encounters.TryGetValue(actor.RingId, out Encounter e) && e.Actor == actor)
                instance.Cue(e, CueHit);
        }

        /// <summary>
        /// Falls back to 0 when no instance exists.
        /// </summary>
        private static int epochValue { get { return instance != null ? instance.epoch : 0; } }

        /// <summary>
        /// Creature id and generation go with the report, so the host can reject reports about a
        /// creature from an earlier wear.
        /// </summary>
        public static void RequestDefeat(GollumActor actor)
        {
            if (actor == null) return;
            SendHost(new RingPacket { Kind = RingMessage.Defeat, Ring = actor.RingId,
                Creature = actor.NetworkObjectId, Generation = actor.Generation, Slot = LocalSlot() });
        }

        private static bool Server { get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer; } }

        /// <summary>
        /// Returns -1 without a local player; Player(-1) yields null, so a Sync or Defeat built
        /// from it cannot match a player.
        /// </summary>
        private static int LocalSlot() { return GameNetworkManager.Instance?.localPlayerController != null ? (int)GameNetworkManager.Instance.localPlayerController.playerClientId : -1; }

        /// <summary>
        /// The slot is taken from the current holder, and the host checks that the sender owns the
        /// ring and that the slot matches.
        /// </summary>
        public static void Request(CursedRingItem ring, RingMessage kind)
        {
            if (ring == null || !ring.IsSpawned || ring.playerHeldBy == null) return;
            SendHost(new RingPacket { Kind = kind, Ring = ring.NetworkObjectId, Slot = (int)ring.playerHeldBy.playerClientId });
        }

        // Clients senden dem Host; der Host verarbeitet eigene Wünsche direkt.
        private static void SendHost(RingPacket packet)
        {
            // The host passes its own local id as the sender, so its requests go through the same
            // holder and owner checks as remote ones.
            NetworkManager m = NetworkManager.Singleton;
            if (instance == null || m == null || !m.IsListening) return;
            if (m.IsServer) instance.Handle(m.LocalClientId, packet);
            else using (FastBufferWriter writer = packet.Write()) m.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer);
        }

        /// <summary>
        /// Reliable sends use ReliableSequenced; the periodic snapshots use UnreliableSequenced. A
        /// send to the host's own client calls Handle with ServerClientId as the sender, so
        /// host-to-client kinds pass the sender check locally.
        /// </summary>
        private void Send(ulong client, RingPacket packet, bool reliable = true)
        {
            if (manager == null || !manager.IsServer || messaging == null) return;
            if (client == manager.LocalClientId) Handle(NetworkManager.ServerClientId, packet);
            else using (FastBufferWriter writer = packet.Write()) messaging.SendNamedMessage(Channel, client, writer, reliable ? NetworkDelivery.ReliableSequenced : NetworkDelivery.UnreliableSequenced);
        }
        /// <summary>
        /// A packet that fails to parse or process is logged and dropped, so one bad message cannot
        /// stop the handler.
        /// </summary>
        private void Receive(ulong sender, FastBufferReader reader)
        { try { Handle(sender, RingPacket.Read(reader)); } catch (Exception e) { Plugin.Log.LogWarning("Ring-Nachricht verworfen: " + e.Message); } }

        /// <summary>
        /// Each frame runs in this order: handler registration, round-change reset and cached
        /// snapshot application, then the host-only encounter work.
        /// </summary>
        private void Update()
        {
            NetworkManager m = NetworkManager.Singleton;
            // When the session stops, the handler is unregistered and state cleared once; setting
            // messaging to null keeps this from repeating every frame.
            if (m == null || !m.IsListening)
            {
                if (messaging != null) { messaging.UnregisterNamedMessageHandler(Channel); messaging = null; Clear(); }
                return;
            }
            // A new CustomMessagingManager means a new session. The handler is re-registered, and
            // a client asks the host for Sync so it receives snapshots of encounters that already
            // exist.
            if (!ReferenceEquals(m.CustomMessagingManager, messaging))
            {
                if (messaging != null) messaging.UnregisterNamedMessageHandler(Channel);
                manager = m; messaging = m.CustomMessagingManager;
                messaging.RegisterNamedMessageHandler(Channel, Receive);
                if (!Server) SendHost(new RingPacket { Kind = RingMessage.Sync, Slot = LocalSlot() });
            }
            // A new round object drops all encounters, raises epoch, re-arms the free ring and
            // moves the jump listener to the new instance.
            if (!ReferenceEquals(StartOfRound.Instance, round))
            {
                if (round != null) round.PlayerJumpEvent.RemoveListener(OnJump);
                Clear(); round = StartOfRound.Instance; epoch++; delivered = false;
                if (round != null) round.PlayerJumpEvent.AddListener(OnJump);
            }
            ApplyCached();
            if (!Server || round == null) return;

            // When the ship leaves or the firing cutscene runs, every encounter is relinquished
            // once and broadcast reliably.
            if (round.shipIsLeaving || round.firingPlayersCutsceneRunning)
            {
                if (!leaving)
                {
                    leaving = true;
                    foreach (Encounter e in encounters.Values.ToArray())
                    {
                        Commands(e, e.Policy.Relinquish((ulong)e.Slot, epoch, Time.time, true, false));
                        e.Wearing = false;
                        Broadcast(e, true);
                    }
                }
            }
            else leaving = false;

            // The free ring is spawned once per round object, 0.3 units above the ship's middle
            // node, once the host's own player is controlled and the option is on.
            if (!delivered && Plugin.ShipDelivery.Value && round.localPlayerController != null &&
                round.localPlayerController.isPlayerControlled && round.middleOfShipNode != null)
            {
                delivered = true;
                GameObject drop = Instantiate(Plugin.RingPrefab,
                    round.middleOfShipNode.position + Vector3.up * 0.3f, Quaternion.identity);
                drop.GetComponent<NetworkObject>().Spawn(false);
                Plugin.Log.LogInfo("Ein kostenloser Film-Ring liegt im Schiff. Weitere Ringe im Shop.");
            }

            foreach (Encounter e in encounters.Values.ToArray())
            {
                // When the ring reference is null its id is unknown, so the dictionary key is
                // found by reference to the encounter.
                if (e.Ring == null || !e.Ring.IsSpawned)
                {
                    RemoveActor(e);
                    encounters.Remove(e.Ring == null ?
                        encounters.FirstOrDefault(p => ReferenceEquals(p.Value, e)).Key :
                        e.Ring.NetworkObjectId);
                    continue;
                }
                PlayerControllerB player = Player(e.Slot);
                // Wearing ends whenever the slot's player is missing or dead, the ring is not held
                // by that player, or the ship is leaving.
                if (player == null || player.isPlayerDead || !e.Ring.isHeld || e.Ring.playerHeldBy != player || leaving)
                    e.Wearing = false;
                if (e.Policy.HasWearer)
                {
                    // A stunned creature forces a relinquish before the frame is built.
                    if (e.Actor != null && e.Actor.stunNormalizedTimer > 0) Commands(e, e.Policy.Relinquish((ulong)e.Slot, epoch, Time.time, true, false));
                    bool held = e.Ring.isHeld && e.Ring.playerHeldBy == player;
                    // Distance falls back to 100 when there is no creature or player.
                    var frame = new RingEncounterFrame {
                        Authoritative = true, RoundId = epoch, WearerId = (ulong)e.Slot, Now = Time.time,
                        Wearing = e.Wearing && held && !leaving, Alive = player != null && !player.isPlayerDead,
                        Health = player != null ? player.health : 0,
                        Distance = e.Actor != null && player != null ? Vector3.Distance(e.Actor.transform.position, player.transform.position) : 100,
                        Grounded = e.Actor != null && e.Actor.Grounded(),
                        LineOfSight = e.Actor != null && player != null && e.Actor.Sees(player),
                        TouchingWearer = e.Actor != null && player != null && e.Actor.Touching(player),
                        Shake = e.Shake };
                    // A shake request counts for exactly one policy tick.
                    e.Shake = false;
                    Commands(e, e.Policy.Tick(frame));
                }
                // The drain decides from the wear state, interval and settings whether to damage
                // this frame; 0 means no damage.
                int wearDamage = e.Drain.Tick(Server,
                    e.Wearing && e.Ring.isHeld && e.Ring.playerHeldBy == player && !leaving,
                    player != null && !player.isPlayerDead, e.Slot, e.Generation, Time.time,
                    player != null ? player.health : 0, Plugin.WearDamage.Value,
                    Plugin.WearInterval.Value, Plugin.WearCanKill.Value);
                if (wearDamage > 0) DrainWearer(e, wearDamage);
                if (e.Actor != null) { e.Actor.SetPhase(e.Policy.State); e.Actor.HostTick(player, Time.deltaTime); }
                // A Despawn command schedules removal 2 s ahead; after removal RemoveAt returns to
                // 0.
                if (e.RemoveAt > 0 && Time.time >= e.RemoveAt) { RemoveActor(e); e.RemoveAt = 0; }
                // A theft ends once the ring is no longer held and no creature remains, or once
                // its 2 s window passes. An unheld ring is then despawned; a ring still held is
                // kept. Example: TakeRing at t=10 gives TakeUntil 12; a drop at 10.5 with the
                // creature gone despawns the ring, while a ring still held at 12.1 cancels the
                // theft.
                if (e.PendingTake && (!e.Ring.isHeld && e.Actor == null || Time.time > e.TakeUntil))
                {
                    if (!e.Ring.isHeld) { e.PendingTake = false; e.Ring.NetworkObject.Despawn(); continue; }
                    e.PendingTake = false;
                    Plugin.Log.LogWarning("Ringdiebstahl ohne bestaetigtes Ablegen abgebrochen; Item bleibt erhalten.");
                }
                e.Ring.Wearing = e.Wearing;
                // Unreliable snapshots go out at most every 0.1 s per encounter, in addition to
                // the reliable ones sent on changes.
                if (Time.time >= e.NextSend) { e.NextSend = Time.time + 0.1f; Broadcast(e, false); }
            }
        }

        /// <summary>
        /// The first branch handles host-to-client kinds, accepted only from ServerClientId. The
        /// rest are client requests processed only on the host.
        /// </summary>
        private void Handle(ulong sender, RingPacket p)
        {
            if (p.Kind == RingMessage.Snapshot || p.Kind == RingMessage.Damage || p.Kind == RingMessage.Drop || p.Kind == RingMessage.Cue || p.Kind == RingMessage.Drain)
            {
                if (sender != NetworkManager.ServerClientId) return;
                if (p.Kind == RingMessage.Snapshot)
                {
                    // Older snapshots are dropped. Example: with generation 4 sequence 20 stored,
                    // generation 4 sequence 19 is ignored, while generation 5 sequence 1 replaces
                    // it.
                    if (snapshots.TryGetValue(p.Ring, out RingPacket p0) && (p.Generation < p0.Generation || (p.Generation == p0.Generation && p.Sequence <= p0.Sequence))) return;
                    snapshots[p.Ring] = p; Apply(p); return;
                }
                string key = p.Kind + ":" + p.Ring;
                // Packets at or below the last sequence seen for the same kind and ring are
                // skipped.
                if (received.TryGetValue(key, out int old) && p.Sequence <= old) return;
                received[key] = p.Sequence;
                PlayerControllerB target = Player(p.Slot);
                // Cues play on every peer before the target checks, which apply only to damage,
                // drain and drop.
                if (p.Kind == RingMessage.Cue) { RingAudio.Play(p.Amount, p.Position); return; }
                // Damage, drain and drop apply only on the targeted local player who still holds
                // the ring, and only when the generation matches the current snapshot.
                if (target == null || target != GameNetworkManager.Instance?.localPlayerController ||
                    !rings.TryGetValue(p.Ring, out CursedRingItem own) || own == null ||
                    own.playerHeldBy != target ||
                    !snapshots.TryGetValue(p.Ring, out RingPacket current) || current.Generation != p.Generation) return;
                if (p.Kind == RingMessage.Drain)
                {
                    // A drain also needs the snapshot to show this slot wearing. State 1 marks a
                    // drain that is allowed to kill.
                    if (!current.Wearing || current.Slot != p.Slot || !own.Wearing || !own.isHeld || !target.IsOwner) return;
                    DamageDrainLocal(target, p.Amount, p.State == 1);
                }
                else if (p.Kind == RingMessage.Damage) DamageLocal(target, p.Amount);
                else DropLocal(target, p.Ring);
                return;
            }
            if (!Server) return;
            if (p.Kind == RingMessage.Sync)
            {
                // Replies only to the requester, with one snapshot per known encounter.
                foreach (Encounter known in encounters.Values) Send(sender, Packet(known, RingMessage.Snapshot));
                return;
            }
            if (!rings.TryGetValue(p.Ring, out CursedRingItem ring) || ring == null || !ring.IsSpawned) return;
            if (p.Kind == RingMessage.Defeat)
            {
                PlayerControllerB attacker = Player(p.Slot);
                // A defeat counts only for the current creature and generation, reported by a
                // living player whose client is the sender and who is within 65 units of it.
                if (!encounters.TryGetValue(p.Ring, out Encounter dead) || dead.Actor == null ||
                    p.Creature != dead.Actor.NetworkObjectId || p.Generation != dead.Actor.Generation ||
                    attacker == null || attacker.isPlayerDead || attacker.actualClientId != sender ||
                    Vector3.Distance(attacker.transform.position, dead.Actor.transform.position) > 65) return;
                CreatureDefeated(dead.Actor); return;
            }
            PlayerControllerB holder = ring.playerHeldBy;
            // Every other request needs a living holder, a ring the sender owns and a slot equal
            // to the holder's index.
            if (holder == null || holder.isPlayerDead || !ring.isHeld || ring.OwnerClientId != sender || (int)holder.playerClientId != p.Slot) return;
            if (!encounters.TryGetValue(p.Ring, out Encounter e))
            {
                // Encounters are created lazily on the first valid request, with damage per tick
                // clamped to 0..25.
                e = new Encounter { Ring = ring, Slot = p.Slot,
                    Policy = new RingEncounterPolicy(new RingEncounterSettings {
                        DamagePerTick = Mathf.Clamp(Plugin.Damage.Value, 0, 25) }) };
                encounters[p.Ring] = e;
            }
            // Requests arriving inside the cooldown are dropped outright: 0.5 s after a shake and
            // 0.35 s after any other kind. The cooldown is set before the request is checked
            // further.
            if (Time.time < e.NextRequest) return;
            e.NextRequest = Time.time + (p.Kind == RingMessage.Shake ? 0.50f : 0.35f);
            if (p.Kind == RingMessage.Toggle)
            {
                if (!e.Wearing)
                {
                    // A new wear is refused while the ship leaves, when the wearer cap is reached,
                    // or when this slot already wears another ring.
                    if (leaving || encounters.Values.Count(x => x.Wearing) >= MaximumSimultaneousWearers
                        || SlotAlreadyWearing(p.Slot)) return;
                    // Every wear takes a fresh generation, so packets from an earlier wear are
                    // rejected on clients. The earlier wear's creature goes now, with its pending
                    // removal, so it can't outlast a wear that ends before the next spawn.
                    e.Slot = p.Slot; e.Wearing = true; RemoveActor(e); e.RemoveAt = 0; e.Generation = ++generationSerial;
                    Commands(e, e.Policy.BeginWear((ulong)e.Slot, epoch, Time.time, true));
                }
                else { Commands(e, e.Policy.Relinquish((ulong)e.Slot, epoch, Time.time, true, false)); e.Wearing = false; }
            }
            else if (p.Kind == RingMessage.Shake && e.Wearing) e.Shake = true;
            else if (p.Kind == RingMessage.Surrender && e.Wearing && e.Actor != null && e.Actor.Sees(holder) && Vector3.Distance(e.Actor.transform.position, holder.transform.position) < 4)
            { Commands(e, e.Policy.Relinquish((ulong)e.Slot, epoch, Time.time, true, true)); e.Wearing = false; }
            // Every request that passes the checks ends with the item's flag updated and a
            // reliable snapshot.
            ring.Wearing = e.Wearing; Broadcast(e, true);
        }

        /// <summary>
        /// Each call bumps Sequence, so every packet for an encounter carries a new number.
        /// Creature 0 means none is spawned. In snapshots, bit 0 of Amount marks a dead creature;
        /// Cue, Damage and Drain packets overwrite Amount. Position falls back to the ring when
        /// there is no creature.
        /// </summary>
        private RingPacket Packet(Encounter e, RingMessage kind)
        {
            return new RingPacket { Kind = kind, Ring = e.Ring.NetworkObjectId,
                Creature = e.Actor != null && e.Actor.IsSpawned ? e.Actor.NetworkObjectId : 0,
                Slot = e.Slot, Generation = e.Generation, State = (int)e.Policy.State,
                Amount = e.Actor != null && e.Actor.isEnemyDead ? 1 : 0, Wearing = e.Wearing, Sequence = ++e.Sequence,
                Position = e.Actor != null ? e.Actor.transform.position : e.Ring.transform.position,
                Rotation = e.Actor != null ? e.Actor.transform.rotation : Quaternion.identity };
        }
        private bool SlotAlreadyWearing(int slot)
        {
            foreach (Encounter e in encounters.Values) if (e.Wearing && e.Slot == slot) return true;
            return false;
        }
        /// <summary>
        /// One packet, with one Sequence, goes to all connected clients.
        /// </summary>
        private void Broadcast(Encounter e, bool reliable)
        {
            RingPacket p = Packet(e, RingMessage.Snapshot);
            foreach (ulong c in manager.ConnectedClientsIds) Send(c, p, reliable);
        }

        private void Commands(Encounter e, RingEncounterCommand[] commands)
        {
            // Commands run in order. A failed spawn relinquishes at once, and the commands from
            // that relinquish run recursively.
            foreach (RingEncounterCommand command in commands) switch (command.Kind)
            {
                case RingEncounterCommandKind.Warning: Cue(e, CueWarning); break;
                case RingEncounterCommandKind.Spawn: if (!SpawnCreature(e)) Commands(e, e.Policy.Relinquish((ulong)e.Slot, epoch, Time.time, true, false)); break;
                case RingEncounterCommandKind.Pounce: Cue(e, CuePounce); break;
                case RingEncounterCommandKind.Cling: Cue(e, CueCling); break;
                case RingEncounterCommandKind.Release:
                    if (command.Reason == RingEncounterReason.ShakenOff) Cue(e, CueHit);
                    break;
                case RingEncounterCommandKind.Damage: DamageWearer(e, command.Amount); break;
                case RingEncounterCommandKind.TakeRing:
                    // Theft opens a 2 s window and ends the wear. A holder found through Intern is
                    // made to drop the ring directly on the host; any other holder gets a Drop
                    // packet.
                    e.PendingTake = true; e.TakeUntil = Time.time + 2.0f; e.Wearing = false; Cue(e, CueTake);
                    PlayerControllerB holder = Player(e.Slot);
                    if (holder != null) { if (Intern(holder) != null) DropNpc(holder, e.Ring); else Send(holder.actualClientId, Packet(e, RingMessage.Drop)); }
                    break;
                case RingEncounterCommandKind.Despawn: e.RemoveAt = Time.time + 2.0f; break;
            }
        }
        /// <summary>
        /// Tries up to 10 points around the wearer on a 137.5 degree spiral, at radius 3 inside the
        /// ship room and 7 elsewhere. A NavMesh point within 2.5 units reached by a complete path
        /// wins. Otherwise a downward ray from 2 units up finds ground whose point, 1 unit higher,
        /// the camera can see. Example: i=1 puts the guess about (4.73, 0, -5.16) from the wearer.
        /// </summary>
        private bool SpawnCreature(Encounter e)
        {
            PlayerControllerB p = Player(e.Slot);
            if (p == null) return false;
            // Stets geometrisch geprüfter Boden in Wearernähe; sonst kontrolliertes Fadenende.
            Vector3 spawn = p.transform.position; bool found = false;
            for (int i = 0; i < 10 && !found; i++)
            {
                float angle = i * 137.5f * Mathf.Deg2Rad;
                Vector3 guess = p.transform.position + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * (p.isInHangarShipRoom ? 3 : 7);
                if (UnityEngine.AI.NavMesh.SamplePosition(guess, out UnityEngine.AI.NavMeshHit hit, 2.5f, UnityEngine.AI.NavMesh.AllAreas))
                {
                    var path = new UnityEngine.AI.NavMeshPath();
                    if (UnityEngine.AI.NavMesh.CalculatePath(p.transform.position, hit.position, UnityEngine.AI.NavMesh.AllAreas, path) &&
                        path.status == UnityEngine.AI.NavMeshPathStatus.PathComplete)
                    { spawn = hit.position; found = true; break; }
                }
                if (Physics.Raycast(guess + Vector3.up * 2, Vector3.down, out RaycastHit below, 5f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
                    && !Physics.Linecast(p.gameplayCamera.transform.position, below.point + Vector3.up, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                { spawn = below.point; found = true; break; }
            }
            // Without a point the caller relinquishes, so the wear ends instead of leaving a
            // creature-less encounter.
            if (!found) { Plugin.Log.LogWarning("Hier kein erreichbarer Boden fuer Gollum. Ring kann erneut probiert werden."); return false; }
            // Any earlier creature is removed before the replacement spawns.
            RemoveActor(e);
            GameObject obj = Instantiate(Plugin.CreaturePrefab, spawn, Quaternion.identity);
            // The creature is bound to ring, generation and slot before spawning, and is marked
            // outside when the wearer is not inside the factory.
            e.Actor = obj.GetComponent<GollumActor>(); e.Actor.Bind(e.Ring.NetworkObjectId, e.Generation, e.Slot); e.Actor.isOutside = !p.isInsideFactory;
            obj.GetComponent<NetworkObject>().Spawn();
            return true;
        }
        /// <summary>
        /// Cues always go reliably to every client.
        /// </summary>
        private void Cue(Encounter e, int cue)
        {
            RingPacket p = Packet(e, RingMessage.Cue); p.Amount = cue;
            foreach (ulong c in manager.ConnectedClientsIds) Send(c, p);
        }
        private void DamageWearer(Encounter e, int amount)
        {
            // Damage lands only while the creature touches the wearer. It is capped at health
            // minus 1, so it never kills: health 20 with 25 requested gives 19.
            PlayerControllerB p = Player(e.Slot); if (p == null || p.isPlayerDead || e.Actor == null || !e.Actor.Touching(p)) return;
            amount = Math.Min(Math.Max(0, amount), Math.Max(0, p.health - 1)); if (amount == 0) return;
            // Players found through Intern are damaged directly on the host; everyone else
            // receives a Damage packet for their own client.
            if (Intern(p) != null) p.DamagePlayer(amount, causeOfDeath: CauseOfDeath.Mauling);
            else { var d = Packet(e, RingMessage.Damage); d.Amount = amount; Send(p.actualClientId, d); }
        }
        private static void DamageLocal(PlayerControllerB player, int amount)
        {
            if (player.isPlayerDead) return;
            // The receiving side applies the same health-minus-1 cap again.
            amount = Math.Min(Math.Max(0, amount), Math.Max(0, player.health - 1));
            if (amount > 0)
                player.DamagePlayer(amount, causeOfDeath: CauseOfDeath.Mauling);
        }
        private void DrainWearer(Encounter e, int amount)
        {
            PlayerControllerB player = Player(e.Slot);
            // All wear conditions are checked again, because the drain was decided earlier in the
            // tick.
            if (!Server || !e.Wearing || player == null || player.isPlayerDead || !e.Ring.isHeld || e.Ring.playerHeldBy != player) return;
            if (Intern(player) != null) DamageDrainLocal(player, amount, Plugin.WearCanKill.Value);
            else
            {
                RingPacket p = Packet(e, RingMessage.Drain);
                p.Amount = amount; p.State = Plugin.WearCanKill.Value ? 1 : 0;
                Send(player.actualClientId, p);
            }
        }
        private static void DamageDrainLocal(PlayerControllerB player, int amount, bool fatal)
        {
            if (player == null || player.isPlayerDead || !IsWearingRing(player)) return;
            // Clamped to 0..10, then to the health left, keeping 1 point unless fatal. Example:
            // health 5 and amount 10 gives 4 when not fatal and 5 when fatal.
            amount = Math.Min(Mathf.Clamp(amount, 0, MaximumDrainPerTick),
                Math.Max(0, player.health - (fatal ? 0 : 1)));
            if (amount > 0)
                player.DamagePlayer(amount, false, causeOfDeath: CauseOfDeath.Unknown);
        }
        private void ApplyCached() { foreach (RingPacket p in snapshots.Values.ToArray()) Apply(p); }
        /// <summary>
        /// Every peer mirrors the wear flag onto the ring. Only clients apply creature data, since
        /// the host drives its own creatures.
        /// </summary>
        private void Apply(RingPacket p)
        {
            if (rings.TryGetValue(p.Ring, out CursedRingItem ring) && ring != null) ring.Wearing = p.Wearing;
            if (Server || p.Creature == 0 || manager == null) return;
            if (manager.SpawnManager.SpawnedObjects.TryGetValue(p.Creature, out NetworkObject o))
            {
                var actor = o.GetComponent<GollumActor>();
                if (actor != null)
                {
                    // The creature is rebound when the snapshot names another ring, generation or
                    // slot.
                    if (actor.RingId != p.Ring || actor.Generation != p.Generation || actor.WearerSlot != p.Slot)
                        actor.Bind(p.Ring, p.Generation, p.Slot);
                    actor.isEnemyDead = (p.Amount & 1) != 0;
                    PlayerControllerB wearer = Player(p.Slot);
                    if (wearer != null) actor.isOutside = !wearer.isInsideFactory;
                    actor.ApplyPose(p.Position, p.Rotation, (RingEncounterState)p.State);
                }
            }
        }
        /// <summary>
        /// Returns null for any index outside allPlayerScripts, including -1.
        /// </summary>
        private static PlayerControllerB Player(int slot)
        { return StartOfRound.Instance?.allPlayerScripts != null && slot >= 0 && slot < StartOfRound.Instance.allPlayerScripts.Length ? StartOfRound.Instance.allPlayerScripts[slot] : null; }
        /// <summary>
        /// Looks up an optional provider type by reflection and asks it for an object for this
        /// player's index. It returns null when the type or method is absent or anything throws, so
        /// a non-null result routes that player to host-side handling.
        /// </summary>
        private static object Intern(PlayerControllerB player)
        {
            try
            {
                var type = Type.GetType("LethalInternship.SharedAbstractions.ManagerProviders.InternManagerProvider, LethalInternship.SharedAbstractions", false);
                object provider = type?.GetProperty("Instance")?.GetValue(null);
                return provider?.GetType().GetMethod("GetInternAI", new[] { typeof(int) })?.Invoke(provider, new object[] { (int)player.playerClientId });
            }
            catch { return null; }
        }
        private static void DropNpc(PlayerControllerB player, CursedRingItem ring)
        {
            object npc = Intern(player);
            // Invokes DropItem on the object Intern returned, if it has one.
            npc?.GetType().GetMethod("DropItem", new[] { typeof(GrabbableObject) })?.Invoke(npc, new object[] { ring });
        }
        private static void DropLocal(PlayerControllerB player, ulong ringId)
        {
            // The drop happens only if this player still holds the ring when the packet arrives.
            if (!rings.TryGetValue(ringId, out CursedRingItem ring) || ring == null || ring.playerHeldBy != player) return;
            NativeRingInventory.TryDropRing(player, ring);
        }
        private void RemoveActor(Encounter e)
        {
            // Only the host despawns the network object; the reference is cleared on every peer.
            if (e.Actor != null && e.Actor.IsSpawned && Server && NetworkManager.Singleton.IsListening) e.Actor.NetworkObject.Despawn();
            e.Actor = null;
        }
        private void Clear()
        {
            // Registered rings stay registered; only their wear flags and the encounter, snapshot
            // and sequence records are reset.
            foreach (CursedRingItem r in rings.Values) if (r != null) r.Wearing = false;
            RingWearEffects.ClearAll();
            foreach (Encounter e in encounters.Values.ToArray()) RemoveActor(e);
            encounters.Clear(); snapshots.Clear(); received.Clear(); leaving = false;
        }
        /// <summary>
        /// A jump by the wearer, on the peer that owns the ring, becomes a Shake request to the
        /// host.
        /// </summary>
        private void OnJump(PlayerControllerB player)
        {
            foreach (CursedRingItem ring in rings.Values.ToArray())
                if (ring != null && ring.IsOwner && ring.Wearing && ring.playerHeldBy == player) Request(ring, RingMessage.Shake);
        }
        /// <summary>
        /// Teardown releases the handler and the listener, and clears the static instance only if
        /// it still points here.
        /// </summary>
        private void OnDestroy()
        { Clear(); if (round != null) round.PlayerJumpEvent.RemoveListener(OnJump); if (messaging != null) messaging.UnregisterNamedMessageHandler(Channel); if (instance == this) instance = null; }
    }
}
