/*
 * Gives each test a fresh host: Start writes the config file the plug-in reads, builds a GameHost
 * and runs its first frame, and Dispose deletes the file and destroys every root object. In
 * between, helpers act for players and clients: Wear picks up and puts on a ring, Remote adds a
 * connected client with its own ring, FromClient encodes and delivers packets on the plug-in's
 * channel, and SentTo decodes what the host sent. Logged and Heard read console output and cue
 * lines. Tests run one at a time because they share the console, the config file and the scene.
 */
using System;
using System.IO;
using System.Linq;
using CursedRingPrototype.Example;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CursedRingPrototype.Tests
{
    /// <summary>Loads the plug-in into a fresh round for each test and tears it all down after.</summary>
    public abstract class HostTest : IDisposable
    {
        private const string Channel = "ZenbeTia.MeinSchatz.v2";
        private static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", "zenbetia.meinschatz.cfg");
        protected readonly StringWriter Output = new StringWriter();
        protected GameHost Host;

        /// <summary>Runs the first frame too, in which RingNet registers and the free ring arrives.</summary>
        protected void Start(string config = null, ulong localClientId = NetworkManager.ServerClientId)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // A config of null becomes an empty file, so settings from an earlier test never carry
            // over.
            File.WriteAllText(ConfigPath, config ?? "");
            Host = new GameHost(Output, localClientId);
            Host.Wait(GameHost.FrameTime);
        }

        protected CursedRingItem Wear()
        {
            Host.Grab();
            Host.Use();
            Host.Wait(0.1f);
            return (CursedRingItem)Host.Player.currentlyHeldObjectServer;
        }

        /// <summary>What the plug-in logged to the console while the action ran.</summary>
        protected static string Logged(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            // The finally restores the console even if the action throws, so later tests still log
            // normally.
            try { action(); } finally { Console.SetOut(console); }
            return log.ToString();
        }

        protected bool Heard(string cue) { return Output.ToString().Contains("Ton: " + cue); }

        /// <summary>A joined client's player in the given slot, holding a freshly bought ring that the client owns.</summary>
        protected PlayerControllerB Remote(int slot, out CursedRingItem ring)
        {
            Host.Network.ConnectedClientsIds.Add((ulong)slot);
            PlayerControllerB remote = Host.AddPlayer(slot, (ulong)slot, new Vector3(slot * 2f, 0f, 1f));
            Host.Buy();
            ring = Host.Rings.Last();
            // The ring goes to the client whose id equals the slot number and is put straight into
            // the player's hand and slot 0, without a grab.
            ring.NetworkObject.ChangeOwnership((ulong)slot);
            ring.playerHeldBy = remote; ring.isHeld = true;
            remote.ItemSlots[0] = remote.currentlyHeldObjectServer = ring;
            return remote;
        }

        internal void FromClient(ulong client, RingPacket packet)
        {
            using (FastBufferWriter writer = packet.Write()) FromClient(client, writer.ToArray());
        }

        protected void FromClient(ulong client, byte[] data) { Host.Network.CustomMessagingManager.Deliver(client, Channel, data); }

        internal RingPacket[] SentTo(ulong client)
        {
            return Host.Network.CustomMessagingManager.Sent.Where(m => m.ClientId == client)
                .Select(m => RingPacket.Read(new FastBufferReader(m.Data, Allocator.Temp))).ToArray();
        }

        public void Dispose()
        {
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            // Destroying only root objects takes their children with them, so the next test starts
            // from an empty scene.
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
        }
    }
}
