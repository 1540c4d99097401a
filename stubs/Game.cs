// Stand-in for the game the plug-in runs in (global namespace and GameNetcodeStuff): enemies, the
// Ghost Girl's plain vanilla haunting, players, turrets and the round's managers, with only the
// members the plug-in and the example call. The methods the plug-in patches are never inlined, so
// a patch holds at every call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum CauseOfDeath { Unknown }

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public int currentBehaviourStateIndex;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureVoice;
    public GameObject[] allAINodes;
    public SkinnedMeshRenderer[] skinnedMeshRenderers = new SkinnedMeshRenderer[0];
    public MeshRenderer[] meshRenderers = new MeshRenderer[0];
    public bool moveTowardsDestination;
    public bool movingTowardsTargetPlayer;
    protected Vector3 destination;

    // The owner walks the enemy to its destination.
    public virtual void Update()
    {
        if (IsOwner && moveTowardsDestination && agent != null)
            agent.SetDestination(destination);
    }

    /// <summary>
    /// checkForPath is ignored and the result is always true here, unlike the game, which returns
    /// false when no path reaches the position.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        movingTowardsTargetPlayer = false;
        destination = position;
        return true;
    }

    // Shown renderers are on layer 19, the one a finale camera keeps; hidden ones are off it.
    public void EnableEnemyMesh(bool enable, bool overrideDoNotSet, bool hideFromCamera)
    {
        // The game sets only the layer, skipping objects tagged DoNotSet unless overrideDoNotSet
        // is true; this stub also toggles each renderer and ignores overrideDoNotSet.
        foreach (var renderers in new Renderer[][] { skinnedMeshRenderers, meshRenderers })
        {
            foreach (var r in renderers)
            {
                r.enabled = enable;
                r.gameObject.layer = enable ? 19 : 23;
            }
        }
    }

    /// <summary>
    /// On a client this does nothing here, while the game asks the server by RPC to change the
    /// owner.
    /// </summary>
    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId)
    {
        if (NetworkManager.Singleton.IsServer)
            NetworkObject.ChangeOwnership(newOwnerClientId);
    }

    /// <summary>
    /// cannotBeInShip is ignored here, unlike the game, which rejects players in the ship when it
    /// is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false)
    {
        return playerScript.isPlayerControlled && !playerScript.isPlayerDead && (overrideInsideFactoryCheck || playerScript.isInsideFactory);
    }

    /// <summary>
    /// Gives the closest visible player here; the game's version returns the first player it finds
    /// in view.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        return CheckLineOfSightForClosestPlayer(width, range, proximityAwareness);
    }

    /// <summary>
    /// bufferDistance is ignored here; the game uses it to keep its current target unless another
    /// player is nearer by more than that distance.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1, float bufferDistance = 0f)
    {
        PlayerControllerB closest = null;
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        {
            if (Sees(transform, p, width, range, proximityAwareness) && (closest == null || Vector3.Distance(p.transform.position, transform.position) < Vector3.Distance(closest.transform.position, transform.position)))
                closest = p;
        }
        return closest;
    }

    // A living, controlled player in view of this eye, 1 m above the feet.
    internal static bool Sees(Transform eye, PlayerControllerB p, float width, float range, float proximity)
    {
        return p.isPlayerControlled && !p.isPlayerDead && PlayerControllerB.InView(eye.position + Vector3.up, eye.forward, p.transform.position + Vector3.up, width, range, proximity, StartOfRound.Instance.collidersAndRoomMaskAndDefault);
    }
}

public class FlowermanAI : EnemyAI
{
    public AudioClip crackNeckSFX;
}

public class Turret : NetworkBehaviour
{
    /// <summary>
    /// radius and angleRangeCheck are ignored, so every call looks 30 m ahead within 45°, unlike
    /// the game's turret, which uses both.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckForPlayersInLineOfSight(float radius = 2f, bool angleRangeCheck = false)
    {
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
            if (EnemyAI.Sees(transform, p, 45f, 30f, -1f))
                return p;
        return null;
    }
}

/// <summary>
/// Vanilla: she waits hauntInterval, appears at a node in the haunted player's view, counts a
/// sighting when that player sees her and disappears a moment later; from the 3rd sighting she
/// starts the chase instead with an 85% chance. The chase walks to the player and ends when
/// chaseTimer runs out; touching the player in the chase kills. Only her owner runs her.
/// </summary>
public class DressGirlAI : EnemyAI
{
    private const string HauntMessage = "DressGirlAI.Haunt";

    public float hauntInterval = 20f;
    public bool hauntingLocalPlayer;
    public PlayerControllerB hauntingPlayer;
    public bool staringInHaunt, seenByPlayerThisTime, disappearingFromStare, disappearByVanishing, choseDisappearingPosition, couldNotStareLastAttempt, enemyMeshEnabled;
    public int timesSeenByPlayer, timesStared;
    public float timer, chaseTimer, SFXVolumeLerpTo;
    public AudioSource heartbeatMusic;
    public AudioClip[] appearStaringSFX;
    public AudioClip breathingSFX;
    public Coroutine disappearOnDelayCoroutine;
    private float appearedAt;

    private void Awake()
    {
        NetworkManager.Singleton?.CustomMessagingManager?.RegisterNamedMessageHandler(HauntMessage, (sender, reader) =>
        {
            reader.ReadValueSafe(out int slot);
            Haunt(StartOfRound.Instance.allPlayerScripts[slot]);
        });
    }

    // The host picks the first living player, one inside the facility first, and tells the clients.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChoosePlayerToHaunt()
    {
        PlayerControllerB pick = null;
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
            if (p.isPlayerControlled && !p.isPlayerDead && (pick == null || p.isInsideFactory && !pick.isInsideFactory))
                pick = p;
        if (pick == null)
            return;
        Haunt(pick);
        // The game tells clients the chosen player through an RPC; this stub sends a named message
        // instead, which the Awake handler reads.
        PlayerControllerB.SendToPeers(HauntMessage, (int)pick.playerClientId, 0);
        ChangeOwnershipOfEnemy(pick.actualClientId);
    }

    private void Haunt(PlayerControllerB player)
    {
        hauntingPlayer = player;
        hauntingLocalPlayer = player == GameNetworkManager.Instance.localPlayerController;
        timer = 0f;
    }

    public override void Update()
    {
        base.Update();
        if (!IsOwner || !hauntingLocalPlayer || hauntingPlayer == null || hauntingPlayer.isPlayerDead || isEnemyDead)
            return;
        if (currentBehaviourStateIndex == 1)
        {
            SetDestinationToPosition(hauntingPlayer.transform.position);
            moveTowardsDestination = true;
            chaseTimer -= Time.deltaTime;
            if (chaseTimer <= 0f)
                StopChasing();
            else if (Vector3.Distance(transform.position, hauntingPlayer.transform.position) < 1f)
                OnCollideWithPlayer(hauntingPlayer.GetComponent<Collider>());
            return;
        }
        timer += Time.deltaTime;
        if (!staringInHaunt)
        {
            Vector3 spot = timer > hauntInterval ? TryFindingHauntPosition() : Vector3.zero;
            if (spot != Vector3.zero)
                Appear(spot);
        }
        else if (disappearingFromStare && disappearByVanishing)
            DisappearDuringHaunt();
        else if (!seenByPlayerThisTime && hauntingPlayer.HasLineOfSightToPosition(transform.position + Vector3.up, 45f, 60, -1f, StartOfRound.Instance.collidersAndRoomMaskAndDefault))
        {
            seenByPlayerThisTime = true;
            timesSeenByPlayer++;
            disappearOnDelayCoroutine = StartCoroutine(DisappearOnDelay());
        }
        else if (!seenByPlayerThisTime && Time.time - appearedAt > 10f)
            DisappearDuringHaunt();
    }

    // A random AI node 5 to 30 m from the haunted player, in their view; zero when there is none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 TryFindingHauntPosition()
    {
        var spots = new List<Vector3>();
        foreach (var node in allAINodes)
        {
            Vector3 p = node.transform.position;
            float d = Vector3.Distance(p, hauntingPlayer.transform.position);
            if (d > 5f && d < 30f && hauntingPlayer.HasLineOfSightToPosition(p + Vector3.up, 45f, 60, -1f, StartOfRound.Instance.collidersAndRoomMaskAndDefault))
                spots.Add(p);
        }
        return spots.Count == 0 ? Vector3.zero : spots[UnityEngine.Random.Range(0, spots.Count)];
    }

    private void Appear(Vector3 spot)
    {
        agent.Warp(spot);
        Vector3 look = hauntingPlayer.transform.position - spot;
        look.y = 0f;
        transform.rotation = Quaternion.LookRotation(look);
        staringInHaunt = true;
        seenByPlayerThisTime = disappearingFromStare = disappearByVanishing = false;
        timesStared++;
        timer = 0f;
        appearedAt = Time.time;
        EnableEnemyMesh(true, false, false);
        enemyMeshEnabled = true;
    }

    private IEnumerator DisappearOnDelay()
    {
        for (float end = Time.time + 1.5f; Time.time < end;)
            yield return null;
        disappearOnDelayCoroutine = null;
        if (timesSeenByPlayer >= 3 && UnityEngine.Random.Range(0, 100) < 85)
            BeginChasing();
        if (currentBehaviourStateIndex == 0)
            DisappearDuringHaunt();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DisappearDuringHaunt()
    {
        if (disappearOnDelayCoroutine != null)
            StopCoroutine(disappearOnDelayCoroutine);
        disappearOnDelayCoroutine = null;
        staringInHaunt = disappearingFromStare = disappearByVanishing = false;
        EnableEnemyMesh(false, false, false);
        enemyMeshEnabled = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BeginChasing()
    {
        if (currentBehaviourStateIndex == 1)
            return;
        if (disappearOnDelayCoroutine != null)
            StopCoroutine(disappearOnDelayCoroutine);
        disappearOnDelayCoroutine = null;
        currentBehaviourStateIndex = 1;
        staringInHaunt = false;
        chaseTimer = 20f;
        agent.speed = 5.25f;
        EnableEnemyMesh(true, false, false);
        enemyMeshEnabled = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StopChasing()
    {
        currentBehaviourStateIndex = 0;
        moveTowardsDestination = false;
        agent.ResetPath();
        EnableEnemyMesh(false, false, false);
        enemyMeshEnabled = false;
        timer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollideWithPlayer(Collider other)
    {
        var player = other.GetComponent<PlayerControllerB>();
        if (currentBehaviourStateIndex == 1 && player == hauntingPlayer && !player.isPlayerDead)
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 0, default(Vector3), false);
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts;
    public int collidersAndRoomMaskAndDefault;
    public SelectableLevel[] levels;

    private void Awake() => Instance = this;
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }

    private void Awake() => Instance = this;

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default(NavMeshHit), float sampleRadius = 5f, int areaMask = -1)
    {
        return NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask) ? navMeshHit.position : pos;
    }

    public void DespawnEnemyOnServer(NetworkObject enemyNetworkObject)
    {
        if (NetworkManager.Singleton.IsServer)
            enemyNetworkObject.Despawn();
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }
    public int currentMixerSnapshotID;

    private void Awake() => Instance = this;

    /// <summary>
    /// Only records the id here; the game also moves the audio mixer to that snapshot over
    /// transitionTime.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDiageticMixerSnapshot(int snapshotID = 0, float transitionTime = 1f) => currentMixerSnapshotID = snapshotID;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public bool hudHidden;

    private void Awake() => Instance = this;

    /// <summary>
    /// Only records the flag here, unlike the game, which hides the HUD elements.
    /// </summary>
    public void HideHUD(bool hide) => hudHidden = hide;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class SelectableLevel
{
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
}

public class EnemyType
{
    public GameObject enemyPrefab;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        private const string StateMessage = "PlayerControllerB.State";

        public ulong playerClientId, actualClientId;
        public string playerUsername;
        public bool isPlayerDead, isPlayerControlled, isInsideFactory, disableMoveInput;
        public Camera gameplayCamera;
        public Light nightVision;
        // The player's own movement input, and what the player carries.
        public Vector3 walkVelocity;
        public int itemsHeld;
        public readonly List<string> actionsPerformed = new List<string>();
        private int sentState = -1;

        // The local player moves unless movement is disabled, and tells the other peers when it
        // goes in or out of the facility or dies.
        private void Update()
        {
            var net = NetworkManager.Singleton;
            if (this != GameNetworkManager.Instance.localPlayerController)
                return;
            if (!disableMoveInput && !isPlayerDead)
                transform.position += walkVelocity * Time.deltaTime;
            int state = (isInsideFactory ? 1 : 0) + (isPlayerDead ? 2 : 0);
            if (net == null || !net.IsConnectedClient || state == sentState)
                return;
            sentState = state;
            SendToPeers(StateMessage, (int)playerClientId, state);
        }

        // Two ints from the host to every client, or from a client to the host.
        internal static void SendToPeers(string message, int a, int b)
        {
            var net = NetworkManager.Singleton;
            foreach (ulong id in net.IsServer ? net.ConnectedClientsIds : new List<ulong> { NetworkManager.ServerClientId })
            {
                if (id == net.LocalClientId)
                    continue;
                using (var buffer = new FastBufferWriter(8, Allocator.Temp))
                {
                    buffer.WriteValueSafe(ref a);
                    buffer.WriteValueSafe(ref b);
                    net.CustomMessagingManager.SendNamedMessage(message, id, buffer, NetworkDelivery.Reliable);
                }
            }
        }

        // Makes this the local player, and takes the other players' states from their peers.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject()
        {
            GameNetworkManager.Instance.localPlayerController = this;
            NetworkManager.Singleton.CustomMessagingManager.RegisterNamedMessageHandler(StateMessage, (sender, reader) =>
            {
                reader.ReadValueSafe(out int slot);
                reader.ReadValueSafe(out int state);
                var player = StartOfRound.Instance.allPlayerScripts[slot];
                player.isInsideFactory = (state & 1) != 0;
                player.isPlayerDead = (state & 2) != 0;
            });
        }

        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f, int layerMask = -1)
        {
            return InView(gameplayCamera.transform.position, gameplayCamera.transform.forward, pos, width, range, proximityAwareness, layerMask);
        }

        // Within range, inside the view angle or the proximity, and nothing on the mask between.
        internal static bool InView(Vector3 eye, Vector3 forward, Vector3 pos, float width, float range, float proximity, int mask)
        {
            float d = Vector3.Distance(eye, pos);
            return d < range && (d < proximity || Vector3.Angle(forward, pos - eye) < width) && !Physics.Linecast(eye, pos, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Only zeroes the count here; the game drops each held item into the world and syncs it.
        /// </summary>
        public void DropAllHeldItemsAndSyncNonexact() => itemsHeld = 0;

        /// <summary>
        /// There is no owner check here, unlike the game, which returns at once on a non-owner;
        /// this stub spawns no body and only marks the player dead.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default(Vector3), bool setOverrideDropItems = false)
        {
            if (isPlayerDead)
                return;
            DropAllHeldItemsAndSyncNonexact();
            isPlayerDead = true;
            Console.WriteLine("[Game] " + playerUsername + " died.");
        }

        // Picks up the item in front of the player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject() => itemsHeld++;

        /// <summary>
        /// These input callbacks take no argument here, unlike the game's, which receive the input
        /// action's CallbackContext.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void ActivateItem_performed() => actionsPerformed.Add("ActivateItem");
        [MethodImpl(MethodImplOptions.NoInlining)] public void ItemSecondaryUse_performed() => actionsPerformed.Add("ItemSecondaryUse");
        [MethodImpl(MethodImplOptions.NoInlining)] public void ItemTertiaryUse_performed() => actionsPerformed.Add("ItemTertiaryUse");
        [MethodImpl(MethodImplOptions.NoInlining)] public void ScrollMouse_performed() => actionsPerformed.Add("ScrollMouse");
        [MethodImpl(MethodImplOptions.NoInlining)] public void UseUtilitySlot_performed() => actionsPerformed.Add("UseUtilitySlot");
        [MethodImpl(MethodImplOptions.NoInlining)] public void InspectItem_performed() => actionsPerformed.Add("InspectItem");
        [MethodImpl(MethodImplOptions.NoInlining)] public void QEItemInteract_performed() => actionsPerformed.Add("QEItemInteract");
        [MethodImpl(MethodImplOptions.NoInlining)] public void Interact_performed() => actionsPerformed.Add("Interact");
        [MethodImpl(MethodImplOptions.NoInlining)] public void Discard_performed() => actionsPerformed.Add("Discard");
        [MethodImpl(MethodImplOptions.NoInlining)] public void Jump_performed() => actionsPerformed.Add("Jump");
        [MethodImpl(MethodImplOptions.NoInlining)] public void Crouch_performed() => actionsPerformed.Add("Crouch");
        [MethodImpl(MethodImplOptions.NoInlining)] public void Emote1_performed() => actionsPerformed.Add("Emote1");
        [MethodImpl(MethodImplOptions.NoInlining)] public void Emote2_performed() => actionsPerformed.Add("Emote2");
    }
}
