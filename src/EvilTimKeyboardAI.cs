/*
 * Runs a hovering enemy that wanders, chases, whips and searches for players. The server owns the
 * behaviour: `Update` and `DoAIInterval` drive a four-state machine whose transitions go through
 * `ChangeState`, which applies each change locally and mirrors it to clients by RPC. Hits are
 * measured on the server and sent by RPC; only the struck player's own client applies the damage
 * and knockback. The model bob, shake, whip animation, red tint and angry audio are computed on
 * every client from the mirrored state index. Setup runs once per instance through a guard flag,
 * and server initialisation must finish before any state tick does work.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace EvilTimKeyboard
{
    public class EvilTimKeyboardAI : EnemyAI
    {
        /// <summary>
        /// The order of the members matters: each state's numeric value is its index into
        /// `enemyBehaviourStates` and the integer sent in `SetStateClientRpc`.
        /// </summary>
        public enum KeyboardState
        {
            Wandering,
            Chasing,
            Attacking,
            Searching
        }

        // ------------------------------------------------------------------
        // Attack timing (seconds).
        // ------------------------------------------------------------------
        public const float WindUpTime = 0.35f;
        /// <summary>
        /// Wind-up plus swing ends at 0.55 s, which equals `ImpactWindowEnd`; adding recovery ends
        /// at 1.0 s, which equals `AttackDuration`. The whip animation phases depend on these sums
        /// staying equal.
        /// </summary>
        public const float SwingTime = 0.20f;
        public const float RecoveryTime = 0.45f;
        public const float AttackDuration = 1f;

        /// <summary>
        /// Hits are checked on every server frame from 0.43 s until `attackTimer` reaches 0.55 s,
        /// which is the later part of the swing phase.
        /// </summary>
        private const float ImpactWindowStart = 0.43f;   // attackTimer seconds where the strike lands
        private const float ImpactWindowEnd = 0.55f;

        /// <summary>
        /// Copied into `enemyHP` during setup. Each hit subtracts its force, so with force 1 the
        /// enemy dies on the fourth hit.
        /// </summary>
        public const int MaxHealth = 4;

        // ------------------------------------------------------------------
        // Chase movement. The player walk speed is read from the game at runtime
        // (PlayerControllerB.movementSpeed); this is only the fallback used when that
        // cannot be read.
        // ------------------------------------------------------------------
        private const float FallbackPlayerWalkSpeed = 4.6f;
        /// <summary>
        /// Used as the agent's stopping distance only while chasing; the wander and search states
        /// set it to zero.
        /// </summary>
        private const float ChaseStoppingDistance = 1.2f;

        // ------------------------------------------------------------------
        // Melee hit
        // ------------------------------------------------------------------
        private const float HitRangeTolerance = 0.35f;     // on top of Attack Range
        /// <summary>
        /// Compared against the angle from the flattened forward direction, so a player up to 70
        /// degrees to either side can be struck.
        /// </summary>
        private const float HitHalfAngle = 70f;            // sweeps ~140 degrees in front
        /// <summary>
        /// Also gates starting a swing in `TickChasing`, so the enemy never winds up at a player it
        /// could not hit.
        /// </summary>
        private const float MaxHitHeightDifference = 2.2f; // cannot reach someone standing on a ladder up top
        /// <summary>
        /// Radius in metres around `lastKnownPosition` from which random search destinations are
        /// picked.
        /// </summary>
        private const float SearchRadius = 5f;             // area kept checked after a lost player

        // Height of the model above the ground; the host's setting overrides the local config.
        private float hoverHeight = 0.3f;

        // Airborne knockback needs a push from beneath the feet or the ground friction just undoes it.
        private const float GroundReleaseBoost = 7.5f;

        // ------------------------------------------------------------------
        // Model — assigned on the prefab
        // ------------------------------------------------------------------
        public Transform modelRoot;
        /// <summary>
        /// Left unassigned, these are found by child name in `PrepareInstance`.
        /// </summary>
        public MeshRenderer keyboardRenderer;
        public MeshRenderer mapDotRenderer;

        /// <summary>
        /// Built once in `ServerInitialize` and only set on the server, so code that reads it must
        /// run after server initialisation.
        /// </summary>
        private HostSettings settings;
        private bool serverInitialized;

        /// <summary>
        /// Both are the player walk speed times the host's multipliers and are computed once at
        /// server initialisation.
        /// </summary>
        private float wanderSpeed;
        private float chaseSpeed;

        /// <summary>
        /// Reused for every wander phase; it loops and picks nodes at random.
        /// </summary>
        private AISearchRoutine wanderRoutine;

        /// <summary>
        /// Written only by `RememberSighting`. Search times out relative to this, not relative to
        /// when searching began.
        /// </summary>
        private float lastSeenTime;
        private Vector3 lastKnownPosition;
        /// <summary>
        /// Time after which searching picks a new random point even if the current one was never
        /// reached.
        /// </summary>
        private float nextSearchPointTime;

        /// <summary>
        /// Next time a wander clack may play, checked each server frame.
        /// </summary>
        private float nextClackTime;

        /// <summary>
        /// Seconds since the current swing began, advanced in `ServerAttackTick`.
        /// </summary>
        private float attackTimer;
        /// <summary>
        /// Set once the hit window has closed, or when the attack ends, so `ResolveImpact` stops
        /// being called.
        /// </summary>
        private bool impactResolved;
        /// <summary>
        /// A swing can begin only once `Time.time` reaches this; `EndAttack` sets it to now plus
        /// the cooldown.
        /// </summary>
        private float nextAttackAllowedTime;
        /// <summary>
        /// Starts at -1 so the first clack may pick any clip.
        /// </summary>
        private int lastClackIndex = -1;

        /// <summary>
        /// Guards `PrepareInstance`, which is called from both `OnNetworkSpawn` and `Start`.
        /// </summary>
        private bool instancePrepared;
        /// <summary>
        /// Set by the host's RPC so that `Start` does not overwrite a hover height that has already
        /// arrived.
        /// </summary>
        private bool hostSettingsReceived;

        /// <summary>
        /// Player array indices already struck during this swing. Each frame in the hit window
        /// repeats the check, so without this set one player could take several hits from a single
        /// swing.
        /// </summary>
        private readonly HashSet<int> playersHitThisSwing = new HashSet<int>();

        // Whip animation is driven locally on every client (animation is a pure cosmetic),
        // the RPC only kicks it off.
        private bool whipAnimationPlaying;
        /// <summary>
        /// Seconds into the local whip animation; reset to zero when the begin-whip RPC arrives.
        /// </summary>
        private float whipAnimationTime;

        // 0 calm, 1 aggressive — drives the agitation shake and the red tint
        private float aggressionBlend;
        /// <summary>
        /// 0 alive, rising to 1 while the corpse slumps onto the floor.
        /// </summary>
        private float deathBlend;
        /// <summary>
        /// Random per-instance offset into the time used by the sine and noise motion, so several
        /// keyboards do not move in step.
        /// </summary>
        private float noiseSeed;

        // The angry cry loops on the voice source while aggressive, and keeps
        // re-arming if anything stops it.
        private bool angryLoopOn;
        /// <summary>
        /// Last frame's aggression, used to spot the moment the enemy turns aggressive.
        /// </summary>
        private bool wasAggressive;

        /// <summary>
        /// Lets the tint be set per renderer without editing the shared material.
        /// </summary>
        private MaterialPropertyBlock propertyBlock;
        /// <summary>
        /// Starts at -1 so the first `UpdateTint` call always writes a colour.
        /// </summary>
        private float appliedTint = -1f;

        /// <summary>
        /// Clamped so that an out-of-range behaviour index maps to the nearest of the four states.
        /// </summary>
        public KeyboardState CurrentState => (KeyboardState)Mathf.Clamp(currentBehaviourStateIndex, 0, 3);

        /// <summary>
        /// Both spawn and `Start` prepare the instance; whichever runs first does the work and the
        /// other returns at once.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            PrepareInstance();
        }

        public override void Start()
        {
            // Preparation must come before `base.Start`, which expects references such as the
            // agent and the behaviour states to be set.
            PrepareInstance();
            base.Start();

            // The host's value, once received, wins over the local config.
            if (!hostSettingsReceived) hoverHeight = Plugin.Cfg.HoverHeight.Value;

            noiseSeed = Random.value * 100f;

            // Keeps `currentBehaviourState` matching the index when the array has been rebuilt.
            if (enemyBehaviourStates != null
                && currentBehaviourStateIndex >= 0
                && currentBehaviourStateIndex < enemyBehaviourStates.Length)
            {
                currentBehaviourState = enemyBehaviourStates[currentBehaviourStateIndex];
            }

            // Initialisation waits for a spawned server instance; if it is not spawned yet,
            // `Update` completes it later.
            if (IsSpawned && IsServer)
            {
                ServerInitialize();
            }
        }

        public override void Update()
        {
            // Audio and visuals update before the dead and spawn checks so that the death slump
            // and the stop of the angry loop also play out on clients and after death.
            base.Update();

            float dt = Time.deltaTime;

            UpdateAudio();
            UpdateVisual(dt);

            if (isEnemyDead || !IsSpawned) return;

            // Everything below here is server-only AI; clients follow through the state RPCs.
            if (!IsServer) return;

            if (!serverInitialized) ServerInitialize();

            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead) return;

            if (stunNormalizedTimer > 0f)
            {
                // Speed is forced to zero every frame of the stun because the AI interval, which
                // normally sets speed, is skipped while stunned.
                if (agent != null && agent.enabled) agent.speed = 0f;

                // A stun breaks off a running swing.
                if (CurrentState == KeyboardState.Attacking)
                {
                    EndAttack(interrupted: true);
                }

                return;
            }

            // Per-frame server work: clack timing, then turning onto the target while chasing, or
            // the swing timer while attacking.
            ServerClackTick();

            switch (CurrentState)
            {
                case KeyboardState.Chasing:
                    ServerFaceTargetWhenClose(dt);
                    break;

                case KeyboardState.Attacking:
                    ServerAttackTick(dt);
                    break;
            }
        }

        /// <summary>
        /// Runs on the game's AI tick, which is slower than every frame. It handles sight checks
        /// and state transitions, while `Update` handles the timing-sensitive turning and swing.
        /// </summary>
        public override void DoAIInterval()
        {
            base.DoAIInterval();

            if (!IsServer || !serverInitialized || isEnemyDead) return;
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead) return;
            if (stunNormalizedTimer > 0f) return;

            switch (CurrentState)
            {
                case KeyboardState.Wandering:
                    TickWandering();
                    break;

                case KeyboardState.Chasing:
                    TickChasing();
                    break;

                case KeyboardState.Attacking:
                    // The swing itself ticks in Update; this only keeps the target memory
                    // fresh while it happens.
                    PlayerControllerB seen = FindClosestVisiblePlayer();
                    if (seen != null)
                        RememberSighting(seen);
                    break;

                case KeyboardState.Searching:
                    TickSearching();
                    break;
            }
        }

        // ------------------------------------------------------------------
        // Damage
        // ------------------------------------------------------------------

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // `enemyHP` is reduced on every instance where this runs, but only the owner triggers
            // the kill, so death is started from one place.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);

            if (isEnemyDead) return;

            enemyHP -= force;

            if (IsOwner && enemyHP <= 0)
            {
                KillEnemyOnOwnerClient();
                return;
            }

            // Getting slapped counts as a full sighting of whoever did it.
            if (IsServer && serverInitialized && playerWhoHit != null && IsEligible(playerWhoHit)
                && CurrentState is KeyboardState.Wandering or KeyboardState.Searching)
            {
                // Only a wandering or searching enemy reacts. It records the hitter's position and
                // searches there, rather than chasing at once; a chase or swing already in
                // progress is left alone.
                Plugin.Debug($"Hit by {playerWhoHit.playerUsername} - investigating.");
                RememberSighting(playerWhoHit);

                // A wander routine must be stopped before searching, because searching steers by
                // destination and the routine would otherwise keep choosing nodes.
                if (CurrentState == KeyboardState.Wandering)
                    StopWanderSearch();

                BeginSearching();
            }
        }

        /// <summary>
        /// Audio and the whip animation are stopped on every instance; only the server holds search
        /// and movement state, so only it clears those.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {
            SetAngryLoop(false);
            if (creatureSFX != null)
                creatureSFX.Stop();

            whipAnimationPlaying = false;

            if (IsServer)
            {
                StopWanderSearch();
                movingTowardsTargetPlayer = false;
                moveTowardsDestination = false;
            }

            base.KillEnemy(destroy);
            Plugin.Debug("Keyboard destroyed.");
        }

        // ------------------------------------------------------------------
        // Setup
        // ------------------------------------------------------------------

        private void PrepareInstance()
        {
            // Runs once even though it is called from two places, and errors are logged rather
            // than thrown. A failure partway leaves later fields unset; for example,
            // `propertyBlock` stays null and tinting then does nothing.
            if (instancePrepared) return;
            instancePrepared = true;

            try
            {
                // Clear the hide flags of every child placed in the prefab.
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                    t.gameObject.hideFlags = HideFlags.None;

                // Each missing reference is looked up by a fixed child name or component type.
                // References already set on the prefab are kept.
                if (modelRoot == null) modelRoot = transform.Find(EnemyPrefabFactory.ModelRootName);
                if (keyboardRenderer == null && modelRoot != null) keyboardRenderer = modelRoot.GetComponentInChildren<MeshRenderer>(true);
                if (mapDotRenderer == null) mapDotRenderer = FindChildComponent<MeshRenderer>(EnemyPrefabFactory.MapDotName);

                if (eye == null) eye = transform.Find(EnemyPrefabFactory.EyeName);
                if (creatureVoice == null) creatureVoice = FindChildComponent<AudioSource>(EnemyPrefabFactory.VoiceName);
                if (creatureSFX == null) creatureSFX = FindChildComponent<AudioSource>(EnemyPrefabFactory.SfxName);
                if (agent == null) agent = GetComponent<NavMeshAgent>();

                if (creatureAnimator == null) creatureAnimator = GetComponent<Animator>();

                if (enemyType == null) enemyType = Plugin.KeyboardEnemyType;
                if (dieSFX == null) dieSFX = AudioLibrary.Attack;

                EnemyAICollisionDetect collisionDetect = GetComponentInChildren<EnemyAICollisionDetect>(true);
                // Links the hit collider back to this AI only if nothing else has claimed it.
                if (collisionDetect != null && collisionDetect.mainScript == null)
                    collisionDetect.mainScript = this;

                ScanNodeProperties scanNode = GetComponentInChildren<ScanNodeProperties>(true);
                if (scanNode != null && Plugin.BestiaryNode != null && Plugin.BestiaryNode.creatureFileID >= 0)
                    scanNode.creatureScanID = Plugin.BestiaryNode.creatureFileID;

                // The four default states cover the index range that `CurrentState` clamps to; a
                // shorter array would leave some states without an entry.
                if (enemyBehaviourStates == null || enemyBehaviourStates.Length < 4)
                {
                    enemyBehaviourStates = new EnemyBehaviourState[]
                    {
                        new EnemyBehaviourState() { name = "Wandering", parameterString = "" },
                        new EnemyBehaviourState() { name = "Chasing",   parameterString = "" },
                        new EnemyBehaviourState() { name = "Attacking", parameterString = "" },
                        new EnemyBehaviourState() { name = "Searching", parameterString = "" }
                    };
                }

                if (keyboardRenderer != null)
                {
                    // Mesh and material are filled in only when empty, so assets set on the prefab
                    // take precedence.
                    MeshFilter meshFilter = keyboardRenderer.GetComponent<MeshFilter>();
                    if (meshFilter != null && meshFilter.sharedMesh == null)
                        meshFilter.sharedMesh = KeyboardModel.KeyboardMesh;
                    if (keyboardRenderer.sharedMaterial == null)
                        keyboardRenderer.sharedMaterial = KeyboardModel.KeyboardMaterial;
                }

                if (mapDotRenderer != null)
                {
                    MeshFilter mapDotFilter = mapDotRenderer.GetComponent<MeshFilter>();
                    if (mapDotFilter != null && mapDotFilter.sharedMesh == null)
                        mapDotFilter.sharedMesh = KeyboardModel.MapDotMesh;
                    if (mapDotRenderer.sharedMaterial == null)
                        mapDotRenderer.sharedMaterial = KeyboardModel.MapDotMaterial;
                }

                enemyHP = MaxHealth;

                propertyBlock = new MaterialPropertyBlock();
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogError($"Error while preparing a keyboard instance: {error}");
            }
        }

        /// <summary>
        /// Looks only at a direct child path through `transform.Find` and returns null if the child
        /// or the component is absent.
        /// </summary>
        private T FindChildComponent<T>(string childName) where T : Component
        {
            Transform child = transform.Find(childName);
            return child != null ? child.GetComponent<T>() : null;
        }

        // ------------------------------------------------------------------
        // Server logic
        // ------------------------------------------------------------------

        private void ServerInitialize()
        {
            // Guarded because both `Start` and `Update` may call it. The settings come from the
            // host's config and the hover height is pushed to clients, so every client floats the
            // model at the host's height.
            if (serverInitialized) return;
            serverInitialized = true;

            settings = HostSettings.FromConfig(Plugin.Cfg);

            float playerWalkSpeed = GetPlayerWalkSpeed();
            // Example: a walk speed of 4.6 m/s with a chase multiplier of 1.2 gives a chase speed
            // of 5.52 m/s.
            wanderSpeed = playerWalkSpeed * settings.NormalSpeedMultiplier;
            chaseSpeed = playerWalkSpeed * settings.ChaseSpeedMultiplier;

            wanderRoutine = new AISearchRoutine();
            wanderRoutine.loopSearch = true;
            wanderRoutine.randomized = true;

            Plugin.Debug($"Keyboard spawned at {transform.position}. " +
                         $"Player walk speed {playerWalkSpeed:0.00} m/s -> " +
                         $"wander {wanderSpeed:0.00} m/s, chase {chaseSpeed:0.00} m/s.");

            SyncHostSettingsClientRpc(settings.HoverHeight);

            BeginWandering();
        }

        /// <summary>
        /// Reads the local player's movement speed, or the first player slot when there is no local
        /// player. Values of 0.5 or less, missing objects and exceptions all fall back to 4.6 m/s.
        /// </summary>
        private static float GetPlayerWalkSpeed()
        {
            try
            {
                StartOfRound round = StartOfRound.Instance;
                if (round != null)
                {
                    PlayerControllerB local = round.localPlayerController;
                    if (local == null && round.allPlayerScripts != null && round.allPlayerScripts.Length > 0)
                        local = round.allPlayerScripts[0];

                    if (local != null && local.movementSpeed > 0.5f)
                        return local.movementSpeed;
                }
            }
            catch (System.Exception) { }

            return FallbackPlayerWalkSpeed;
        }

        // ------------------------------------------------------------------
        // State control (server)
        // ------------------------------------------------------------------

        private void BeginWandering()
        {
            // Clearing the target and the player-following flag hands movement back to the search
            // routine.
            targetPlayer = null;
            movingTowardsTargetPlayer = false;

            SetAgent(wanderSpeed, 0f);
            ChangeState(KeyboardState.Wandering, null);

            StartSearch(transform.position, wanderRoutine);

            // The first clack comes sooner than the regular interval, somewhere between 0.5 s and
            // one interval.
            nextClackTime = Time.time + Random.Range(0.5f, settings.NormalClackInterval);
        }

        /// <summary>
        /// Runs each AI tick. It reapplies the wander speed, restarts the routine if something
        /// ended it, and switches to a chase as soon as any player is visible.
        /// </summary>
        private void TickWandering()
        {
            SetAgent(wanderSpeed, 0f);

            // If something stopped the routine, start a fresh one.
            if (currentSearch == null || !currentSearch.inProgress)
                StartSearch(transform.position, wanderRoutine);

            PlayerControllerB seen = FindClosestVisiblePlayer();
            if (seen != null)
            {
                Plugin.Debug($"Spotted {seen.playerUsername} - becoming aggressive.");
                BeginChase(seen);
            }
        }

        /// <summary>
        /// The wander routine is stopped first so it cannot send the agent elsewhere while the
        /// enemy follows the player.
        /// </summary>
        private void BeginChase(PlayerControllerB player)
        {
            StopWanderSearch();

            RememberSighting(player);
            moveTowardsDestination = true;
            SetMovingTowardsTargetPlayer(player);

            SetAgent(chaseSpeed, ChaseStoppingDistance);
            ChangeState(KeyboardState.Chasing, player);
        }

        /// <summary>
        /// The closest visible player is taken every tick, so the enemy switches to a nearer player
        /// and sends the new target to clients. Losing every player starts a search around the last
        /// sighting.
        /// </summary>
        private void TickChasing()
        {
            SetAgent(chaseSpeed, ChaseStoppingDistance);

            PlayerControllerB visible = FindClosestVisiblePlayer();
            if (visible == null)
            {
                Plugin.Debug("Lost sight of every player - searching around the last known position.");
                BeginSearching();
                return;
            }

            RememberSighting(visible);
            moveTowardsDestination = true;

            if (visible != targetPlayer)
            {
                SetMovingTowardsTargetPlayer(visible);
                ChangeState(KeyboardState.Chasing, visible);
            }
            else if (!movingTowardsTargetPlayer)
            {
                // Re-arm the movement towards the same target if it was reset.
                SetMovingTowardsTargetPlayer(visible);
            }

            // Close enough and on the same level: commit to the swing.
            Vector3 toPlayer = visible.transform.position - transform.position;
            // The height gap is measured before `y` is zeroed, so a player far above or below
            // never triggers a swing even when standing directly over or under the enemy.
            bool sameHeight = Mathf.Abs(toPlayer.y) <= MaxHitHeightDifference;
            toPlayer.y = 0f;

            // Example: with an attack range of 2, a player 1.8 m away horizontally and 1 m up
            // starts a swing once the cooldown has passed.
            if (sameHeight && toPlayer.magnitude <= settings.AttackRange && Time.time >= nextAttackAllowedTime)
            {
                BeginAttack(visible);
            }
        }

        /// <summary>
        /// Heads first to where the player was last seen and waits up to 4 s before picking random
        /// points around it.
        /// </summary>
        private void BeginSearching()
        {
            targetPlayer = null;
            movingTowardsTargetPlayer = false;

            SetAgent(chaseSpeed, 0f);
            SetDestinationToPosition(lastKnownPosition);
            nextSearchPointTime = Time.time + 4f;

            ChangeState(KeyboardState.Searching, null);
        }

        /// <summary>
        /// Resumes a chase on any sighting and returns to wandering once `LoseSightSeconds` have
        /// passed since the last sighting. Otherwise it hops between random points within
        /// `SearchRadius` of that spot.
        /// </summary>
        private void TickSearching()
        {
            SetAgent(chaseSpeed, 0f);

            PlayerControllerB seen = FindClosestVisiblePlayer();
            if (seen != null)
            {
                Plugin.Debug($"Found {seen.playerUsername} again - resuming the chase.");
                BeginChase(seen);
                return;
            }

            float secondsSinceSight = Time.time - lastSeenTime;
            if (secondsSinceSight >= settings.LoseSightSeconds)
            {
                Plugin.Debug($"No player seen for {secondsSinceSight:0.0}s - calming down and wandering again.");
                BeginWandering();
                return;
            }

            // Keep searching around the last known position until the patience runs out.
            Vector3 toDestination = destination - transform.position;
            toDestination.y = 0f;
            // A new point is chosen on arrival, within 0.9 m horizontally, or when the point timer
            // runs out, which covers destinations the agent cannot reach.
            if (toDestination.magnitude < 0.9f || Time.time >= nextSearchPointTime)
            {
                Vector3 point = RoundManager.Instance.GetRandomNavMeshPositionInRadius(lastKnownPosition, SearchRadius);
                // If the random point has no path, the search returns to the last known position.
                if (!SetDestinationToPosition(point, true))
                    SetDestinationToPosition(lastKnownPosition);

                nextSearchPointTime = Time.time + Random.Range(2.5f, 4f);
            }
        }

        /// <summary>
        /// Records only the player's feet position and the time; it does not change the target.
        /// </summary>
        private void RememberSighting(PlayerControllerB player)
        {
            lastSeenTime = Time.time;
            lastKnownPosition = player.transform.position;
        }

        /// <summary>
        /// Stops only a search that is running. A failure in `StopSearch` is logged and swallowed,
        /// so a state change can still proceed.
        /// </summary>
        private void StopWanderSearch()
        {
            try
            {
                if (currentSearch != null && currentSearch.inProgress)
                    StopSearch(currentSearch);
            }
            catch (System.Exception error)
            {
                Plugin.Debug($"StopSearch failed: {error.Message}");
            }
        }

        /// <summary>
        /// Does nothing when the agent is missing or disabled, so callers need no checks of their
        /// own.
        /// </summary>
        private void SetAgent(float speed, float stoppingDistance)
        {
            if (agent == null || !agent.enabled) return;

            agent.speed = speed;
            agent.stoppingDistance = stoppingDistance;
        }

        /// <summary>
        /// Applies the state on the server first, then broadcasts it. The target is sent as its
        /// `playerClientId`, which `ApplyState` uses as an index into `allPlayerScripts`; no target
        /// is sent as -1.
        /// </summary>
        private void ChangeState(KeyboardState state, PlayerControllerB target)
        {
            int targetIndex = target != null ? (int)target.playerClientId : -1;

            if (CurrentState != state)
            {
                Plugin.Debug($"State {CurrentState} -> {state}" + (target != null ? $" (target {target.playerUsername})" : ""));
            }

            ApplyState(state, targetIndex);
            SetStateClientRpc((int)state, targetIndex);
        }

        /// <summary>
        /// Shared by the server and clients. The previous index is updated only on a real change,
        /// so re-sending the same state with a new target keeps the earlier previous state. The
        /// target is cleared, then set again only for an in-range index.
        /// </summary>
        private void ApplyState(KeyboardState state, int targetIndex)
        {
            int index = Mathf.Clamp((int)state, 0, 3);

            if (currentBehaviourStateIndex != index)
            {
                previousBehaviourStateIndex = currentBehaviourStateIndex;
                currentBehaviourStateIndex = index;
            }

            if (enemyBehaviourStates != null && index < enemyBehaviourStates.Length)
                currentBehaviourState = enemyBehaviourStates[index];

            targetPlayer = null;
            StartOfRound round = StartOfRound.Instance;
            if (targetIndex >= 0 && round != null && round.allPlayerScripts != null && targetIndex < round.allPlayerScripts.Length)
                targetPlayer = round.allPlayerScripts[targetIndex];
        }

        // ------------------------------------------------------------------
        // Player detection
        // ------------------------------------------------------------------

        private bool IsEligible(PlayerControllerB player)
        {
            // Dead or uncontrolled players are rejected here, then the base targetability check
            // decides.
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) return false;
            return PlayerIsTargetable(player, false, false, true);
        }

        /// <summary>
        /// Blocked by colliders and room geometry, ignoring triggers. The ray aims at the gameplay
        /// camera, or 1.6 m up when there is no camera, then at 1 m up, and passes if either ray is
        /// clear.
        /// </summary>
        private bool HasLineOfSight(Vector3 eyePosition, PlayerControllerB player)
        {
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            Vector3 chest = player.gameplayCamera != null
                ? player.gameplayCamera.transform.position
                : player.transform.position + Vector3.up * 1.6f;

            if (!Physics.Linecast(eyePosition, chest, mask, QueryTriggerInteraction.Ignore))
                return true;

            // Half visible is still visible: try the waist too.
            Vector3 waist = player.transform.position + Vector3.up * 1f;
            return !Physics.Linecast(eyePosition, waist, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Falls back to 0.8 m above the root when no eye transform exists.
        /// </summary>
        private Vector3 EyePosition => eye != null ? eye.position : transform.position + Vector3.up * 0.8f;

        /// <summary>
        /// Returns the nearest eligible player within range, inside the view cone and in line of
        /// sight, or null. Distance is checked first, and anyone no nearer than the current best is
        /// skipped before the angle and raycast work.
        /// </summary>
        private PlayerControllerB FindClosestVisiblePlayer()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return null;

            Vector3 root = transform.position;
            Vector3 eyes = EyePosition;

            Vector3 forward = transform.forward;
            forward.y = 0f;

            float halfFov = settings.DetectionFOV * 0.5f;
            PlayerControllerB best = null;
            float bestDistance = float.MaxValue;

            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                PlayerControllerB player = round.allPlayerScripts[i];
                if (!IsEligible(player)) continue;

                Vector3 toPlayer = player.transform.position - root;
                float distance = toPlayer.magnitude;
                if (distance > settings.DetectionRange || distance >= bestDistance) continue;

                Vector3 toPlayerFlat = toPlayer;
                toPlayerFlat.y = 0f;
                // The cone is skipped when the field of view is almost a full circle, or when the
                // player is within 0.2 m horizontally (0.04 is 0.2 squared), where the angle is
                // meaningless.
                if (halfFov < 179.9f && toPlayerFlat.sqrMagnitude > 0.04f && Vector3.Angle(forward, toPlayerFlat) > halfFov)
                    continue;

                if (!HasLineOfSight(eyes, player)) continue;

                best = player;
                bestDistance = distance;
            }

            return best;
        }

        // ------------------------------------------------------------------
        // Attack
        // ------------------------------------------------------------------

        private void BeginAttack(PlayerControllerB target)
        {
            // Resets the swing's timer, hit flag and hit set, then halts the agent and turns off
            // its own rotation so that `FaceTowards` alone sets the facing during the swing.
            attackTimer = 0f;
            impactResolved = false;
            playersHitThisSwing.Clear();

            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;

            if (agent != null && agent.enabled)
            {
                agent.speed = 0f;
                agent.velocity = Vector3.zero;
                agent.updateRotation = false; // the whip drives the facing now
            }

            Plugin.Debug($"Body-whip started against {target.playerUsername}.");
            ChangeState(KeyboardState.Attacking, target);
            // Only starts the animation and sound on clients; hits are judged separately on the
            // server by `ResolveImpact`.
            BeginWhipClientRpc();
        }

        /// <summary>
        /// Driven from `Update` by frame time. It turns toward the target at 540 degrees per second
        /// during wind-up, checks for hits inside the impact window, and ends the attack at 1 s.
        /// </summary>
        private void ServerAttackTick(float dt)
        {
            attackTimer += dt;

            // It can track the target while it winds up, then the facing locks for the strike.
            if (attackTimer < WindUpTime && targetPlayer != null)
                FaceTowards(targetPlayer.transform.position, 540f * dt);

            if (!impactResolved && attackTimer >= ImpactWindowStart)
            {
                ResolveImpact();

                // When a long frame jumps from before 0.43 s to past 0.55 s, the check still runs
                // once before the window closes.
                if (attackTimer >= ImpactWindowEnd)
                    impactResolved = true;
            }

            if (attackTimer >= AttackDuration)
            {
                EndAttack(interrupted: false);
            }
        }

        /// <summary>
        /// Strikes each controlled, living player who is within range, close in height, inside the
        /// 140-degree sweep and in line of sight, and who has not been struck yet this swing. Array
        /// index `i` identifies the player in the RPC.
        /// </summary>
        private void ResolveImpact()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return;

            Vector3 root = transform.position;
            Vector3 eyes = EyePosition;
            Vector3 forward = transform.forward;
            forward.y = 0f;
            // When the flattened forward is near zero, world forward is used so the angle test and
            // the fallback push still have a direction.
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;

            // A little grace, since the agent may not have fully closed the last inch.
            float range = settings.AttackRange + HitRangeTolerance;

            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                PlayerControllerB player = round.allPlayerScripts[i];
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                if (playersHitThisSwing.Contains(i)) continue; // one strike per player per swing

                Vector3 toPlayer = player.transform.position - root;
                if (Mathf.Abs(toPlayer.y) > MaxHitHeightDifference) continue;

                toPlayer.y = 0f;
                float distance = toPlayer.magnitude;
                if (distance > range) continue;

                // No angle check when already overlapping.
                if (distance > 0.3f && Vector3.Angle(forward, toPlayer) > HitHalfAngle) continue;

                if (!HasLineOfSight(eyes, player)) continue;

                playersHitThisSwing.Add(i);

                // The push points away from the enemy; for a player within 5 cm, it uses the
                // enemy's forward instead. Example: a knockback force of 10 and an upward force of
                // 4 along world forward gives (0, 4, 10).
                Vector3 horizontal = distance > 0.05f ? toPlayer / distance : forward;
                Vector3 knockback = horizontal * settings.KnockbackForce + Vector3.up * settings.KnockbackUpwardForce;

                Plugin.Debug($"Body-whip hit {player.playerUsername}: {settings.AttackDamage} damage, knockback {knockback}.");
                WhipHitClientRpc(i, settings.AttackDamage, knockback);
            }
        }

        /// <summary>
        /// Closes the hit window, restores agent rotation and starts the cooldown. It then chases
        /// whoever is visible, or searches when no one is.
        /// </summary>
        private void EndAttack(bool interrupted)
        {
            impactResolved = true;

            if (agent != null && agent.enabled)
                agent.updateRotation = true; // back to following velocity

            nextAttackAllowedTime = Time.time + settings.AttackCooldown;

            // An interrupted swing stops the whip animation on every client;
            // a completed one ends on its own.
            if (interrupted)
                StopWhipClientRpc();

            PlayerControllerB again = FindClosestVisiblePlayer();
            if (again != null)
            {
                RememberSighting(again);
                moveTowardsDestination = true;
                SetMovingTowardsTargetPlayer(again);
                // After a stun interruption the speed stays zero, because the stun check in
                // `Update` keeps the agent stopped; the next chase tick restores the speed.
                SetAgent(interrupted ? 0f : chaseSpeed, ChaseStoppingDistance);
                ChangeState(KeyboardState.Chasing, again);
            }
            else
            {
                BeginSearching();
            }
        }

        /// <summary>
        /// Runs each frame while chasing, turning at 200 degrees per second once the target is
        /// close.
        /// </summary>
        private void ServerFaceTargetWhenClose(float dt)
        {
            // Turns the body onto the target while the agent is still closing the last
            // bit of gap, so the strike direction matches what the model shows.
            if (targetPlayer == null) return;

            Vector3 toTarget = targetPlayer.transform.position - transform.position;
            toTarget.y = 0f;

            // AttackRange + 0.5 m, compared squared, so with a range of 2 turning starts inside
            // 2.5 m.
            float turnDistance = settings.AttackRange + 0.5f;
            if (toTarget.sqrMagnitude < turnDistance * turnDistance)
                FaceTowards(targetPlayer.transform.position, 200f * dt);
        }

        /// <summary>
        /// Rotates only around the vertical axis, by at most `maxDegrees` per call. It does nothing
        /// when the target is within 0.1 m horizontally, where the direction is unstable.
        /// </summary>
        private void FaceTowards(Vector3 worldPosition, float maxDegrees)
        {
            Vector3 direction = worldPosition - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f) return;

            Quaternion target = Quaternion.LookRotation(direction.normalized, Vector3.up);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, target, maxDegrees);
        }

        // ------------------------------------------------------------------
        // Clack
        // ------------------------------------------------------------------

        private void ServerClackTick()
        {
            // Clacks happen only while wandering. The next time is the interval times a random
            // factor from 0.9 to 1.1; for example, an interval of 5 s gives 4.5 to 5.5 s.
            if (CurrentState != KeyboardState.Wandering || Time.time < nextClackTime) return;

            nextClackTime = Time.time + settings.NormalClackInterval * Random.Range(0.9f, 1.1f);

            int available = 0;
            for (int i = 0; i < AudioLibrary.Clacks.Length; i++)
            {
                if (AudioLibrary.Clacks[i] != null) available++;
            }
            if (available == 0) return;

            // Pick a loaded clip, avoiding an immediate repeat when there is a choice.
            int clipIndex;
            int attempts = 0;
            // Tries up to 16 random slots, rejecting empty ones, and rejecting the last-played
            // clip when more than one clip is loaded. If the tries run out, the chosen slot may
            // still be empty, so it is checked again below.
            do
            {
                clipIndex = Random.Range(0, AudioLibrary.Clacks.Length);
                attempts++;
            }
            while (attempts < 16 && (AudioLibrary.Clacks[clipIndex] == null || (available > 1 && clipIndex == lastClackIndex)));

            if (AudioLibrary.Clacks[clipIndex] == null) return;

            lastClackIndex = clipIndex;
            PlayClackClientRpc(clipIndex);
        }

        // ------------------------------------------------------------------
        // Network messages
        // ------------------------------------------------------------------

        [ClientRpc]
        public void SyncHostSettingsClientRpc(float hostHoverHeight)
        {
            // The value is clamped to 0–3 m, and the flag stops `Start` from overwriting it with
            // the local config.
            hostSettingsReceived = true;
            hoverHeight = Mathf.Clamp(hostHoverHeight, 0f, 3f);
        }

        /// <summary>
        /// The host already applied the state in `ChangeState`, so it returns early here rather
        /// than applying the state twice.
        /// </summary>
        [ClientRpc]
        public void SetStateClientRpc(int state, int targetPlayerIndex)
        {
            // ApplyState already ran on the server when the state changed.
            if (IsServer) return;

            ApplyState((KeyboardState)Mathf.Clamp(state, 0, 3), targetPlayerIndex);
        }

        /// <summary>
        /// Each client also checks its own copy of the state, so a clack that arrives after the
        /// enemy turned aggressive or died stays silent.
        /// </summary>
        [ClientRpc]
        public void PlayClackClientRpc(int clipIndex)
        {
            if (isEnemyDead || CurrentState != KeyboardState.Wandering) return;
            if (creatureSFX == null || clipIndex < 0 || clipIndex >= AudioLibrary.Clacks.Length) return;

            AudioClip clip = AudioLibrary.Clacks[clipIndex];
            if (clip != null) creatureSFX.PlayOneShot(clip);
        }

        /// <summary>
        /// Restarts the local animation from zero and plays the attack sound once.
        /// </summary>
        [ClientRpc]
        public void BeginWhipClientRpc()
        {
            if (isEnemyDead) return;

            whipAnimationPlaying = true;
            whipAnimationTime = 0f;

            if (creatureSFX != null && AudioLibrary.Attack != null)
                creatureSFX.PlayOneShot(AudioLibrary.Attack);
        }

        /// <summary>
        /// Sent only for an interrupted swing; a completed swing ends itself when the local timer
        /// passes 1 s.
        /// </summary>
        [ClientRpc]
        public void StopWhipClientRpc()
        {
            whipAnimationPlaying = false;
        }

        /// <summary>
        /// Every client receives this, but only the struck player's own client acts, so damage is
        /// applied exactly once and by the player who owns that controller.
        /// </summary>
        [ClientRpc]
        public void WhipHitClientRpc(int playerIndex, int damage, Vector3 knockback)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return;
            if (playerIndex < 0 || playerIndex >= round.allPlayerScripts.Length) return;

            PlayerControllerB player = round.allPlayerScripts[playerIndex];
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            if (player == null || player != local) return; // everyone else reacts on their own client
            if (player.isPlayerDead || !player.isPlayerControlled) return;

            Plugin.Debug($"Struck by the keyboard: {damage} damage, knockback {knockback}. Health before: {player.health}.");

            // Damage of zero or less skips `DamagePlayer`, but the extra shove below can still
            // apply.
            if (damage > 0)
                player.DamagePlayer(damage, true, true, CauseOfDeath.Bludgeoning, 0, false, knockback);

            // DamagePlayer already carries the knockback itself, so only give an extra
            // shove when the blow did not kill (which would launch a corpse).
            if (!player.isPlayerDead)
                ApplyKnockback(player, knockback);
        }

        /// <summary>
        /// Adds the push to the player's fading external force. An upward push on a grounded player
        /// gets 7.5 extra upward, so an upward force of 4 becomes 11.5 on the ground.
        /// </summary>
        private static void ApplyKnockback(PlayerControllerB player, Vector3 knockback)
        {
            if (knockback.sqrMagnitude < 0.0001f) return;

            Vector3 shove = knockback;
            if (shove.y > 0.01f)
            {
                CharacterController controller = player.GetComponent<CharacterController>();
                if (controller != null && controller.isGrounded)
                    shove.y += GroundReleaseBoost;
            }

            player.externalForceAutoFade += shove;
        }

        // ------------------------------------------------------------------
        // Audio
        // ------------------------------------------------------------------

        private void UpdateAudio()
        {
            // Aggressive means alive and in any state other than Wandering; this is worked out
            // from the mirrored state on each client.
            bool aggressive = !isEnemyDead && CurrentState != KeyboardState.Wandering;

            // The angry cry loops for as long as the keyboard is aggressive.
            if (aggressive && !wasAggressive && creatureSFX != null)
                creatureSFX.Stop(); // abort the wander clack's leftover tail

            // Called every frame, so a loop that stopped for any reason restarts on the next frame
            // while the enemy is still aggressive.
            wasAggressive = aggressive;
            SetAngryLoop(aggressive);
        }

        /// <summary>
        /// Turning on does nothing while the loop is already playing or when no angry clip is
        /// loaded. Turning off clears only a loop this method started, leaving other voice audio
        /// untouched.
        /// </summary>
        private void SetAngryLoop(bool on)
        {
            if (creatureVoice == null) return;

            if (on)
            {
                if (angryLoopOn && creatureVoice.isPlaying) return;

                AudioClip clip = AudioLibrary.Angry;
                if (clip == null) return;

                angryLoopOn = true;
                creatureVoice.clip = clip;
                creatureVoice.loop = true;
                creatureVoice.Play(); // restarts if it had halted
            }
            else if (angryLoopOn)
            {
                angryLoopOn = false;
                creatureVoice.Stop();
                creatureVoice.loop = false;
                creatureVoice.clip = null;
            }
        }

        /// <summary>
        /// Builds the model's local pose from scratch each frame, layering the bob, tilt, noise
        /// shake and whip offsets, then clamps the height to just above the floor.
        /// </summary>
        private void UpdateVisual(float dt)
        {
            if (modelRoot == null) return;

            bool aggressive = !isEnemyDead && CurrentState != KeyboardState.Wandering;
            // Moves 3.5 per second, so the full change between calm and aggressive takes about
            // 0.29 s.
            aggressionBlend = Mathf.MoveTowards(aggressionBlend, aggressive ? 1f : 0f, dt * 3.5f);

            UpdateTint();

            // Lowest the model may sit above the floor.
            float floorHeight = 0.02f;

            if (isEnemyDead)
            {
                // Death drop: slump flat onto the floor.
                deathBlend = Mathf.MoveTowards(deathBlend, 1f, dt * 2.2f);
                float drop = deathBlend * deathBlend;

                modelRoot.localPosition = new Vector3(
                    0f,
                    Mathf.Lerp(Mathf.Max(hoverHeight, floorHeight), 0.1f, drop),
                    Mathf.Lerp(0f, KeyboardModel.Height * 0.5f, drop));
                modelRoot.localRotation = Quaternion.Euler(Mathf.Lerp(EnemyPrefabFactory.RestPitch, -90f, drop), 0f, 0f);
                return;
            }

            float time = Time.time + noiseSeed;

            // Hover bob: sharper and faster when angry.
            float bob = Mathf.Sin(time * Mathf.Lerp(1.7f, 6.5f, aggressionBlend)) * Mathf.Lerp(0.045f, 0.03f, aggressionBlend);
            Vector3 position = new Vector3(0f, hoverHeight + bob, 0f);

            // Facing tilt (pitch) — nose down a little, increased when aggressive.
            float pitch = EnemyPrefabFactory.RestPitch + aggressionBlend * 12f + Mathf.Sin(time * 0.8f) * 1.5f;
            float roll = Mathf.Sin(time * 0.55f) * 3f * (1f - aggressionBlend);
            float yaw = Mathf.Sin(time * 1.1f) * 2.5f;

            // Agitation shake — perlin noise per axis keeps it organic instead of a fixed
            // sine. Damped while the whip animation is playing so it doesn't fight it.
            float agitation = aggressionBlend * (whipAnimationPlaying ? 0.35f : 1f);
            if (agitation > 0.001f)
            {
                float n = time * 17f;
                pitch += (Mathf.PerlinNoise(n, 0.3f) - 0.5f) * 14f * agitation;
                roll += (Mathf.PerlinNoise(0.7f, n) - 0.5f) * 12f * agitation;
                yaw += (Mathf.PerlinNoise(n, n * 0.37f + 5f) - 0.5f) * 18f * agitation;

                position.x += (Mathf.PerlinNoise(n * 1.3f, 9.1f) - 0.5f) * 0.06f * agitation;
                position.y += (Mathf.PerlinNoise(3.3f, n * 1.1f) - 0.5f) * 0.06f * agitation;
            }

            // Body-whip animation (local, purely cosmetic) — wind-up, forward swing, recovery.
            if (whipAnimationPlaying)
            {
                whipAnimationTime += dt;
                float t = whipAnimationTime;

                // Each phase ends at the values where the next one begins, for example -44
                // degrees, -0.30 z and 0.20 y at 0.35 s, so the motion has no jumps.
                if (t < WindUpTime)
                {
                    // Cubic ease-out: fast at first, slowing to k = 1 at 0.35 s.
                    float k = 1f - Mathf.Pow(1f - t / WindUpTime, 3f);
                    pitch += Mathf.Lerp(0f, -44f, k);
                    position.z -= Mathf.Lerp(0f, 0.30f, k);
                    position.y += Mathf.Lerp(0f, 0.20f, k);
                }
                else if (t < ImpactWindowEnd)
                {
                    // Example: at t = 0.45 s, k = 0.5 squared = 0.25, so the pitch is -44 + 0.25 ×
                    // 130 = -11.5 degrees.
                    float k = (t - WindUpTime) / SwingTime;
                    k *= k; // ease-in: the strike accelerates into the impact
                    pitch += Mathf.Lerp(-44f, 86f, k);
                    position.z += Mathf.Lerp(-0.30f, 1.40f, k);
                    position.y += Mathf.Lerp(0.20f, -0.06f, k);
                }
                else if (t < AttackDuration)
                {
                    // Recovery starts at 0.55 s and eases back to rest over 0.45 s, reaching zero
                    // offset at 1 s.
                    float k = Mathf.SmoothStep(0f, 1f, (t - WindUpTime - SwingTime) / RecoveryTime);
                    pitch += Mathf.Lerp(86f, 0f, k);
                    position.z += Mathf.Lerp(1.40f, 0f, k);
                    position.y += Mathf.Lerp(-0.06f, 0f, k);
                    yaw += Mathf.Sin(k * Mathf.PI * 3f) * (1f - k) * 7f; // slap-stick wobble
                }
                else
                {
                    // The animation clears itself on every client once it passes `AttackDuration`.
                    whipAnimationPlaying = false;
                }
            }

            if (position.y < floorHeight)
                position.y = floorHeight;

            modelRoot.localPosition = position;
            modelRoot.localRotation = Quaternion.Euler(pitch, yaw, roll);
        }

        private void UpdateTint()
        {
            if (keyboardRenderer == null || propertyBlock == null) return;
            // The tint is written only after a change of at least 0.01, so a steady blend causes
            // no property writes.
            if (Mathf.Abs(aggressionBlend - appliedTint) < 0.01f) return;

            appliedTint = aggressionBlend;

            // Blends from white toward a soft red as the blend goes from 0 to 1.
            var tint = Color.Lerp(Color.white, new Color(1f, 0.52f, 0.48f, 1f), aggressionBlend);
            keyboardRenderer.GetPropertyBlock(propertyBlock);
            propertyBlock.SetColor(KeyboardModel.BaseColorId, tint);
            keyboardRenderer.SetPropertyBlock(propertyBlock);
        }
    }
}
