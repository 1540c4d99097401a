// Stand-in for a level of the game: the small facility that the example and the tests both build.
// An 80 x 80 m interior with 16 pillars (box colliders on the room layer) and a grid of AI nodes,
// the entrance, the ship outside, the players, the Ghost Girl with blank clips, and one level
// whose FlowermanAI prefab has a neck-crack clip.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class Facility
{
    public const int RoomLayer = 8;
    private static readonly Vector3 Entrance = new Vector3(0f, 0f, 2f);
    private static readonly Vector3 Ship = new Vector3(0f, 0f, -60f);

    public GameObject Root { get; }
    public PlayerControllerB[] Players { get; } = new PlayerControllerB[2];
    public DressGirlAI Girl { get; }

    /// <summary>
    /// Builds the level for the peer that plays localSlot, on a started network. With two players
    /// the host's player (slot 0) waits outside, in the ship; the others start at the entrance,
    /// looking in. Slots past the player count are there but not controlled.
    /// </summary>
    public Facility(int players, int localSlot)
    {
        Root = new GameObject("Facility");
        var systems = Part("Systems", Vector3.zero);
        var round = systems.AddComponent<StartOfRound>();
        systems.AddComponent<RoundManager>();
        systems.AddComponent<SoundManager>();
        systems.AddComponent<HUDManager>();
        systems.AddComponent<GameNetworkManager>();
        round.collidersAndRoomMaskAndDefault = 1 | 1 << RoomLayer;

        for (int x = -27; x <= 27; x += 18)
        {
            for (int z = 20; z <= 74; z += 18)
            {
                var pillar = Part("Pillar", new Vector3(x, 1.5f, z));
                pillar.layer = RoomLayer;
                pillar.AddComponent<BoxCollider>().size = new Vector3(5f, 3f, 5f);
            }
        }
        var nodes = new GameObject[81];
        for (int i = 0; i < nodes.Length; i++)
            nodes[i] = Part("AINode", new Vector3(-36 + i % 9 * 9, 0f, 6 + i / 9 * 9));

        for (int i = 0; i < Players.Length; i++)
        {
            var body = Part("Player" + (i + 1), players > 1 && i == 0 ? Ship : Entrance + new Vector3(i * 2f, 0f, 0f));
            body.AddComponent<Collider>();
            var p = Players[i] = body.AddComponent<PlayerControllerB>();
            p.playerClientId = p.actualClientId = (ulong)i;
            p.playerUsername = body.name;
            p.isPlayerControlled = i < players;
            p.isInsideFactory = !(players > 1 && i == 0);
            p.itemsHeld = 1;
            p.gameplayCamera = Part("Camera", Vector3.zero, body).AddComponent<Camera>();
            p.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            p.nightVision = Part("NightVision", Vector3.zero, body).AddComponent<Light>();
            p.nightVision.enabled = false;
        }
        round.allPlayerScripts = Players;
        Players[localSlot].ConnectClientToPlayerObject();

        var girl = Part("DressGirl", new Vector3(0f, 0f, 78f));
        var agent = girl.AddComponent<NavMeshAgent>();
        agent.speed = 0f;
        Girl = girl.AddComponent<DressGirlAI>();
        Girl.agent = agent;
        Girl.allAINodes = nodes;
        Girl.creatureAnimator = girl.AddComponent<Animator>();
        Girl.creatureVoice = girl.AddComponent<AudioSource>();
        Girl.skinnedMeshRenderers = new[] { Part("Body", Vector3.zero, girl).AddComponent<SkinnedMeshRenderer>() };
        Girl.meshRenderers = new[] { Part("Hair", Vector3.zero, girl).AddComponent<MeshRenderer>() };
        Girl.heartbeatMusic = Part("Heartbeat", Vector3.zero, girl).AddComponent<AudioSource>();
        Girl.heartbeatMusic.clip = Clip("Heartbeat", 1f);
        Girl.heartbeatMusic.loop = true;
        Girl.heartbeatMusic.volume = 0f;
        Girl.heartbeatMusic.Play();
        Girl.breathingSFX = Clip("Breathing", 3f);
        Girl.appearStaringSFX = new[] { Clip("Appear1", 2f), Clip("Appear2", 2f) };
        Girl.EnableEnemyMesh(false, true, true);
        girl.AddComponent<NetworkObject>().Spawn();

        var prefab = Part("Flowerman", Vector3.zero);
        prefab.SetActive(false);
        prefab.AddComponent<FlowermanAI>().crackNeckSFX = Clip("CrackNeck", 1f);
        var level = new SelectableLevel();
        level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = new EnemyType { enemyPrefab = prefab } });
        round.levels = new[] { level };
    }

    private GameObject Part(string name, Vector3 position, GameObject parent = null)
    {
        var part = new GameObject(name);
        part.transform.SetParent((parent ?? Root).transform, false);
        part.transform.localPosition = position;
        return part;
    }

    // The game's own clips are blank: silent, of the given length.
    private static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 8000), 1, 8000, false);
}
