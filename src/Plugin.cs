/*
 * Builds and registers a buyable ring item and a creature as network prefabs when the plugin
 * loads, then applies the assembly's Harmony patches. Awake binds every config entry before
 * BuildPrefabs runs, because the item price and the agent speed are read from those entries there.
 * RingAudio loads optional WAV cues from an audio folder beside the plugin DLL and plays them as
 * short-lived positional sounds. NativeRingInventory drops the ring for its local owner: it
 * switches to the ring's slot through reflection, then uses the player's normal discard, and
 * refuses whenever the player is busy or the switch doesn't take.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CursedRingPrototype
{
    [BepInPlugin("zenbetia.meinschatz", "Mein Schatz", "0.2.0")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static handles set in Awake and read through Plugin by the other classes here, so they
        /// are null until Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;
        /// <summary>
        /// Created once in BuildPrefabs and kept for the lifetime of the plugin.
        /// </summary>
        internal static GameObject RingPrefab;
        internal static GameObject CreaturePrefab;
        /// <summary>
        /// ShopPrice is clamped to at least 0 when used in BuildPrefabs, and CreatureSpeed is
        /// clamped to 1–8.
        /// </summary>
        internal static ConfigEntry<float> CreatureSpeed;
        internal static ConfigEntry<int> Damage;
        internal static ConfigEntry<int> ShopPrice;
        internal static ConfigEntry<bool> ShipDelivery;
        internal static ConfigEntry<int> WearDamage;
        internal static ConfigEntry<float> WearInterval;
        internal static ConfigEntry<bool> WearCanKill;
        /// <summary>
        /// Kept so OnDestroy can remove only the patches registered under this instance's id.
        /// </summary>
        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            CreatureSpeed = Config.Bind("Comedy", "GollumSpeed", 3.8f, "Laufgeschwindigkeit des Ringjaegers.");
            Damage = Config.Bind("Comedy", "ClingDamage", 3, "Schaden pro Klammerimpuls. Laesst mindestens 1 HP uebrig; 0 fuer reine Comedy.");
            ShopPrice = Config.Bind("Ring", "ShopPrice", 10, "Ringpreis im Terminal-Shop.");
            ShipDelivery = Config.Bind("Ring", "FirstRoundRing", true, "Beim ersten Einsatz einer Lobby einen kostenlosen Ring auf den Schiffsboden legen.");
            WearDamage = Config.Bind("Ring", "WearDamage", 1, "Lebenspunkteverlust pro Zehrungsimpuls beim Tragen (0 bis 10). Host entscheidet.");
            WearInterval = Config.Bind("Ring", "WearDamageInterval", 2f, "Sekunden zwischen Zehrungsimpulsen (0.5 bis 30). Host entscheidet.");
            WearCanKill = Config.Bind("Ring", "WearDrainCanKill", true, "Die langsame Ringzehrung darf toedlich sein. False laesst mindestens 1 HP uebrig.");
            // Must follow the Bind calls, since BuildPrefabs reads ShopPrice and CreatureSpeed.
            BuildPrefabs();
            // Attached to the plugin's own GameObject, so these components live as long as the
            // plugin does.
            gameObject.AddComponent<RingNet>();
            gameObject.AddComponent<RingWearEffects>();
            harmony = new Harmony("zenbetia.meinschatz");
            harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("Mein Schatz 0.2.0: Unsichtbarkeit, Lebenszehrung und Gollum registriert.");
        }

        private void OnDestroy()
        {
            RingWearEffects.ClearAll();
            // The null-conditional covers the case where Awake failed before harmony was assigned.
            harmony?.UnpatchAll(harmony.Id);
        }

        private static void BuildPrefabs()
        {
            // The fixed prefab name is what lets host and clients match this prefab, which is why
            // the log at the end asks for the same mod version on both sides.
            RingPrefab = NetworkPrefabs.CreateNetworkPrefab("ZenbeTia.MeinSchatz.Ring.v1");
            RingPrefab.layer = 6;
            RingPrefab.tag = "PhysicsProp";
            var model = RingVisualFactory.CreateRing(RingPrefab.transform);
            var clink = RingPrefab.AddComponent<AudioSource>();
            clink.playOnAwake = false;
            clink.spatialBlend = 1f; clink.maxDistance = 15f;

            var rb = RingPrefab.AddComponent<Rigidbody>();
            // Kinematic and gravity-free, so the physics simulation never moves the ring on its
            // own.
            rb.isKinematic = true; rb.useGravity = false;
            var col = RingPrefab.AddComponent<BoxCollider>();
            col.size = new Vector3(0.27f, 0.12f, 0.27f);
            col.center = new Vector3(0f, 0.04f, 0f);

            var item = ScriptableObject.CreateInstance<Item>();
            item.name = "ZenbeTia.MeinSchatz.Ring.Asset";
            item.itemName = "Der Eine Ring";
            item.spawnPrefab = RingPrefab;
            item.weight = 1.01f;
            item.itemSpawnsOnGround = true;
            item.canBeGrabbedBeforeGameStart = true;
            item.twoHanded = false;
            item.requiresBattery = false;
            item.automaticallySetUsingPower = false;
            item.syncUseFunction = false;
            item.syncInteractLRFunction = false;
            item.holdButtonUse = false;
            item.isScrap = false;
            // A negative configured price becomes 0, for example -5 → 0; the same clamp is applied
            // when registering the shop item.
            item.creditsWorth = Math.Max(0, ShopPrice.Value);
            // Grab and drop share one generated clip.
            item.grabSFX = MetalSound();
            item.dropSFX = item.grabSFX;
            item.toolTips = new[] { "Ring an/aus : Hauptaktion", "Abschuetteln : Zusatzaktion 1 / springen", "Ring ueberlassen : Zusatzaktion 2" };
            item.positionOffset = new Vector3(0.04f, 0.03f, 0.08f);
            item.rotationOffset = new Vector3(0f, 0f, 0f);
            item.verticalOffset = 0.06f;
            // Wires the item asset, rigidbody and collider into the grabbable component that the
            // game uses for this prop.
            var ringItem = RingPrefab.AddComponent<CursedRingItem>();
            ringItem.itemProperties = item;
            ringItem.grabbable = true;
            ringItem.grabbableToEnemies = true;
            ringItem.propBody = rb;
            ringItem.propColliders = new Collider[] { col };
            // Uses the first MeshRenderer under the generated model as the main renderer.
            ringItem.mainObjectRenderer = model.GetComponentInChildren<MeshRenderer>();
            ringItem.originalScale = Vector3.one;

            // A child trigger box 0.3 units wide, raised 0.1 above the ring, carries the scan
            // text.
            var node = new GameObject("ScanNode") { layer = 22 };
            node.transform.SetParent(RingPrefab.transform, false);
            node.transform.localPosition = Vector3.up * 0.1f;
            var trigger = node.AddComponent<BoxCollider>(); trigger.isTrigger = true;
            trigger.size = Vector3.one * 0.3f;
            var scanNode = node.AddComponent<ScanNodeProperties>();
            scanNode.headerText = "Der Eine Ring"; scanNode.subText = "Unsichtbar. Zehrt beim Tragen an deinem Leben."; scanNode.nodeType = 0; scanNode.minRange = 0; scanNode.maxRange = 20; scanNode.requiresLineOfSight = true;

            Items.RegisterShopItem(item, Math.Max(0, ShopPrice.Value));

            CreaturePrefab = NetworkPrefabs.CreateNetworkPrefab("ZenbeTia.MeinSchatz.Gollum.v1");
            CreaturePrefab.layer = 19;
            RingVisualFactory.CreateGollum(CreaturePrefab.transform);

            // The agent is disabled on the prefab. Its speed is clamped, so a configured 12
            // becomes 8 and 0.5 becomes 1.
            var agent = CreaturePrefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
            agent.enabled = false;
            agent.radius = 0.24f; agent.height = 1.15f; agent.speed = Mathf.Clamp(CreatureSpeed.Value, 1f, 8f);
            agent.acceleration = 16f; agent.angularSpeed = 360f; agent.stoppingDistance = 1.1f;
            var actor = CreaturePrefab.AddComponent<GollumActor>();
            actor.agent = agent;
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.enemyName = "Gollum";
            type.enemyPrefab = CreaturePrefab;
            type.canDie = true;
            type.PowerLevel = 0f;
            actor.enemyType = type;
            actor.enemyHP = 3;

            // The hitbox sits on its own child as a trigger capsule, and EnemyAICollisionDetect
            // routes hits back to the actor through mainScript.
            var hitRoot = new GameObject("GollumHitbox") { layer = 19 };
            hitRoot.transform.SetParent(CreaturePrefab.transform, false);
            var hit = hitRoot.AddComponent<CapsuleCollider>();
            hit.isTrigger = true;
            hit.radius = 0.3f; hit.height = 1.25f; hit.center = Vector3.up * 0.65f;
            var detect = hitRoot.AddComponent<EnemyAICollisionDetect>();
            detect.mainScript = actor;
            detect.alwaysAllowHitting = true;
            detect.onlyCollideWhenGrounded = false;

            Log.LogInfo("Stabile Ring-/Gollum-Prefabs erstellt; beide Seiten brauchen dieselbe Modversion.");
        }

        private static AudioClip MetalSound()
        {
            // 4410 samples at 22050 Hz gives 0.2 s. The envelope exp(-30t) falls to about exp(-6)
            // ≈ 0.0025 by the end, and the two sines at 1900 and 3713 Hz keep the peak at or below
            // 0.18.
            float[] d = new float[4410];
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / 22050f;
                d[i] = Mathf.Exp(-t * 30f) * (Mathf.Sin(t * 1900f * Mathf.PI * 2f) * 0.12f + Mathf.Sin(t * 3713f * Mathf.PI * 2f) * 0.06f);
            }
            var clip = AudioClip.Create("RingClink", d.Length, 1, 22050, false);
            clip.SetData(d, 0);
            return clip;
        }
    }

    internal static class RingAudio
    {
        /// <summary>
        /// The index is the cue number, in the order of names in Initialize: 0 is warning and 4 is
        /// hit.
        /// </summary>
        private static readonly AudioClip[] clips = new AudioClip[5];

        internal static void Initialize()
        {
            // Resolves the folder of the plugin DLL, so Plugin.Instance must already be set.
            string directory = Path.GetDirectoryName(Plugin.Instance.Info.Location);
            string[] names = { "warning", "pounce", "cling", "stolen", "hit" };
            for (int i = 0; i < names.Length; i++)
            {
                // Each file loads on its own. A failure only logs and leaves that slot null, and
                // Play then ignores that cue.
                try { clips[i] = ReadWave(Path.Combine(directory, "audio", names[i] + ".wav")); }
                catch (Exception e) { Plugin.Log.LogWarning("Gollum-Ton nicht geladen: " + names[i] + ": " + e.Message); }
            }
        }

        internal static void Play(int cue, Vector3 position)
        {
            // Out-of-range or unloaded cues are silently skipped.
            if (cue < 0 || cue >= clips.Length || clips[cue] == null) return;
            // Each call gets its own temporary GameObject, destroyed 0.25 s after the clip ends,
            // so overlapping cues never cut each other off.
            var voice = new GameObject("GollumStimme") { transform = { position = position } };
            var source = voice.AddComponent<AudioSource>();
            source.spatialBlend = 1f; source.minDistance = 2f; source.maxDistance = 24f;
            source.volume = 0.8f; source.playOnAwake = false;
            source.PlayOneShot(clips[cue]);
            UnityEngine.Object.Destroy(voice, clips[cue].length + 0.25f);
        }

        private static AudioClip ReadWave(string path)
        {
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                string Four() { return new string(r.ReadChars(4)); }
                if (Four() != "RIFF") throw new InvalidDataException("Kein RIFF");
                // Skips the RIFF size field and relies on the chunk walk below instead.
                r.ReadInt32(); if (Four() != "WAVE") throw new InvalidDataException("Kein WAV");
                // These defaults apply if no fmt chunk is present, but data is still required.
                int rate = 44100, channels = 1, bits = 16, format = 1; byte[] data = null;
                // Walks chunks as long as a full 8-byte header (id plus length) remains.
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = Four(); int len = r.ReadInt32(); long next = r.BaseStream.Position + len;
                    // Rejects negative lengths and chunks that would run past the end of the file.
                    if (len < 0 || next > r.BaseStream.Length) throw new InvalidDataException("WAV-Laenge");
                    // Reads format, channels and rate, skips byte rate and block align, then reads
                    // bits per sample.
                    if (id == "fmt ") { format = r.ReadInt16(); channels = r.ReadInt16(); rate = r.ReadInt32(); r.ReadInt32(); r.ReadInt16(); bits = r.ReadInt16(); }
                    if (id == "data") data = r.ReadBytes(len);
                    // Chunks are padded to even size, so len 5 skips 6 bytes. Math.Min stops the
                    // position at the stream end, which ends the loop.
                    r.BaseStream.Position = Math.Min(r.BaseStream.Length, next + (len & 1));
                }
                // Accepts only uncompressed 16-bit PCM, mono or stereo, between 8 and 96 kHz.
                if (data == null || format != 1 || bits != 16 || channels < 1 || channels > 2 || rate < 8000 || rate > 96000)
                    throw new InvalidDataException("PCM16 erwartet");
                var samples = new float[data.Length / 2];
                // Maps int16 to [-1, 1): -32768 → -1.0 and 16384 → 0.5.
                for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
                // The clip length counts frames per channel, so 88200 interleaved stereo samples
                // become 44100 frames.
                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples.Length / channels, channels, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
        }
    }

    internal static class NativeRingInventory
    {
        /// <summary>
        /// Looked up once by exact signature. If either lookup fails the field stays null, and
        /// TryDropRing then refuses any drop that needs a slot switch.
        /// </summary>
        private static readonly MethodInfo Select = typeof(PlayerControllerB).GetMethod("SwitchToItemSlot", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int), typeof(GrabbableObject) }, null);
        private static readonly MethodInfo Sync = typeof(PlayerControllerB).GetMethod("SwitchToSlotServerRpc", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);

        internal static bool TryDropRing(PlayerControllerB player, GrabbableObject ring)
        {
            // Only the owning, living, controlling player may drop a ring they hold, and not while
            // grabbing, in a special interaction, in the terminal or on a ladder.
            if (player == null || ring == null || !player.IsOwner || !player.isPlayerControlled || player.isPlayerDead || ring.playerHeldBy != player || player.isGrabbingObjectAnimation || player.inSpecialInteractAnimation || player.inTerminalMenu || player.isClimbingLadder) return false;
            // A ring found only in ItemOnlySlot is addressed as slot 50. A ring found in neither
            // place fails.
            int slot = player.ItemSlots == null ? -1 : Array.IndexOf(player.ItemSlots, ring); if (slot < 0 && player.ItemOnlySlot == ring) slot = 50; if (slot < 0) return false;
            try
            {
                if (player.currentItemSlot != slot)
                {
                    if (player.twoHanded || Select == null || Sync == null) return false;
                    // Switches locally, then sends the same slot through the server RPC.
                    Select.Invoke(player, new object[] { slot, null }); Sync.Invoke(player, new object[] { slot });
                }
                // Re-checks after the switch, so DiscardHeldObject only runs while the ring itself
                // is held. If the switch didn't take, the method returns false rather than
                // dropping another item.
                if (player.currentItemSlot != slot || player.currentlyHeldObjectServer != ring || ring.playerHeldBy != player) return false;
                player.DiscardHeldObject();
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Ring konnte nicht normal abgelegt werden; kein anderes Item wird fallengelassen: " + e.Message); return false; }
        }
    }
}
