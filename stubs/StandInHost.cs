// The host's part in the stand-in game, shared by the example and the tests: it lays a round the way the game
// has it when a dead player spectates in Poltergeist's ghost cam, adds players, monsters and walls.
using System;
using GameNetcodeStuff;
using Poltergeist;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public static class StandInHost
{
    public const int RoomLayer = 8, EnemiesLayer = 19;

    // A new scene: the round's managers, the local player (index 0) and, when dead, the ghost cam at
    // (0, 1.5, 0) looking along +z with the given power.
    public static PlayerControllerB LayRound(bool localDead, float power, float maxPower = 100f)
    {
        SceneManager.LoadScene("SampleSceneRelay");
        GameObject systems = new GameObject("Systems");
        StartOfRound round = systems.AddComponent<StartOfRound>();
        systems.AddComponent<RoundManager>();
        systems.AddComponent<HUDManager>();
        systems.AddComponent<IngamePlayerSettings>();
        round.collidersAndRoomMask = 1 << RoomLayer;
        round.localPlayerController = AddPlayer(NetworkManager.Singleton.LocalClientId, new Vector3(0f, 0f, -5f), localDead);

        SpectatorCamController cam = new GameObject("SpectateCamera").AddComponent<SpectatorCamController>();
        cam.transform.position = new Vector3(0f, 1.5f, 0f);
        cam.SetPower(power, maxPower);
        cam.enabled = localDead;
        Patches.vanillaMode = false;
        return round.localPlayerController;
    }

    public static PlayerControllerB AddPlayer(ulong clientId, Vector3 position, bool dead)
    {
        StartOfRound round = StartOfRound.Instance;
        int index = round.allPlayerScripts.Length;
        PlayerControllerB p = new GameObject("Player" + index).AddComponent<PlayerControllerB>();
        p.transform.position = position;
        p.actualClientId = clientId;
        p.playerClientId = (ulong)index;
        p.isPlayerDead = dead;
        p.isPlayerControlled = !dead;
        p.currentVoiceChatAudioSource = new GameObject("Voice" + index).AddComponent<AudioSource>();
        p.Spawn(clientId);
        Array.Resize(ref round.allPlayerScripts, index + 1);
        round.allPlayerScripts[index] = p;
        if (round.localPlayerController != null) round.UpdatePlayerVoiceEffects();
        return p;
    }

    // A monster of the named class with its agent, its enemy type and a collision box on the enemies' layer,
    // spawned and owned by the given client, in RoundManager's spawned enemies.
    public static EnemyAI SpawnEnemy(string className, Vector3 position, ulong ownerClientId = NetworkManager.ServerClientId)
    {
        Type type = typeof(EnemyAI).Assembly.GetType(className);
        if (type == null || !typeof(EnemyAI).IsAssignableFrom(type)) throw new ArgumentException("No monster class " + className);
        GameObject go = new GameObject(className);
        EnemyAI e = (EnemyAI)go.AddComponent(type);
        e.transform.position = position;
        e.enemyType = new EnemyType { enemyName = className.Replace("EnemyAI", "").Replace("AI", "") };
        e.agent = go.AddComponent<NavMeshAgent>();

        GameObject body = new GameObject(className + "Collision") { layer = EnemiesLayer };
        body.transform.SetParent(go.transform);
        body.transform.localPosition = new Vector3(0f, 1f, 0f);
        body.AddComponent<Collider>().size = new Vector3(1f, 2f, 1f);
        body.AddComponent<EnemyAICollisionDetect>();

        e.Spawn(ownerClientId);
        RoundManager.Instance.SpawnedEnemies.Add(e);
        return e;
    }

    public static Collider AddWall(Vector3 center, Vector3 size)
    {
        Collider wall = new GameObject("Wall") { layer = RoomLayer }.AddComponent<Collider>();
        wall.transform.position = center;
        wall.size = size;
        return wall;
    }
}
