/*
 * Builds a small session around the plug-in and lets a caller play one round by hand. The
 * constructor loads the plug-in through Chainloader and starts the NetworkManager as host or as
 * client. It then creates a flat ground, the round's singletons, the local player (plus the host's
 * player when running as a client) and one enemy, spawning each through Spawn. The action methods
 * change the player, the held item or the creature directly and return a one-line status. Wait
 * runs fixed 0.02 s frames, and after each frame Watch compares played clips, spawned objects,
 * creature phases and health against snapshots that the constructor seeds, so only later changes
 * are printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace CursedRingPrototype.Example
{
    /// <summary>
    /// The host game's part around the plug-in: it loads the plug-in, starts a host session, builds
    /// one round, carries out the player's actions and reports what changes while frames run.
    /// </summary>
    public sealed class GameHost
    {
        /// <summary>
        /// Fixed step for every frame Wait runs; for example Wait(1) runs 1 / 0.02 = 50 frames.
        /// </summary>
        public const float FrameTime = 0.02f;
        /// <summary>
        /// SwitchToItemSlot is private on PlayerControllerB, so it is reached by reflection. Invoke
        /// takes the slot and either an item to put into that slot or null to only switch.
        /// </summary>
        private static readonly MethodInfo SwitchSlot = typeof(PlayerControllerB).GetMethod("SwitchToItemSlot", BindingFlags.Instance | BindingFlags.NonPublic);
        private readonly TextWriter output;
        /// <summary>
        /// Network object id to name, as last reported; Watch compares the spawn manager against it
        /// to print arrivals and removals.
        /// </summary>
        private readonly Dictionary<ulong, string> spawned = new Dictionary<ulong, string>();
        /// <summary>
        /// How many entries of each source's played list have already been printed, so each clip is
        /// printed once.
        /// </summary>
        private readonly Dictionary<AudioSource, int> heard = new Dictionary<AudioSource, int>();
        /// <summary>
        /// Last printed phase of each creature, so that a phase is printed only when it changes.
        /// </summary>
        private readonly Dictionary<GollumActor, RingEncounterState> phases = new Dictionary<GollumActor, RingEncounterState>();
        /// <summary>
        /// lastHealth is the health last printed. hitId is pre-incremented, so the first Hit passes
        /// id 1 and every later hit gets a new id.
        /// </summary>
        private int lastHealth, hitId;
        /// <summary>
        /// Only used on a client. Spawn pre-increments it, so in the client constructor the host's
        /// player gets id 1, the local player 2 and the enemy 3.
        /// </summary>
        private ulong hostObjectId;
        public NetworkManager Network { get; }
        public StartOfRound Round { get; }
        public PlayerControllerB Player { get; }
        public EnemyAI Enemy { get; }

        /// <summary>As a client (another local client id), the host's player stands in slot 0 and this peer's in the slot of its id.</summary>
        public GameHost(TextWriter output, ulong localClientId = NetworkManager.ServerClientId)
        {
            this.output = output;
            // The plug-in is loaded before the session or any part of the round exists.
            Chainloader.Load(typeof(Plugin));
            Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            if (localClientId == NetworkManager.ServerClientId) Network.StartHost(); else Network.StartClient(localClientId);
            var world = new GameObject("Runde");
            var ground = new GameObject("Boden") { layer = 8 };
            ground.transform.SetParent(world.transform);
            var box = ground.AddComponent<BoxCollider>();
            // A 200 by 1 by 200 box centred at y -0.5 has its top face at y 0. Move's downward ray
            // therefore lands at y 0 anywhere within ±100 on x and z.
            box.size = new Vector3(200f, 1f, 200f); box.center = new Vector3(0f, -0.5f, 0f);
            // The round must exist before AddPlayer, which appends to its allPlayerScripts.
            Round = world.AddComponent<StartOfRound>();
            Round.collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders");
            // The ship node stays at the world origin, and Move measures the in-ship distance from
            // it.
            Round.middleOfShipNode = new GameObject("Schiffsmitte").transform;
            world.AddComponent<RoundManager>();
            world.AddComponent<TimeOfDay>();
            // As a client, the host's player at (-2, 0, 1) is added first, so it comes before the
            // local player in allPlayerScripts.
            if (localClientId != NetworkManager.ServerClientId) AddPlayer(0, NetworkManager.ServerClientId, new Vector3(-2f, 0f, 1f));
            Player = AddPlayer((int)localClientId, localClientId, new Vector3(0f, 0f, 1f));
            Round.localPlayerController = Player;
            world.AddComponent<GameNetworkManager>().localPlayerController = Player;
            var enemyObject = new GameObject("Feind") { layer = 19 };
            // The enemy stands 10 units in front of the player at z 11 and faces -z, so it looks
            // straight toward the player.
            enemyObject.transform.SetPositionAndRotation(new Vector3(0f, 0f, 11f), Quaternion.LookRotation(-Vector3.forward));
            enemyObject.AddComponent<NetworkObject>();
            Enemy = enemyObject.AddComponent<EnemyAI>();
            // PlayerIsTargetable needs a player's isInsideFactory to differ from isOutside. New
            // players leave isInsideFactory false, so with isOutside true they can be targeted.
            Enemy.isOutside = true;
            Enemy.eye = Child(enemyObject.transform, "Auge", new Vector3(0f, 1.5f, 0f));
            // The enemy is always owned by the server, even when this peer is a client.
            Spawn(enemyObject, NetworkManager.ServerClientId);
            // Seeding health and the spawned ids here keeps Watch from reporting the setup itself.
            lastHealth = Player.health;
            foreach (var pair in Network.SpawnManager.SpawnedObjects) spawned[pair.Key] = pair.Value.name;
        }

        /// <summary>A player in the given slot, standing at the position and looking along +z.</summary>
        public PlayerControllerB AddPlayer(int slot, ulong clientId, Vector3 position)
        {
            var body = new GameObject("Spieler" + slot) { layer = 3 };
            body.transform.position = position;
            body.AddComponent<NetworkObject>();
            PlayerControllerB player = body.AddComponent<PlayerControllerB>();
            // playerClientId holds the slot and actualClientId the network client. The two differ
            // only when a caller passes different values.
            player.playerClientId = (ulong)slot; player.actualClientId = clientId;
            // The new player counts as in the ship until Move recomputes it from its distance to
            // the ship node.
            player.isPlayerControlled = true; player.isInHangarShipRoom = true;
            // The sight checks aim at this camera, 1.6 above the player's feet, and not at the
            // body.
            player.gameplayCamera = Child(body.transform, "Kamera", new Vector3(0f, 1.6f, 0f)).gameObject.AddComponent<Camera>();
            // Grab parents a picked-up ring to this holder.
            player.serverItemHolder = Child(body.transform, "Hand", new Vector3(0.2f, 1.2f, 0.3f));
            Child(body.transform, "Koerper", new Vector3(0f, 0.9f, 0f)).gameObject.AddComponent<MeshRenderer>();
            Spawn(body, clientId);
            // The array grows by one on each call; the ?? covers the first call, before the round
            // has any players.
            Round.allPlayerScripts = (Round.allPlayerScripts ?? new PlayerControllerB[0]).Append(player).ToArray();
            return player;
        }

        /// <summary>Spawns the object for its owner; on a client this plays the host's spawn, with the next id.</summary>
        public NetworkObject Spawn(GameObject obj, ulong owner)
        {
            var o = obj.GetComponent<NetworkObject>();
            // On a client, SpawnFromServer replays the host's spawn with the next id from
            // hostObjectId. On the host, Spawn assigns the id and ownership then moves to any
            // owner other than the server.
            if (!Network.IsServer) o.SpawnFromServer(++hostObjectId, owner);
            else { o.Spawn(); if (owner != NetworkManager.ServerClientId) o.ChangeOwnership(owner); }
            return o;
        }

        private static Transform Child(Transform parent, string name, Vector3 local)
        {
            var child = new GameObject(name).transform;
            // With worldPositionStays false, the child keeps local values, so the localPosition
            // set next is an offset from the parent.
            child.SetParent(parent, false);
            child.localPosition = local;
            return child;
        }

        /// <summary>
        /// The first creature found, or null when none exists; every action that uses it checks for
        /// null first.
        /// </summary>
        public GollumActor Creature => UnityEngine.Object.FindObjectsOfType<GollumActor>().FirstOrDefault();

        /// <summary>
        /// Rings that are no longer spawned are left out, so Grab and Status see only live ones.
        /// </summary>
        public CursedRingItem[] Rings => UnityEngine.Object.FindObjectsOfType<CursedRingItem>().Where(r => r.IsSpawned).ToArray();

        public void Wait(float seconds)
        {
            // The frame count is seconds / 0.02 rounded to the nearest whole number. A wait
            // shorter than half a frame, or a negative one, runs no frame at all.
            for (int i = 0; i < (int)Math.Round(seconds / FrameTime); i++)
            {
                FrameLoop.Step(FrameTime);
                // Watch runs after every step, so each report carries the time of the frame in
                // which the change happened.
                Watch();
            }
        }

        /// <summary>Prints the cues, spawns, creature phases and health changes of the last frame.</summary>
        private void Watch()
        {
            // Invariant culture keeps the decimal point a dot whatever the machine's locale.
            string at = "[" + Time.time.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " s] ";
            foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            {
                // A source not seen before gives a count of 0, so all of its clips are printed.
                heard.TryGetValue(source, out int count);
                foreach (AudioClip clip in source.played.Skip(count)) output.WriteLine(at + "Ton: " + clip.name);
                heard[source] = source.played.Count;
            }
            var now = Network.SpawnManager.SpawnedObjects;
            // The filter reads spawned, which this loop writes, so the new entries are gathered
            // into an array first.
            foreach (var pair in now.Where(p => !spawned.ContainsKey(p.Key)).ToArray())
                output.WriteLine(at + "Erschienen: " + (spawned[pair.Key] = pair.Value.name) + " #" + pair.Key);
            // Keys are copied to an array because removing from spawned while enumerating its keys
            // would throw.
            foreach (ulong id in spawned.Keys.Where(k => !now.ContainsKey(k)).ToArray())
            {
                output.WriteLine(at + "Verschwunden: " + spawned[id] + " #" + id);
                spawned.Remove(id);
            }
            // A destroyed creature compares equal to null through Unity's object equality, so its
            // entry is dropped rather than kept.
            foreach (GollumActor actor in phases.Keys.Where(a => a == null).ToArray()) phases.Remove(actor);
            foreach (GollumActor actor in UnityEngine.Object.FindObjectsOfType<GollumActor>())
                if (!phases.TryGetValue(actor, out RingEncounterState phase) || phase != actor.Phase)
                    output.WriteLine(at + "Gollum: " + (phases[actor] = actor.Phase));
            if (Player.health != lastHealth)
            {
                // The cause of death is appended only once the player is dead.
                output.WriteLine(at + "Leben: " + (lastHealth = Player.health) + (Player.isPlayerDead ? " (tot: " + Player.causeOfDeath + ")" : ""));
            }
        }

        /// <summary>Picks up the nearest free ring into the first empty slot and holds it.</summary>
        public string Grab()
        {
            // Only rings not already held count, and of those the nearest to the player by
            // straight-line distance is taken.
            CursedRingItem ring = Rings.Where(r => !r.isHeld).OrderBy(r => Vector3.Distance(r.transform.position, Player.transform.position)).FirstOrDefault();
            if (ring == null) return "Kein freier Ring in Reichweite.";
            // The index of the first empty slot, or -1 when all slots are full.
            int slot = Array.IndexOf(Player.ItemSlots, null);
            if (slot < 0) return "Kein freier Platz.";
            // The ring is marked as held and moved into the hand before the switch.
            // SwitchToItemSlot then puts it in the slot and makes it the held item, pocketing
            // whatever was held before.
            ring.playerHeldBy = Player; ring.isHeld = true;
            ring.transform.SetParent(Player.serverItemHolder, false);
            ring.transform.localPosition = Vector3.zero;
            SwitchSlot.Invoke(Player, new object[] { slot, ring });
            return "Ring #" + ring.NetworkObjectId + " in Platz " + slot + " genommen.";
        }

        public string Slot(int slot)
        {
            // With the default four slots, this accepts 0 to 3. The item-only slot cannot be
            // reached through this command.
            if (slot < 0 || slot >= Player.ItemSlots.Length) return "Platz 0 bis " + (Player.ItemSlots.Length - 1) + ".";
            // A null item only switches: the slot's content, which may be nothing, becomes the
            // held item.
            SwitchSlot.Invoke(Player, new object[] { slot, null });
            return "Platz " + slot + ": " + Name(Player.currentlyHeldObjectServer);
        }

        private GrabbableObject Held => Player.currentlyHeldObjectServer;

        public string Use()
        {
            if (Held == null) return "Nichts in der Hand.";
            // Both arguments are true, which stands for a button press that uses the item.
            Held.ItemActivate(true, true);
            return "Hauptaktion.";
        }

        public string Interact(bool right)
        {
            if (Held == null) return "Nichts in der Hand.";
            Held.ItemInteractLeftRight(right);
            return right ? "Zusatzaktion 2." : "Zusatzaktion 1.";
        }

        public string Jump()
        {
            // This only raises the round's jump event; the player's position does not change.
            Round.PlayerJumpEvent.Invoke(Player);
            return "Sprung.";
        }

        public string Move(float x, float z)
        {
            // The ray starts at height 50 and reaches 100 down, so it finds ground between y 50
            // and y -50. Trigger colliders are ignored, and a point beyond the ±100 ground, such
            // as move 150 0, has none.
            if (!Physics.Raycast(new Vector3(x, 50f, z), Vector3.down, out RaycastHit ground, 100f, Round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                return "Dort ist kein Boden.";
            Player.transform.position = ground.point;
            // Only the horizontal distance to the ship node counts. move 3 4 lands at distance 5
            // and is inside the ship, while move 4 4 lands at about 5.66 and is outside.
            Vector3 ship = Round.middleOfShipNode.position - ground.point; ship.y = 0f;
            Player.isInHangarShipRoom = ship.magnitude <= 5f;
            return "Spieler bei " + ground.point + (Player.isInHangarShipRoom ? " im Schiff." : " draussen.");
        }

        public string Hit(int force)
        {
            GollumActor creature = Creature;
            if (creature == null) return "Kein Gollum da.";
            // enemyHP is read right after the call, so the reply shows the HP after this hit.
            creature.HitEnemy(force, Player, true, ++hitId);
            return "Treffer mit Kraft " + force + "; Gollum-HP " + creature.enemyHP + ".";
        }

        public string Stun(float seconds)
        {
            GollumActor creature = Creature;
            if (creature == null) return "Kein Gollum da.";
            // The timer is set directly; nothing here counts it down.
            creature.stunNormalizedTimer = seconds;
            return "Gollum fuer " + seconds + " s betaeubt.";
        }

        public string Look()
        {
            Vector3 eye = Player.gameplayCamera.transform.position;
            // In the starting layout the enemy's eye is at (0, 1.5, 11) and the player's camera at
            // (0, 1.6, 1). That is about 10 units away and within 1 degree of straight ahead, well
            // inside a 45 degree angle and a range of 60, so all three checks succeed unless a
            // collider lies between them.
            return "Feind sieht: " + Name(Enemy.CheckLineOfSightForPlayer(45f, 60, -1)) +
                "; naechster: " + Name(Enemy.CheckLineOfSightForClosestPlayer(45f, 60, -1, 0f)) +
                "; Augenhoehe: " + (Enemy.CheckLineOfSightForPosition(eye, 45f, 60, -1f) ? "ja" : "nein");
        }

        public string Shop()
        {
            // Each registered shop item is listed on its own line with its price.
            return string.Join(Environment.NewLine, Items.ShopItems.Select(i => i.Item.itemName + ": " + i.Price + " Credits"));
        }

        public string Buy()
        {
            // Buy always delivers the last registered shop item; Last throws when no shop item is
            // registered.
            Item item = Items.ShopItems.Last().Item;
            // The delivery appears 1 unit along x and 0.3 above the ship node, and it is spawned
            // directly rather than through Spawn.
            GameObject delivery = UnityEngine.Object.Instantiate(item.spawnPrefab, Round.middleOfShipNode.position + new Vector3(1f, 0.3f, 0f), Quaternion.identity);
            delivery.GetComponent<NetworkObject>().Spawn();
            return "Geliefert: " + item.itemName + " #" + delivery.GetComponent<NetworkObject>().NetworkObjectId + ".";
        }

        public string Leave()
        {
            // Only the flag is set; anything that reacts to it does so in later frames.
            Round.shipIsLeaving = true;
            return "Das Schiff legt ab.";
        }

        public string Status()
        {
            GollumActor creature = Creature;
            return "Leben: " + Player.health + (Player.isPlayerDead ? " (tot)" : "") +
                "; Hand: " + string.Join(", ", Player.ItemSlots.Select((item, i) => i + "=" + Name(item) + (i == Player.currentItemSlot ? "*" : ""))) +
                "; Ringe: " + string.Join(", ", Rings.Select(r => "#" + r.NetworkObjectId + (r.isBeingUsed ? " getragen" : r.isHeld ? " gehalten" : " liegt"))) +
                "; Gollum: " + (creature == null ? "keiner" : creature.Phase + ", HP " + creature.enemyHP + ", Abstand " +
                Vector3.Distance(creature.transform.position, Player.transform.position).ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
        }

        private static string Name(UnityEngine.Object o)
        {
            // Null, including a destroyed object, gives niemand. An item shows its item name; any
            // other object shows its object name.
            return o == null ? "niemand" : o is GrabbableObject item ? item.itemProperties.itemName : o.name;
        }
    }
}
