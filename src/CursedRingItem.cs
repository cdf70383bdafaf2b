/*
 * Implements a grabbable ring that its owner toggles on and off and, while it is worn, uses to
 * send shake or surrender requests. Each request goes to RingNet; nothing here changes state
 * directly. Update reads the Wearing flag each frame and swaps the item's own visual for a small
 * ring attached to the holder's item holder, then destroys that ring when wearing stops or the
 * holder is gone.
 */
using UnityEngine;

namespace CursedRingPrototype
{
    public sealed class CursedRingItem : GrabbableObject
    {
        /// <summary>
        /// Nothing in this class assigns Wearing; Update only mirrors it into isBeingUsed, the item
        /// visuals and the finger ring.
        /// </summary>
        internal bool Wearing;
        /// <summary>
        /// This is one shared cooldown: a toggle blocks input for 0.4 s, a shake or surrender for
        /// 0.5 s, and AiCanUse reports the same gate.
        /// </summary>
        private float nextInput;
        private GameObject fingerRing;
        /// <summary>
        /// Holds the last Wearing value applied to the visuals, so the meshes are toggled only when
        /// it changes, not every frame.
        /// </summary>
        private bool visualWearing;

        public bool AiSafeToTest => false;
        public bool AiCanUse => Time.time >= nextInput;

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (!buttonDown || !IsOwner || playerHeldBy == null || playerHeldBy.isPlayerDead || Time.time < nextInput) return;
            nextInput = Time.time + 0.4f;
            RingNet.Request(this, RingMessage.Toggle);
        }

        public override void ItemInteractLeftRight(bool right)
        {
            if (!IsOwner || !Wearing || playerHeldBy == null || Time.time < nextInput) return;
            nextInput = Time.time + 0.5f;
            RingNet.Request(this, right ? RingMessage.Surrender : RingMessage.Shake);
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            RingNet.RingSpawned(this);
        }

        public override void OnNetworkDespawn()
        {
            RingNet.RingDespawned(this);
            base.OnNetworkDespawn();
        }

        public override void Update()
        {
            base.Update();
            if (!IsSpawned) return;
            isBeingUsed = Wearing;
            if (visualWearing != Wearing)
            {
                Transform ringVisual = transform.Find("RingVisual");
                if (ringVisual != null) ringVisual.gameObject.SetActive(!Wearing);
                visualWearing = Wearing;
                // Taking the ring off restores the item meshes only if the item is not pocketed.
                if (!Wearing) EnableItemMeshes(!isPocketed);
            }
            if (Wearing && playerHeldBy != null)
            {
                if (fingerRing == null)
                {
                    fingerRing = RingVisualFactory.CreateRing(playerHeldBy.serverItemHolder);
                    fingerRing.name = "DerEineRing_Angezogen";
                    fingerRing.transform.localScale = Vector3.one * 0.24f;
                    fingerRing.transform.localPosition = new Vector3(0.018f, -0.03f, 0.015f);
                }
            }
            else if (fingerRing != null)
            {
                Destroy(fingerRing);
                fingerRing = null;
            }
        }

        private void OnDisable()
        {
            // Update stops running once the item is disabled and so can no longer clean up, which
            // is why the finger ring is destroyed here.
            if (fingerRing != null) Destroy(fingerRing);
        }
    }
}
