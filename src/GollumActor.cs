/*
 * Drives a networked creature, built on EnemyAI, that chases a ring wearer, leaps at them and
 * clings to their chest. The server moves it through HostTick, passing the current wearer, and
 * branches on Phase. In Stalking it walks with a NavMeshAgent once EnsureNavMesh has placed one,
 * and otherwise steps along the floor using raycasts; Leaping arcs to the chest over LeapDuration
 * and Clinging holds it there. Clients don't simulate: ApplyPose hands them the server's pose and
 * phase, and Update eases toward it. All motion passes through MoveSafely's capsule cast, hits are
 * counted on the server, and Initialize is idempotent so every entry point can call it first
 * whatever the order of calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace CursedRingPrototype
{
    public sealed class GollumActor : EnemyAI
    {
        public ulong RingId;
        /// <summary>
        /// WearerSlot stays -1 until Bind assigns a wearer.
        /// </summary>
        public int Generation, WearerSlot = -1;
        public RingEncounterState Phase;
        /// <summary>
        /// Radius and Height size both the agent and the capsule in MoveSafely; LeapDuration is the
        /// number of seconds a leap takes to reach the chest.
        /// </summary>
        private const float Radius = 0.25f, Height = 1.2f, LeapDuration = 0.65f;
        /// <summary>
        /// Maps bone names to transforms and their rest rotations, filled once in Initialize, so
        /// Pose can rotate each bone relative to its rest.
        /// </summary>
        private readonly Dictionary<string, Joint> joints = new Dictionary<string, Joint>();
        private GameObject visual;
        private Vector3 visualRest;
        private Vector3 lastAnimatedPosition;
        private Vector3 receivedPosition, leapStart;
        private Quaternion receivedRotation;
        /// <summary>
        /// havePose stays false until a client receives its first pose, so that pose snaps into
        /// place instead of easing from the spawn point.
        /// </summary>
        private bool initialized, havePose, defeatSent;
        /// <summary>
        /// nextPath limits SetDestination to one call every 0.15 s; verticalSpeed is the fall speed
        /// that ApplyGravity carries from tick to tick.
        /// </summary>
        private float phaseStarted, nextPath, verticalSpeed;
        /// <summary>
        /// registered prevents a second entry in SpawnedEnemies; bound lets a repeated identical
        /// Bind be ignored.
        /// </summary>
        private bool registered, bound;
        /// <summary>
        /// Limits EnsureNavMesh to one probe per second. SetPhase resets it to 0 when entering
        /// Stalking or Recovering, so the next tick probes at once.
        /// </summary>
        private float nextNavProbe;
        private float gait;
        /// <summary>
        /// Each key packs the hitter and the hit ID; each value is the realtimeSinceStartup of the
        /// last hit counted for that key.
        /// </summary>
        private readonly Dictionary<long, float> recentHits = new Dictionary<long, float>();
        /// <summary>
        /// Reusable buffer for CapsuleCastNonAlloc; any hits beyond 16 are not reported, so they
        /// cannot shorten a move.
        /// </summary>
        private readonly RaycastHit[] castHits = new RaycastHit[16];

        /// <summary>
        /// Falls back to looking up the layers by name when no StartOfRound instance exists.
        /// </summary>
        private int WorldMask
        {
            get
            {
                StartOfRound round = StartOfRound.Instance;
                return round != null
                    ? round.collidersAndRoomMaskAndDefault
                    : LayerMask.GetMask("Default", "Room", "Colliders");
            }
        }

        private void Initialize()
        {
            if (initialized) return;
            initialized = true;
            thisNetworkObject = GetComponent<NetworkObject>();
            if(agent==null) agent=GetComponent<NavMeshAgent>();
            if(agent==null) agent=gameObject.AddComponent<NavMeshAgent>();
            // The agent starts disabled with updatePosition and updateRotation off, so it never
            // moves the transform itself: it only plans paths, and EnsureNavMesh enables it once
            // it finds navmesh nearby.
            agent.enabled=false; agent.radius=Radius; agent.height=Height;
            agent.baseOffset=0f; agent.acceleration=16f; agent.angularSpeed=440f;
            agent.stoppingDistance=1.1f; agent.updatePosition=false; agent.updateRotation=false;
            path1=new NavMeshPath();
            agentMask=-1; removedPowerLevel=true;
            enemyHP=Math.Max(1,enemyHP);
            ventAnimationFinished=true; exitVentAnimationTime=0f;
            stunNormalizedTimer=-1f; postStunInvincibilityTimer=-1f;
            currentOwnershipOnThisClient=IsServer?0:-1;
            movingTowardsTargetPlayer=false; moveTowardsDestination=false;
            if(enemyBehaviourStates==null) enemyBehaviourStates=new EnemyBehaviourState[0];
            Transform existing = transform.Find("GollumVisual");
            // Reuses an existing GollumVisual child if one is present, otherwise builds a new one.
            visual = existing != null ? existing.gameObject : RingVisualFactory.CreateGollum(transform);
            visualRest = visual.transform.localPosition;
            foreach (Transform joint in visual.GetComponentsInChildren<Transform>(true))
                if (!joints.ContainsKey(joint.name)) joints[joint.name] = new Joint { transform=joint, rest = joint.localRotation };
            meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
            skinnedMeshRenderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // The head bone serves as the eye when it exists; otherwise the root transform does.
            eye = joints.TryGetValue("head", out Joint head) ? head.transform : transform;
            if (creatureVoice==null) creatureVoice=gameObject.AddComponent<AudioSource>();
            creatureVoice.playOnAwake=false; creatureVoice.spatialBlend=1f; creatureVoice.rolloffMode=AudioRolloffMode.Linear;
            creatureVoice.minDistance=1.5f; creatureVoice.maxDistance=22f;
            // Without a separate SFX source, hit sounds play on the voice source.
            if(creatureSFX==null) creatureSFX=creatureVoice;
            // Seeding lastAnimatedPosition keeps Animate from computing a large speed on its first
            // frame.
            lastAnimatedPosition = receivedPosition = transform.position;
            receivedRotation = transform.rotation;
        }

        private void Enroll()
        {
            RoundManager round = RoundManager.Instance;
            // Waits until the object is spawned and registers it at most once.
            if (round == null || !IsSpawned || registered) return;
            if (!round.SpawnedEnemies.Contains(this)) round.SpawnedEnemies.Add(this);
            thisEnemyIndex = round.numberOfEnemiesInScene++;
            registered = true;
        }

        private void Unenroll()
        {
            RoundManager round = RoundManager.Instance;
            if (round != null && round.SpawnedEnemies != null) round.SpawnedEnemies.Remove(this);
            registered = false;
        }

        /// <summary>
        /// Clients never run the agent, because only the server moves the creature.
        /// </summary>
        public override void Start() { Initialize(); Enroll(); if(!IsServer && agent.enabled) agent.enabled=false; }
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Initialize(); Enroll();
            currentOwnershipOnThisClient=IsServer?0:-1;
            RingNet.ActorSpawned(this);
        }
        public override void OnNetworkDespawn()
        {
            Unenroll();
            if (agent != null) agent.enabled = false;
            RingNet.ActorDespawned(this);
            base.OnNetworkDespawn();
        }
        public override void OnDestroy()
        {
            Unenroll(); removedPowerLevel=true; inSpecialAnimationWithPlayer=null; inSpecialAnimation=false;
            // base.OnDestroy may throw a NullReferenceException when no RoundManager exists; only
            // that case is swallowed, and any other exception still propagates.
            try { base.OnDestroy(); }
            // Harmless isolated construction test: no round manager instance exists.
            catch (NullReferenceException) when (RoundManager.Instance == null) { }
        }
        public void Bind(ulong ring, int generation, int wearer)
        {
            Initialize();
            // Binding again with the same ring, generation and wearer is ignored, so the phase and
            // hit record are not reset.
            if (bound && RingId == ring && Generation == generation && WearerSlot == wearer) return;
            bound = true; RingId = ring; Generation = generation; WearerSlot = wearer; isEnemyDead = false;
            // A different ring, generation or wearer revives the creature, clears its hit record
            // and starts it over in Stalking.
            defeatSent = false; recentHits.Clear(); SetPhase(RingEncounterState.Stalking);
        }
        public void SetPhase(RingEncounterState phase)
        {
            Initialize();
            // Setting the current phase again leaves phaseStarted alone, so repeated poses in
            // Leaping don't restart the arc.
            if (Phase == phase) return;
            Phase = phase; phaseStarted = Time.time;
            inSpecialAnimation = phase == RingEncounterState.Leaping || phase == RingEncounterState.Clinging;
            // Leaping and Clinging move the transform directly, so the agent is switched off for
            // both.
            if (phase == RingEncounterState.Leaping) { leapStart = transform.position; verticalSpeed = 0f; if(agent.enabled) agent.enabled=false; }
            else if (phase == RingEncounterState.Clinging) { verticalSpeed=0f; if(agent.enabled) agent.enabled=false; }
            else if (phase == RingEncounterState.Departed || phase == default(RingEncounterState))
            {
                if (agent.enabled) agent.enabled=false;
            }
            else nextNavProbe=0f;
        }

        public override void Update()
        {
            Initialize();
            if (!IsSpawned) return;
            // Frames longer than 0.1 s are clamped so one long frame cannot produce a huge step.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            timeSinceSpawn += dt;
            if (stunNormalizedTimer > -1f) stunNormalizedTimer -= dt;
            if (postStunInvincibilityTimer > -1f) postStunInvincibilityTimer -= dt;
            if (!IsServer)
            {
                if (agent.enabled) agent.enabled=false;
                if (havePose) {
                    // With dt = 1/60, t is about 0.26, so each frame closes roughly a quarter of
                    // the remaining gap, and the easing rate does not depend on frame rate.
                    float t = 1f - Mathf.Exp(-dt * 18f);
                    transform.position = Vector3.Lerp(transform.position, receivedPosition, t);
                    transform.rotation = Quaternion.Slerp(transform.rotation, receivedRotation, t);
                }
            }
            Animate(dt);
        }
        public void ApplyPose(Vector3 position, Quaternion rotation, RingEncounterState phase)
        {
            Initialize();
            // The server ignores these calls, and so does a client whenever the position contains
            // NaN or infinity.
            if (IsServer || !Finite(position)) return;
            SetPhase(phase);
            if (!havePose) { transform.SetPositionAndRotation(position, rotation); havePose = true; }
            // The pose is also written to the base class's serverPosition.
            receivedPosition = position; receivedRotation = rotation; serverPosition = position;
        }

        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        private static Vector3 Chest(PlayerControllerB player)
        { return player.transform.position + Vector3.up * Radius + player.transform.forward * 0.45f; }
        public bool Touching(PlayerControllerB player)
        {
            if (player == null || player.isPlayerDead) return false;
            // Touching needs three things: being within 0.45 of the chest point, within 0.85 of
            // the player's origin, and line of sight.
            return Vector3.Distance(transform.position, Chest(player)) <= 0.45f &&
                Vector3.Distance(transform.position,player.transform.position) <= 0.85f && Sees(player);
        }
        public bool Sees(PlayerControllerB player)
        {
            if (player == null || player.isPlayerDead) return false;
            Vector3 origin = transform.position + Vector3.up * 0.9f, target = player.transform.position + Vector3.up * 1.0f;
            // Sight counts as clear if nothing on the world mask lies in between, or if the first
            // thing hit is the creature itself or that same player.
            return !Physics.Linecast(origin,target,out RaycastHit blocker,WorldMask,QueryTriggerInteraction.Ignore) ||
                IsSelf(blocker.collider) || blocker.collider.GetComponentInParent<PlayerControllerB>() == player;
        }
        public bool Grounded()
        {
            Initialize();
            if (agent.enabled && agent.isOnNavMesh) return true;
            // Without navmesh, a short sphere cast down must hit a surface whose normal has y of
            // at least 0.55, which allows slopes up to about 57 degrees.
            return Physics.SphereCast(transform.position + Vector3.up * 0.35f, 0.17f, Vector3.down,
                out RaycastHit hit, 0.5f, WorldMask, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.55f;
        }

        public void HostTick(PlayerControllerB wearer, float dt)
        {
            Initialize();
            // This method runs only on the server, with a living creature and a living wearer at a
            // finite position.
            if (!IsServer || !IsSpawned || isEnemyDead || wearer == null ||
                wearer.isPlayerDead || !Finite(wearer.transform.position)) return;
            dt = Mathf.Clamp(dt, 0f, 0.1f);
            targetPlayer = wearer;
            // Whether the creature counts as outside follows the wearer.
            isOutside = !wearer.isInsideFactory;
            if (stunNormalizedTimer > 0f || stunnedIndefinitely > 0)
            {
                // While stunned it stands still and keeps the agent's internal position matched to
                // the transform.
                if (agent.enabled && agent.isOnNavMesh) { agent.isStopped=true; agent.nextPosition = transform.position; }
                return;
            }
            if (Phase == RingEncounterState.Stalking)
            {
                EnsureNavMesh();
                // The configured speed is clamped to 1..8 units per second.
                float speed = Mathf.Clamp(Plugin.CreatureSpeed.Value, 1f, 8f);
                bool walking = agent.enabled && agent.isOnNavMesh;
                if (walking)
                {
                    agent.speed = speed; agent.isStopped=false;
                    if (Time.time >= nextPath)
                    {
                        nextPath = Time.time + 0.15f;
                        // The wearer's position is snapped to navmesh within Height; if no navmesh
                        // is that close, the agent stops.
                        if (NavMesh.SamplePosition(wearer.transform.position, out NavMeshHit navTarget, Height, agent.areaMask))
                            agent.SetDestination(navTarget.position);
                        else agent.isStopped=true;
                    }
                    if (!agent.isStopped && !agent.pathPending) {
                        Vector3 desired = agent.desiredVelocity;
                        if (!Finite(desired)) { agent.isStopped=true; agent.nextPosition=transform.position; return; }
                        // Each step is capped at speed*dt; for example, speed 4 and dt 0.05 allow
                        // at most 0.2 units per tick.
                        Vector3 requested = Vector3.ClampMagnitude(desired * dt,speed*dt);
                        NavMeshQueryFilter filter=new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
                        if (Finite(requested) && NavMesh.SamplePosition(transform.position + requested, out NavMeshHit land, 0.35f, filter)) {
                            Vector3 flat = land.position - (transform.position + requested); flat.y=0f;
                            // If the navmesh point under the step lies within 0.1 horizontally,
                            // the vertical part follows the navmesh height, clamped to the same
                            // per-tick limit, which is how stairs and ramps are climbed.
                            if (flat.sqrMagnitude <= 0.01f)
                                requested.y = Mathf.Clamp(land.position.y - transform.position.y, -speed * dt, speed * dt);
                        }
                        // The wearer is not treated as an obstacle, so the creature can close the
                        // last gap.
                        MoveSafely(Vector3.ClampMagnitude(requested,speed*dt), wearer);
                        Face(desired,dt,10f);
                    }
                    // updatePosition is off, so the agent has to be told where the transform ended
                    // up.
                    agent.nextPosition=transform.position;
                    return;
                }
                Vector3 to = wearer.transform.position - transform.position; to.y=0f;
                // Without navmesh it approaches on the flat and stops 1.05 from the wearer; for
                // example, from 1.1 away the step is only 0.05.
                if (to.magnitude > 1.05f)
                {
                    Vector3 step = to.normalized * Mathf.Min(speed*dt,to.magnitude-1.05f);
                    const float walkableRayDistance = 1f, allowedFloorStep = 0.45f;
                    // Bridges and sloped ramps stay walkable; floor edges and wall faces don't.
                    if (Physics.Raycast(transform.position + step + Vector3.up * 0.5f, Vector3.down, out RaycastHit ground,
                        walkableRayDistance, WorldMask, QueryTriggerInteraction.Ignore) && ground.normal.y >= 0.55f &&
                        Mathf.Abs(ground.point.y-transform.position.y) <= allowedFloorStep)
                    {
                        // A floor within 0.001 counts as level. Stepping down that last sliver would
                        // cut each step short at the surface until the creature stood still.
                        float rise = ground.point.y-transform.position.y;
                        MoveSafely(new Vector3(step.x, Mathf.Abs(rise) < 0.001f ? 0f : Mathf.Clamp(rise,-0.1f,0.1f), step.z), wearer);
                    }
                    // It still turns toward the wearer even when the ground check refuses the
                    // step.
                    Face(to,dt,10f);
                }
                // Gravity acts only on this off-navmesh path, after the step.
                ApplyGravity(dt);
            }
            else if (Phase == RingEncounterState.Leaping)
            {
                if (agent.enabled) agent.enabled=false;
                float t = Mathf.Clamp01((Time.time - phaseStarted) / LeapDuration);
                // The arc blends from leapStart to the chest point, which moves with the wearer,
                // and rises up to 0.85 at the midpoint; once t reaches 1 it stays at the chest,
                // because this branch never changes the phase.
                Vector3 destination = Vector3.Lerp(leapStart,Chest(wearer),t) + Vector3.up * Mathf.Sin(t*Mathf.PI)*0.85f;
                MoveSafely(destination - transform.position, wearer);
                Face(wearer.transform.position - transform.position,dt,16f);
            }
            else if (Phase == RingEncounterState.Clinging)
            {
                if (agent.enabled) agent.enabled=false;
                // Pulls toward the chest at up to 16 units per second and never less than 0.05 per
                // tick, while facing against the wearer's forward direction, which means facing
                // the wearer.
                MoveSafely(Vector3.ClampMagnitude(Chest(wearer)-transform.position, Mathf.Max(0.05f,16f*dt)), wearer);
                Face(-wearer.transform.forward,dt,22f);
            }
            else if (Phase == RingEncounterState.Recovering)
            {
                // In Recovering it only stands still and falls; Departed and the default phase do
                // nothing in this method.
                if (agent.enabled && agent.isOnNavMesh) { agent.isStopped=true; agent.nextPosition=transform.position; }
                ApplyGravity(dt);
            }
        }

        private void EnsureNavMesh()
        {
            if (agent.enabled && agent.isOnNavMesh) return;
            if (agent.enabled) agent.enabled=false;
            if (Time.time < nextNavProbe) return;
            nextNavProbe = Time.time + 1f;
            NavMeshQueryFilter filter=new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            // Only navmesh within 0.45 of the creature qualifies.
            if (!NavMesh.SamplePosition(transform.position,out NavMeshHit hit,0.45f,filter)) return;
            // A wall between the creature and the sampled point blocks the snap, so the creature
            // is never moved through geometry.
            if (Physics.Linecast(transform.position+Vector3.up*0.5f,hit.position+Vector3.up*0.5f,WorldMask,QueryTriggerInteraction.Ignore)) return;
            transform.position = hit.position;
            agent.enabled=true;
            // If the agent still isn't on navmesh, it is disabled again and the next attempt waits
            // a second.
            if (!agent.isOnNavMesh) { agent.enabled=false; return; }
            agent.Warp(hit.position);
        }

        private bool IsSelf(Collider collider)
        {
            return collider != null && (collider.transform == transform || collider.transform.IsChildOf(transform));
        }

        private void MoveSafely(Vector3 movement, PlayerControllerB wearer = null)
        {
            float distance = movement.magnitude;
            if (distance < 0.00001f || !Finite(movement)) return;
            // The capsule spans from Radius above the feet to Radius below Height.
            Vector3 low = transform.position + Vector3.up * Radius, high = transform.position + Vector3.up * (Height - Radius);
            int hitCount = Physics.CapsuleCastNonAlloc(low, high, Radius, movement / distance,
                castHits, distance + 0.015f, WorldMask, QueryTriggerInteraction.Ignore);
            float allowed = distance;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = castHits[i];
                if (hit.collider == null || IsSelf(hit.collider)) continue;
                if (wearer != null && hit.collider.GetComponentInParent<PlayerControllerB>() == wearer) continue;
                // The move is shortened to the nearest blocking hit minus a 0.015 skin; for
                // example, a 0.3 move against a hit at 0.2 travels 0.185. The creature's own
                // colliders and the wearer are skipped.
                allowed = Mathf.Min(allowed, Mathf.Max(0f, hit.distance - 0.015f));
            }
            transform.position += movement / distance * allowed;
        }
        private void ApplyGravity(float dt)
        {
            if (agent.enabled && agent.isOnNavMesh) return;
            // On the ground the vertical speed is held at -2 so the creature stays pressed down;
            // in the air it gains 26 per second squared of downward speed, capped at 20.
            verticalSpeed = Grounded() ? -2f : Mathf.Max(-20f, verticalSpeed - 26f*dt);
            // No wearer is passed here, so any player blocks falling.
            MoveSafely(Vector3.up * verticalSpeed * dt);
        }
        private void Face(Vector3 direction,float dt,float speed)
        {
            // Rotation is yaw only, and near-zero directions are ignored.
            direction.y=0f; if(direction.sqrMagnitude<0.0001f) return;
            transform.rotation=Quaternion.Slerp(transform.rotation,Quaternion.LookRotation(direction),1f-Mathf.Exp(-speed*dt));
        }

        private void Pose(string name,Vector3 angles)
        {
            // Bones missing from the visual are skipped without error.
            if(joints.TryGetValue(name,out Joint joint)) joint.transform.localRotation = joint.rest * Quaternion.Euler(angles);
        }
        private void Animate(float dt)
        {
            if (visual == null) return;
            // Speed comes from the transform's actual displacement, so clients animate correctly
            // from the poses they receive.
            float movedSpeed = dt > 0.0001f ? Vector3.Distance(transform.position,lastAnimatedPosition) / dt : 0f;
            lastAnimatedPosition = transform.position;
            // A full stride is reached at 2.5 units per second; the gait phase advances 4 radians
            // per second when idle and up to 12 at full stride.
            float pace = Mathf.Clamp01(movedSpeed / 2.5f);
            gait += dt * (4f + pace * 8f);
            float step = Mathf.Sin(gait), sway = Mathf.Sin(Time.time*14f);
            bool leaping = Phase == RingEncounterState.Leaping, clinging = Phase == RingEncounterState.Clinging;
            // The body bobs up to 0.025 at full pace.
            visual.transform.localPosition = visualRest + Vector3.up * (Mathf.Abs(step)*0.025f*pace);
            Pose("hips",new Vector3(0f,0f,step*4f*pace));
            Pose("spine",new Vector3(leaping?-8:clinging?-12:0,step*4f*pace,0f));
            Pose("head",new Vector3(clinging?-12f:Mathf.Sin(Time.time*2.5f)*3f,Mathf.Sin(Time.time*1.8f)*7f,clinging?sway*4f:0f));
            // Arms swing opposite the legs while walking, rise to -75 degrees in a leap and wrap
            // to -115 while clinging.
            Pose("leftArm",new Vector3(leaping?-75f:clinging?-115f:step*28f*pace,clinging?-20:0,clinging?-25:-8));
            Pose("rightArm",new Vector3(leaping?-75f:clinging?-115f:-step*28f*pace,clinging?20:0,clinging?25:8));
            Pose("leftForearm",new Vector3(clinging?-35f+sway*8f:leaping?-15:-10,0f,0f));
            Pose("rightForearm",new Vector3(clinging?-35f-sway*8f:leaping?-15:-10,0f,0f));
            Pose("leftLeg",new Vector3(clinging?-65f:leaping?-30f:-step*32f*pace,0f,clinging?-12:0));
            Pose("rightLeg",new Vector3(clinging?-65f:leaping?-30f:step*32f*pace,0f,clinging?12:0));
            // Each shin bends only during its own half of the stride, because one takes the
            // positive part of step and the other the negative.
            Pose("leftShin",new Vector3(clinging?65f:Mathf.Max(0f,step)*30f*pace,0f,0f));
            Pose("rightShin",new Vector3(clinging?65f:Mathf.Max(0f,-step)*30f*pace,0f,0f));
        }

        public override void HitEnemy(int force=1,PlayerControllerB playerWhoHit=null,bool playHitSFX=false,int hitID=-1)
        {
            Initialize();
            // Hits count only on the server, only with positive force, and stop counting once the
            // creature is dead or its defeat has been sent.
            if (!IsServer || isEnemyDead || defeatSent || force <= 0) return;
            // One shotgun pellet can report through several body colliders.
            // Count each client/spatial pellet once instead of one total hit per collider.
            long key = (((long)(playerWhoHit == null ? -1 : (int)playerWhoHit.playerClientId)) << 32) ^ unchecked((uint)hitID);
            float now = Time.realtimeSinceStartup;
            if (recentHits.TryGetValue(key, out float last) && now - last < 0.15f) return;
            // Stale entries, meaning those 0.15 s or older, are pruned only once the table holds
            // 64 keys.
            if (recentHits.Count >= 64)
                foreach (long oldKey in recentHits.Where(pair => now-pair.Value>=0.15f).Select(pair=>pair.Key).ToArray()) recentHits.Remove(oldKey);
            recentHits[key] = now;
            // Damage per hit is clamped to 1..100, and HP never goes below 0.
            enemyHP = Math.Max(0,enemyHP - Mathf.Clamp(force,1,100));
            RingNet.CreatureHit(this);
            if (playHitSFX && enemyType != null && enemyType.hitBodySFX != null) creatureSFX.PlayOneShot(enemyType.hitBodySFX);
            if (enemyHP <= 0) KillEnemy(false);
        }
        public override void KillEnemy(bool destroy=false)
        {
            Initialize();
            if (isEnemyDead || defeatSent) return;
            // A client only forwards the kill request and changes nothing locally.
            if (!IsServer) { RingNet.RequestDefeat(this); return; }
            // Setting both flags makes the defeat report go out only once.
            defeatSent = true; isEnemyDead = true;
            if (agent.enabled) agent.enabled=false;
            RingNet.CreatureDefeated(this);
        }

        private sealed class Joint { public Transform transform; public Quaternion rest; }
    }
}
