/*
 * Builds the keyboard enemy entirely in code: a network prefab with child objects, the EnemyType
 * that describes its spawning, and its bestiary terminal entry. CreatePrefab assembles the
 * hierarchy and wires every component into the EvilTimKeyboardAI it adds; CreateEnemyType then
 * needs that same prefab, because it fetches that AI component to give it a reference back to the
 * new type. Meshes, materials and sound clips are copied by reference from KeyboardModel and
 * AudioLibrary when these methods run, so those must already be loaded, or null is stored. Every
 * object and asset created here is marked HideAndDontSave.
 */
using System;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace EvilTimKeyboard
{
    /// <summary>
    /// Builds the keyboard at runtime, completely in code.
    ///
    /// Shape of the prefab:
    ///
    ///   EvilTimKeyboard                 NetworkObject, NavMeshAgent, Animator (off), AI
    ///   +-- ModelRoot                   pitched model root
    ///   |   +-- KeyboardMesh            the keyboard mesh + material, layer 19
    ///   +-- Eye                         detection origin
    ///   +-- Collision                   trigger box with EnemyAICollisionDetect
    ///   +-- ScanNode                    enemy scan node, layer 22
    ///   +-- MapDot                      ship map marker, layer 14
    ///   +-- CreatureVoice               voice audio source
    ///   +-- CreatureSFX                 sound effect audio source
    /// </summary>
    internal static class EnemyPrefabFactory
    {
        /// <summary>
        /// CreateChild puts each object on one of these layers: the scan node and map dot get their
        /// own, and all other parts use LayerEnemies.
        /// </summary>
        public const int LayerMapRadar = 14;
        public const int LayerEnemies = 19;
        public const int LayerScanNode = 22;

        public const string ModelRootName = "ModelRoot";
        public const string KeyboardMeshName = "KeyboardMesh";
        public const string EyeName = "Eye";
        public const string CollisionName = "Collision";
        public const string ScanNodeName = "ScanNode";
        public const string MapDotName = "MapDot";
        public const string VoiceName = "CreatureVoice";
        public const string SfxName = "CreatureSFX";

        /// <summary>Initial pitch of the model root (pitched back a touch).</summary>
        public const float RestPitch = -14f;

        /// <summary>
        /// Returns a root whose AI already holds every component reference it uses; the enemyType
        /// reference is filled in later by CreateEnemyType.
        /// </summary>
        public static GameObject CreatePrefab()
        {
            GameObject root = NetworkPrefabs.CreateNetworkPrefab("EvilTimKeyboard");
            root.layer = LayerEnemies;

            // The lines below rely on CreateNetworkPrefab having added a NetworkObject; without
            // one, GetComponent returns null and the next assignment throws.
            NetworkObject netObj = root.GetComponent<NetworkObject>();
            // In Netcode, this keeps the enemy spawned when the client that owns it disconnects.
            netObj.DontDestroyWithOwner = true;

            NavMeshAgent agent = root.AddComponent<NavMeshAgent>();
            agent.radius = 0.5f;
            agent.height = 1.4f;
            agent.baseOffset = 0f;
            agent.speed = 2.3f;
            agent.acceleration = 14f;
            agent.angularSpeed = 220f;
            // With a zero stopping distance the agent drives all the way to each destination, and
            // auto-braking slows it on arrival.
            agent.stoppingDistance = 0f;
            agent.autoBraking = true;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;

            Animator animator = root.AddComponent<Animator>();
            // The Animator exists only so creatureAnimator is not null; it is disabled, so it
            // plays nothing.
            animator.enabled = false;

            // ----- model -----
            GameObject modelRoot = CreateChild(root, ModelRootName, LayerEnemies);
            // Lifts the model 0.3 above the root and tilts it RestPitch degrees, -14, about the x
            // axis.
            modelRoot.transform.localPosition = new Vector3(0f, 0.3f, 0f);
            modelRoot.transform.localRotation = Quaternion.Euler(RestPitch, 0f, 0f);

            GameObject meshObject = CreateChild(modelRoot, KeyboardMeshName, LayerEnemies);
            MeshFilter meshFilter = meshObject.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = KeyboardModel.KeyboardMesh;
            MeshRenderer keyboardRenderer = meshObject.AddComponent<MeshRenderer>();
            keyboardRenderer.sharedMaterial = KeyboardModel.KeyboardMaterial;
            keyboardRenderer.shadowCastingMode = ShadowCastingMode.On;

            GameObject eye = CreateChild(root, EyeName, LayerEnemies);
            // The eye sits 0.8 up and 0.1 forward of the root, where detection is measured from.
            eye.transform.localPosition = new Vector3(0f, 0.8f, 0.1f);

            // ----- colliders -----
            GameObject collision = CreateChild(root, CollisionName, LayerEnemies);
            TrySetTag(collision, "Enemy");
            BoxCollider triggerBox = collision.AddComponent<BoxCollider>();
            triggerBox.isTrigger = true;
            triggerBox.center = new Vector3(0f, 0.7f, 0f);
            triggerBox.size = new Vector3(1.9f, 1.1f, 0.7f);
            // Unity sends trigger events only when one of the colliders has a Rigidbody; kinematic
            // and without gravity, it follows the enemy instead of falling.
            Rigidbody rb = collision.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            // Its mainScript stays unset until the AI exists, further down.
            EnemyAICollisionDetect damageDetector = collision.AddComponent<EnemyAICollisionDetect>();

            // ----- scan node -----
            GameObject scanNode = CreateChild(root, ScanNodeName, LayerScanNode);
            TrySetTag(scanNode, "DoNotSet");
            scanNode.transform.localPosition = new Vector3(0f, 0.8f, 0f);
            BoxCollider scanTrigger = scanNode.AddComponent<BoxCollider>();
            scanTrigger.size = Vector3.one;
            ScanNodeProperties scan = scanNode.AddComponent<ScanNodeProperties>();
            scan.headerText = "Evil Tim Keyboard";
            scan.subText = "CLACK CLACK CLACK";
            scan.nodeType = 1;
            scan.minRange = 1;
            // The node can be scanned from 1 to 15 units away and needs line of sight.
            scan.maxRange = 15;
            scan.requiresLineOfSight = true;
            scan.scrapValue = 0;
            scan.creatureScanID = -1;

            // ----- ship map dot -----
            GameObject mapDot = CreateChild(root, MapDotName, LayerMapRadar);
            TrySetTag(mapDot, "DoNotSet");
            mapDot.transform.localPosition = new Vector3(0f, 1f, 0f);
            mapDot.AddComponent<MeshFilter>().sharedMesh = KeyboardModel.MapDotMesh;
            MeshRenderer mapDotRenderer = mapDot.AddComponent<MeshRenderer>();
            mapDotRenderer.sharedMaterial = KeyboardModel.MapDotMaterial;
            mapDotRenderer.shadowCastingMode = ShadowCastingMode.Off;

            // ----- audio -----
            AudioSource voice = CreateAudioSource(root, VoiceName, 0.9f);
            AudioSource sfx = CreateAudioSource(root, SfxName, 1f);

            // ----- AI -----
            EvilTimKeyboardAI ai = root.AddComponent<EvilTimKeyboardAI>();
            ai.agent = agent;
            ai.creatureAnimator = animator;
            ai.creatureVoice = voice;
            ai.creatureSFX = sfx;
            ai.eye = eye.transform;
            ai.modelRoot = modelRoot.transform;
            ai.keyboardRenderer = keyboardRenderer;
            ai.mapDotRenderer = mapDotRenderer;
            // An empty array instead of null, so loops over the skinned renderers simply do
            // nothing.
            ai.skinnedMeshRenderers = new SkinnedMeshRenderer[0];
            // Both renderers are listed, so the map dot is grouped with the keyboard mesh.
            ai.meshRenderers = new MeshRenderer[] { keyboardRenderer, mapDotRenderer };

            ai.AIIntervalTime = 0.1f;
            ai.updatePositionThreshold = 0.25f;
            ai.syncMovementSpeed = 0.22f;
            ai.exitVentAnimationTime = 0f;
            // The prefab starts at the AI's MaxHealth constant, so a change there also changes the
            // spawn health.
            ai.enemyHP = EvilTimKeyboardAI.MaxHealth;
            // Each state's position in this array is its index: Wandering 0, Chasing 1, Attacking
            // 2, Searching 3.
            ai.enemyBehaviourStates = new EnemyBehaviourState[]
            {
                new EnemyBehaviourState { name = "Wandering", parameterString = string.Empty },
                new EnemyBehaviourState { name = "Chasing", parameterString = string.Empty },
                new EnemyBehaviourState { name = "Attacking", parameterString = string.Empty },
                new EnemyBehaviourState { name = "Searching", parameterString = string.Empty },
            };
            // Holds whatever AudioLibrary.Attack references at build time, which is null if that
            // clip was not loaded.
            ai.dieSFX = AudioLibrary.Attack;

            // Links the trigger box back to the AI, closing the loop started when the detector was
            // added.
            damageDetector.mainScript = ai;

            return root;
        }

        /// <summary>
        /// Builds the EnemyType in code.
        /// </summary>
        public static EnemyType CreateEnemyType(GameObject prefab, PluginConfig config)
        {
            // The prefab must come from CreatePrefab: the back-reference step fetches its
            // EvilTimKeyboardAI, and a prefab without one throws a NullReferenceException.
            EnemyType enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemyType.name = "EvilTimKeyboard";
            enemyType.hideFlags = HideFlags.HideAndDontSave;

            enemyType.enemyName = "EvilTimKeyboard";
            enemyType.enemyPrefab = prefab;
            // Both curves are flat at 1 from 0 to 1, so neither value changes with the curve's
            // input.
            enemyType.probabilityCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            enemyType.numberSpawnedFalloff = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            enemyType.useNumberSpawnedFalloff = false;
            enemyType.spawningDisabled = false;
            enemyType.spawnFromWeeds = false;
            enemyType.spawnInGroupsOf = 1;
            enemyType.requireNestObjectsToSpawn = false;
            enemyType.increasedChanceInterior = -1;

            enemyType.PowerLevel = 1;
            // A disabled enemy gets 0, and negative counts are clamped: MaxSpawnCount -3 gives 0,
            // while 2 with the enemy enabled gives 2.
            enemyType.MaxCount = config.EnemyEnabled.Value ? Mathf.Max(0, config.MaxSpawnCount.Value) : 0;
            enemyType.isOutsideEnemy = false;
            enemyType.isDaytimeEnemy = false;
            enemyType.normalizedTimeInDayToLeave = 1f;

            enemyType.stunTimeMultiplier = 1f;
            // A zero multiplier here, next to a stun time multiplier of 1.
            enemyType.stunGameDifficultyMultiplier = 0f;
            enemyType.doorSpeedMultiplier = 0.4f;
            enemyType.canBeStunned = true;
            enemyType.canDie = true;
            enemyType.canBeDestroyed = true;
            enemyType.destroyOnDeath = false;
            enemyType.canSeeThroughFog = false;
            enemyType.disableAnimatorWhenFar = false;

            // Must not shove the player around.
            enemyType.pushPlayerForce = 0f;
            enemyType.pushPlayerDistance = 0f;
            enemyType.SizeLimit = NavSizeLimit.NoLimit;
            enemyType.EnemySize = EnemySize.Giant;
            enemyType.WaterType = EnemyWaterType.Default;

            enemyType.timeToPlayAudio = 0f;
            enemyType.loudnessMultiplier = 1f;

            // The same middle clack serves both hit sounds; every clip here is null if
            // AudioLibrary has not loaded it.
            enemyType.hitBodySFX = AudioLibrary.Clacks[1];
            enemyType.hitEnemyVoiceSFX = AudioLibrary.Clacks[1];
            enemyType.deathSFX = AudioLibrary.Attack;
            enemyType.stunSFX = AudioLibrary.Clacks[0];
            // Empty arrays rather than null, for code that loops over these lists.
            enemyType.miscAnimations = new MiscAnimation[0];
            enemyType.audioClips = new AudioClip[0];

            // Back-reference from the AI to its type.
            prefab.GetComponent<EvilTimKeyboardAI>().enemyType = enemyType;
            // The type is returned to the caller, which has to register it; nothing here does.
            return enemyType;
        }

        public static TerminalNode CreateBestiaryNode()
        {
            // A separate asset that holds the bestiary text; like the others, it is hidden and
            // kept across scene loads.
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = "EvilTimKeyboardFile";
            node.hideFlags = HideFlags.HideAndDontSave;

            node.creatureName = "Evil Tim Keyboard";
            node.creatureFileID = -1;
            node.clearPreviousText = true;
            // A limit of 35 typed characters, with any previous terminal text cleared first.
            node.maxCharactersToType = 35;

            // Lines are joined with explicit newlines, so the text's layout is fixed here; the
            // long paragraphs rely on the terminal to wrap them.
            node.displayText =
                "EVIL TIM KEYBOARD\n" +
                "\n" +
                "Sigurd's danger level: 15%\n" +
                "\n" +
                "Scientific name: Claviatura malevola\n" +
                "\n" +
                "A two-metre office keyboard that drifts around the facility a hand's width " +
                "above the floor, clacking to itself every few seconds. It is slow and it can " +
                "only see a few steps ahead of its own keys, so it is easy to walk away from " +
                "- but if it spots you it starts hammering furiously and gives chase.\n" +
                "\n" +
                "Up close it leans back and whips its whole body into you. It barely hurts " +
                "but it WILL send you flying, so do not let it corner you next to a pit. " +
                "Break line of sight for about ten seconds and it calms down.\n" +
                "\n" +
                "Who is Tim? we dont ask - Sigurd\n" +
                "\n";

            return node;
        }

        // ------------------------------------------------------------------
        // Small builders
        // ------------------------------------------------------------------

        private static GameObject CreateChild(GameObject parent, string name, int layer)
        {
            // SetParent with worldPositionStays false keeps the new child at zero local position
            // and rotation under its parent, so the callers' local offsets apply directly.
            GameObject go = new GameObject(name);
            go.layer = layer;
            go.hideFlags = HideFlags.HideAndDontSave;
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>
        /// Every source is placed 0.8 above its parent and never plays on its own, since
        /// playOnAwake and loop are off.
        /// </summary>
        private static AudioSource CreateAudioSource(GameObject parent, string name, float volume)
        {
            GameObject go = CreateChild(parent, name, LayerEnemies);
            go.transform.localPosition = new Vector3(0f, 0.8f, 0f);
            AudioSource source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.volume = volume;
            // Fully 3D with linear rolloff: full volume within 3 units, silent at 24; at 13.5
            // units the level is half, so the 0.9 voice plays at about 0.45.
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 3f;
            source.maxDistance = 24f;
            source.dopplerLevel = 0.4f;
            source.spread = 30f;
            return source;
        }

        /// <summary>
        /// Sets a tag; if the tag is not defined in this game build the object stays untagged.
        /// </summary>
        private static void TrySetTag(GameObject gameObject, string tag)
        {
            // Unity throws when assigning a tag that is not defined, so any failure here leaves
            // the object untagged and only logs a warning.
            try
            {
                gameObject.tag = tag;
            }
            catch (Exception)
            {
                Plugin.Log.LogWarning("Tag '" + tag + "' is not defined in this game version - '" +
                                      gameObject.name + "' stays untagged.");
            }
        }
    }
}
