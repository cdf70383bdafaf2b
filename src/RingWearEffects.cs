using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace CursedRingPrototype
{
    /// <summary>
    /// Hides the bodies of other players while they wear a ring. Who is invisible is always read
    /// from RingNet, so there is no second record of it that could drift.
    /// </summary>
    public sealed class RingWearEffects : MonoBehaviour
    {
        /// <summary>
        /// Only the renderers hidden here, so showing a player again never turns on one that was
        /// already off.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, HashSet<Renderer>> hidden = new Dictionary<PlayerControllerB, HashSet<Renderer>>();

        internal static bool AnyInvisible => RingNet.Wearers().Length > 0;

        internal static bool IsInvisible(PlayerControllerB player) => RingNet.IsWearingRing(player);

        private void Update()
        {
            foreach (PlayerControllerB player in hidden.Keys.ToArray())
                if (!IsInvisible(player)) Show(player);
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            foreach (PlayerControllerB player in RingNet.Wearers())
            {
                if (player == local) continue;
                if (!hidden.TryGetValue(player, out HashSet<Renderer> off)) hidden[player] = off = new HashSet<Renderer>();
                // Checked every frame, so a renderer that appears while worn is hidden as well.
                foreach (Renderer r in player.GetComponentsInChildren<Renderer>())
                    if (r.enabled) { r.enabled = false; off.Add(r); }
            }
        }

        internal static void ClearAll()
        {
            foreach (PlayerControllerB player in hidden.Keys.ToArray()) Show(player);
        }

        private static void Show(PlayerControllerB player)
        {
            foreach (Renderer r in hidden[player]) if (r != null) r.enabled = true;
            hidden.Remove(player);
        }
    }
}
