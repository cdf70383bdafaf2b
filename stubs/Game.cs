// Stand-in for the host game's own types (its Assembly-CSharp): players, items, enemies and the
// round's singletons, with only the members that the plug-in and its console host use. The
// enemy sight checks are computed from range, view angle and Linecast and are never inlined, so
// that Harmony can patch them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId, actualClientId;
        public int health = 100;
        public bool isPlayerControlled, isPlayerDead, isGrabbingObjectAnimation, inSpecialInteractAnimation, inTerminalMenu, isClimbingLadder, twoHanded;
        public bool isInHangarShipRoom, isInsideFactory;
        public CauseOfDeath causeOfDeath;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot, currentlyHeldObjectServer;
        public int currentItemSlot;
        public Camera gameplayCamera;
        public Transform serverItemHolder;

        /// <summary>
        /// hasDamageSFX and callRPC are ignored in this stub, and a fatal hit only sets the death
        /// flags. In the game, damage also plays the hurt sound when asked, is sent to the other
        /// peers, and a fatal hit runs the full kill routine.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (isPlayerDead || damageNumber <= 0) return;
            health = Math.Max(0, health - damageNumber);
            if (health == 0) { isPlayerDead = true; this.causeOfDeath = causeOfDeath; }
        }

        /// <summary>Drops the held item at the player's feet.</summary>
        public void DiscardHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            int slot = Array.IndexOf(ItemSlots, item);
            if (slot >= 0) ItemSlots[slot] = null;
            if (ItemOnlySlot == item) ItemOnlySlot = null;
            currentlyHeldObjectServer = null;
            item.playerHeldBy = null; item.isHeld = false; item.isPocketed = false;
            item.transform.SetParent(null);
            item.transform.position = transform.position;
            item.EnableItemMeshes(true);
        }

        /// <summary>Slot 50 is the item-only slot. The item left in hand is pocketed.</summary>
        private void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            if (currentlyHeldObjectServer != null) { currentlyHeldObjectServer.isPocketed = true; currentlyHeldObjectServer.EnableItemMeshes(false); }
            currentItemSlot = slot;
            currentlyHeldObjectServer = slot < ItemSlots.Length ? ItemSlots[slot] : ItemOnlySlot;
            if (currentlyHeldObjectServer != null) { currentlyHeldObjectServer.isPocketed = false; currentlyHeldObjectServer.EnableItemMeshes(true); }
        }

        /// <summary>On the host the switch is already made; there is no other peer to tell.</summary>
        private void SwitchToSlotServerRpc(int slot) { }
    }
}

public enum CauseOfDeath { Unknown, Mauling }
public enum LevelWeatherType { None, Foggy }
public sealed class EnemyBehaviourState { }

public sealed class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public float weight, verticalOffset;
    public bool itemSpawnsOnGround, canBeGrabbedBeforeGameStart, twoHanded, requiresBattery, automaticallySetUsingPower;
    public bool syncUseFunction, syncInteractLRFunction, holdButtonUse, isScrap;
    public int creditsWorth;
    public AudioClip grabSFX, dropSFX;
    public string[] toolTips;
    public Vector3 positionOffset, rotationOffset;
}

public sealed class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool canDie, canSeeThroughFog;
    public float PowerLevel;
    public AudioClip hitBodySFX;
}

public sealed class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange, maxRange;
    public bool requiresLineOfSight;
}

public sealed class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
    public bool alwaysAllowHitting, onlyCollideWhenGrounded;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable, grabbableToEnemies, isHeld, isPocketed, isBeingUsed;
    public Rigidbody propBody;
    public Collider[] propColliders;
    public MeshRenderer mainObjectRenderer;
    public Vector3 originalScale;
    public PlayerControllerB playerHeldBy;

    public virtual void Update() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void ItemInteractLeftRight(bool right) { }

    public void EnableItemMeshes(bool enable)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>()) r.enabled = enable;
    }
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public NetworkObject thisNetworkObject;
    public NavMeshPath path1;
    public int agentMask, enemyHP, currentOwnershipOnThisClient, stunnedIndefinitely, thisEnemyIndex;
    public bool removedPowerLevel, ventAnimationFinished, movingTowardsTargetPlayer, moveTowardsDestination;
    public bool isOutside, inSpecialAnimation, isEnemyDead;
    public float exitVentAnimationTime, stunNormalizedTimer, postStunInvincibilityTimer, timeSinceSpawn, mostOptimalDistance;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public MeshRenderer[] meshRenderers;
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public Transform eye;
    public AudioSource creatureVoice, creatureSFX;
    public PlayerControllerB targetPlayer, inSpecialAnimationWithPlayer;
    public Vector3 serverPosition;

    public virtual void Start() { }
    public virtual void Update() { }
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }
    /// <summary>
    /// This stub only sets the flag and ignores destroy, so the enemy stays spawned; in the game, a
    /// destroy argument of true removes the enemy's object.
    /// </summary>
    public virtual void KillEnemy(bool destroy = false) { isEnemyDead = true; }

    /// <summary>A living, controlled player on this enemy's side of the facility wall; the fourth flag changes nothing here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool fromSightCheck = false)
    {
        return playerScript != null && playerScript.isPlayerControlled && !playerScript.isPlayerDead &&
            !(cannotBeInShip && playerScript.isInHangarShipRoom) && (overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside);
    }

    private bool Sees(Vector3 target, float width, float range, float proximity, Transform eyeObject = null)
    {
        Transform from = eyeObject != null ? eyeObject : eye != null ? eye : transform;
        Vector3 offset = target - from.position;
        return offset.magnitude < range && (Vector3.Angle(from.forward, offset) < width || offset.magnitude < proximity) &&
            !Physics.Linecast(from.position, target, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    private IEnumerable<PlayerControllerB> Seen(float width, float range, float proximity, Transform eyeObject = null)
    {
        return StartOfRound.Instance.allPlayerScripts.Where(p => PlayerIsTargetable(p) && Sees(p.gameplayCamera.transform.position, width, range, proximity, eyeObject));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        return Seen(width, range, proximityAwareness).FirstOrDefault();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1, float bufferDistance = 0f)
    {
        return Seen(width, range, proximityAwareness).OrderBy(p => Vector3.Distance(transform.position, p.transform.position)).FirstOrDefault();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f)
    {
        return Sees(objectPosition, width, range, proximityAwareness);
    }

    /// <summary>Null when nobody is in sight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB[] GetAllPlayersInLineOfSight(float width = 45f, int range = 60, Transform eyeObject = null, float proximityCheck = -1f)
    {
        PlayerControllerB[] seen = Seen(width, range, proximityCheck, eyeObject).ToArray();
        return seen.Length > 0 ? seen : null;
    }
}

public sealed class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts;
    public PlayerControllerB localPlayerController;
    public Transform middleOfShipNode;
    public bool shipIsLeaving, firingPlayersCutsceneRunning;
    public int collidersAndRoomMaskAndDefault;
    public UnityEvent<PlayerControllerB> PlayerJumpEvent = new UnityEvent<PlayerControllerB>();

    private void Awake() { Instance = this; }
    public override void OnDestroy() { if (Instance == this) Instance = null; }
}

public sealed class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public int numberOfEnemiesInScene;

    private void Awake() { Instance = this; }
}

public sealed class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake() { Instance = this; }
}

public sealed class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public LevelWeatherType currentLevelWeather;

    private void Awake() { Instance = this; }
}
