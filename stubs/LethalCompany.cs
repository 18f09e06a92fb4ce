// Stand-in for the game Lethal Company (its global namespace and GameNetcodeStuff), which no
// registry serves. It holds only what the plugin, the example and the tests call, run as the game
// runs it on a host: EnemyAI's loop (stun timer, AI interval, search routine, moving the agent,
// hits, death, stun), players that take damage and knockback on a flat floor at y = 0, and the
// round that hosts them, with its walls, and spawns a registered enemy up to its MaxCount.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum CauseOfDeath { Unknown, Bludgeoning }

public enum NavSizeLimit { NoLimit }

public enum EnemySize { Tiny, Medium, Giant }

public enum EnemyWaterType { Default }

public class MiscAnimation { }

public class EnemyBehaviourState
{
    public string name;
    public string parameterString;
}

public class AISearchRoutine
{
    public bool inProgress;
    public bool loopSearch;
    public bool randomized;
    public float searchWidth = 10f;
    public Vector3 currentSearchStartPosition;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public AnimationCurve probabilityCurve, numberSpawnedFalloff;
    public bool useNumberSpawnedFalloff, spawningDisabled, spawnFromWeeds, requireNestObjectsToSpawn;
    public int spawnInGroupsOf = 1, increasedChanceInterior = -1, MaxCount = 1, numberSpawned;
    public float PowerLevel = 1f;
    public bool isOutsideEnemy, isDaytimeEnemy;
    public float normalizedTimeInDayToLeave = 1f, stunTimeMultiplier = 1f, stunGameDifficultyMultiplier, doorSpeedMultiplier = 1f;
    public bool canBeStunned = true, canDie = true, canBeDestroyed, destroyOnDeath, canSeeThroughFog, disableAnimatorWhenFar;
    public float pushPlayerForce, pushPlayerDistance;
    public NavSizeLimit SizeLimit;
    public EnemySize EnemySize;
    public EnemyWaterType WaterType;
    public float timeToPlayAudio, loudnessMultiplier = 1f;
    public AudioClip hitBodySFX, hitEnemyVoiceSFX, deathSFX, stunSFX;
    public MiscAnimation[] miscAnimations;
    public AudioClip[] audioClips;
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType;
    public string creatureName;
    public int creatureFileID = -1;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange, maxRange, scrapValue, creatureScanID = -1;
    public bool requiresLineOfSight;
}

public abstract class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureVoice, creatureSFX;
    public Transform eye;
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public MeshRenderer[] meshRenderers;
    public float AIIntervalTime = 0.2f, updatePositionThreshold = 1f, syncMovementSpeed = 0.22f, exitVentAnimationTime = 1f;
    public int enemyHP = 3;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex, previousBehaviourStateIndex;
    public AudioClip dieSFX;
    public bool isEnemyDead;
    public float stunNormalizedTimer;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer, moveTowardsDestination;
    public Vector3 destination;
    public AISearchRoutine currentSearch;
    private float aiIntervalTimer;

    public virtual void Start() => aiIntervalTimer = AIIntervalTime;

    public virtual void Update()
    {
        if (stunNormalizedTimer > 0f) stunNormalizedTimer -= Time.deltaTime;
        if (isEnemyDead || !IsOwner) return;

        if (movingTowardsTargetPlayer && targetPlayer != null) destination = targetPlayer.transform.position;

        aiIntervalTimer -= Time.deltaTime;
        if (aiIntervalTimer > 0f) return;
        aiIntervalTimer = AIIntervalTime;
        DoAIInterval();
    }

    /// <summary>Moves the search on to its next point on arrival, and sends the agent on its way.</summary>
    public virtual void DoAIInterval()
    {
        if (currentSearch != null && currentSearch.inProgress)
        {
            Vector3 toPoint = destination - transform.position;
            toPoint.y = 0f;
            if (toPoint.magnitude < 1f) NextSearchPoint();
        }
        if (moveTowardsDestination && agent != null && agent.enabled) agent.SetDestination(destination);
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch)
    {
        if (currentSearch != null) StopSearch(currentSearch);
        currentSearch = newSearch;
        newSearch.currentSearchStartPosition = startOfSearch;
        newSearch.inProgress = true;
        NextSearchPoint();
    }

    public void StopSearch(AISearchRoutine search)
    {
        search.inProgress = false;
        if (currentSearch == search) currentSearch = null;
    }

    private void NextSearchPoint() => SetDestinationToPosition(
        RoundManager.Instance.GetRandomNavMeshPositionInRadius(currentSearch.currentSearchStartPosition, currentSearch.searchWidth));

    /// <summary>
    /// This always returns true and ignores checkForPath here; in the game, a path check can return
    /// false when no path reaches the position.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        moveTowardsDestination = true;
        destination = position;
        return true;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
    }

    /// <summary>
    /// Here only alive, controlled players count, and the three flags are ignored, whereas the game
    /// also weighs whether the player is in the ship or inside the facility.
    /// </summary>
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool overrideInsideShipCheck = false) =>
        playerScript.isPlayerControlled && !playerScript.isPlayerDead;

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (playHitSFX && creatureSFX != null && enemyType != null) creatureSFX.PlayOneShot(enemyType.hitBodySFX);
    }

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || !enemyType.canBeStunned) return;
        stunNormalizedTimer = setToStunned ? setToStunTime * enemyType.stunTimeMultiplier : 0f;
        if (setToStunned && creatureSFX != null) creatureSFX.PlayOneShot(enemyType.stunSFX);
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (IsOwner) KillEnemy(overrideDestroy || enemyType.destroyOnDeath);
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (agent != null) agent.enabled = false;
        if (creatureSFX != null) creatureSFX.PlayOneShot(dieSFX);
    }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    /// <summary>A weapon's hit on the enemy's collider, handed to its AI.</summary>
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        mainScript.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;

    /// <summary>Default, Room and Colliders: what blocks sight.</summary>
    public int collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 11;

    public bool allPlayersDead => allPlayerScripts.Length > 0 && Array.TrueForAll(allPlayerScripts, p => p.isPlayerDead);

    /// <summary>Starts a round that this machine hosts: the network host, the round and its managers.</summary>
    public static StartOfRound HostRound()
    {
        var game = new GameObject("Game");
        game.AddComponent<NetworkManager>().StartHost();
        GameNetworkManager.Instance = game.AddComponent<GameNetworkManager>();
        RoundManager.Instance = game.AddComponent<RoundManager>();
        return Instance = game.AddComponent<StartOfRound>();
    }

    /// <summary>A player joins at the position; the first one to join is the local player.</summary>
    public PlayerControllerB AddPlayer(string username, Vector3 position)
    {
        var body = new GameObject(username);
        body.transform.position = position;
        body.AddComponent<CharacterController>();
        PlayerControllerB player = body.AddComponent<PlayerControllerB>();
        player.playerUsername = username;
        player.playerClientId = (ulong)allPlayerScripts.Length;
        var players = new List<PlayerControllerB>(allPlayerScripts) { player };
        allPlayerScripts = players.ToArray();
        if (localPlayerController == null) localPlayerController = GameNetworkManager.Instance.localPlayerController = player;
        return player;
    }

    /// <summary>A wall of the level between two points on the floor, 3 m high, blocking sight.</summary>
    public GameObject AddWall(Vector3 from, Vector3 to)
    {
        var wall = new GameObject("Wall");
        wall.transform.position = (from + to) * 0.5f + Vector3.up * 1.5f;
        if ((to - from).sqrMagnitude > 0f) wall.transform.rotation = Quaternion.LookRotation(to - from, Vector3.up);
        wall.AddComponent<BoxCollider>().size = new Vector3(0.2f, 3f, (to - from).magnitude);
        return wall;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    /// <summary>
    /// This picks any point in a flat disc around pos, uniform by area through the square root,
    /// with nothing keeping it off walls; the game samples the nav mesh, which this stub does not.
    /// </summary>
    public Vector3 GetRandomNavMeshPositionInRadius(Vector3 pos, float radius = 10f)
    {
        float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI), distance = radius * Mathf.Sqrt(UnityEngine.Random.value);
        return pos + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
    }

    /// <summary>Spawns the enemy type's prefab there, or nothing (null) once MaxCount are out.</summary>
    public EnemyAI SpawnEnemy(EnemyType enemyType, Vector3 position)
    {
        if (enemyType.numberSpawned >= enemyType.MaxCount) return null;
        GameObject enemy = UnityEngine.Object.Instantiate(enemyType.enemyPrefab, position, Quaternion.identity);
        enemy.GetComponent<NetworkObject>().Spawn(true);
        enemyType.numberSpawned++;
        EnemyAI ai = enemy.GetComponent<EnemyAI>();
        SpawnedEnemies.Add(ai);
        return ai;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        private const float Gravity = 26f;

        public string playerUsername;
        public ulong playerClientId;
        public float movementSpeed = 4.6f;
        public bool isPlayerControlled = true, isPlayerDead;
        public int health = 100;
        public Camera gameplayCamera;
        public Vector3 externalForceAutoFade;
        private float fallSpeed;

        /// <summary>
        /// The force argument is ignored here, unlike the game, which passes it on when the hit
        /// kills the player.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health > 0) return;
            isPlayerDead = true;
            isPlayerControlled = false;
        }

        /// <summary>The outside force moves the player and fades; gravity brings it back to the floor.</summary>
        private void Update()
        {
            if (isPlayerDead) return;
            float deltaTime = Time.deltaTime;
            Vector3 position = transform.position + (externalForceAutoFade + Vector3.up * fallSpeed) * deltaTime;
            bool grounded = position.y <= 0f;
            if (grounded) position.y = 0f;
            fallSpeed = grounded ? 0f : fallSpeed - Gravity * deltaTime;
            transform.position = position;
            GetComponent<CharacterController>().isGrounded = grounded;
            externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, 2f * deltaTime);
        }
    }
}
