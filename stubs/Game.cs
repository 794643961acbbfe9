// Stand-in for the game's own classes (Assembly-CSharp: GameNetcodeStuff.PlayerControllerB, the rest global).
// Each method does the plain thing its name says to the stand-in's own fields; a method whose name implies no
// field writes a line. Methods the plug-in patches are NoInlining, so Harmony's patches take.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public ulong playerClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isTypingChat;
        public QuickMenuManager quickMenuManager = new QuickMenuManager();
        public TextMeshProUGUI cursorTip = new TextMeshProUGUI();
        public PlayerActions playerActions = new PlayerActions();
        public AudioSource currentVoiceChatAudioSource;
    }
}

public class QuickMenuManager
{
    public bool isMenuOpen;
}

public class PlayerActions
{
    public MovementActions Movement = new MovementActions();

    public class MovementActions
    {
        public InputAction Look = new InputAction("Look");
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public int collidersAndRoomMask;

    private void Awake() { Instance = this; }

    // Each player's voice comes from the player, 3D; the dead are muted for the living.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerVoiceEffects()
    {
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            AudioSource voice = p.currentVoiceChatAudioSource;
            if (voice == null) continue;
            voice.transform.position = p.transform.position;
            voice.spatialBlend = 1f;
            voice.mute = p.isPlayerDead && !localPlayerController.isPlayerDead;
        }
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    private void Awake() { Instance = this; }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public TextMeshProUGUI spectatingPlayerText = new TextMeshProUGUI();
    public string lastTip = "";

    private void Awake() { Instance = this; }

    /// <summary>
    /// This only stores and prints the text, and every flag is ignored; the game shows the tip on
    /// the HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        lastTip = headerText + ": " + bodyText;
        Console.WriteLine("[Tip] " + lastTip);
    }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }
    public PlayerInput playerInput = new PlayerInput();
    public Settings settings = new Settings();

    public class Settings
    {
        public float lookSensitivity = 10f;
        public bool invertYAxis;
    }

    private void Awake() { Instance = this; }
}

public class EnemyType
{
    public string enemyName;
}

public class AISearchRoutine
{
    public bool inProgress;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public bool isEnemyDead;
    public int currentBehaviourStateIndex;
    public bool inSpecialAnimation;
    public float stunNormalizedTimer;
    public float updatePositionThreshold = 1f;
    public float updateDestinationInterval;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination;
    public AISearchRoutine currentSearch = new AISearchRoutine();
    public bool ventAnimationFinished = true;
    public Vector3 serverPosition;

    /// <summary>
    /// Only the index changes, on this peer; the game also sends the switch to the other clients.
    /// </summary>
    public void SwitchToBehaviourState(int stateIndex) { currentBehaviourStateIndex = stateIndex; }
    public void StopSearch(AISearchRoutine search) { search.inProgress = false; }
    /// <summary>
    /// Only copies the position into serverPosition; the game sends it to the clients.
    /// </summary>
    public void SyncPositionToClients() { serverPosition = transform.position; }

    // Reaches the host's ChangeOwnershipOfEnemy; a client's call would go over the network.
    public void ChangeEnemyOwnerServerRpc(ulong clientId)
    {
        if (IsServer) ChangeOwnershipOfEnemy(clientId);
        else Console.WriteLine(GetType().Name + ": asks the host for ownership for client " + clientId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId) { ChangeOwnership(newOwnerClientId); }
}

public class EnemyAICollisionDetect : MonoBehaviour { }

public class FlowermanAI : EnemyAI
{
    public bool inKillAnimation, carryingPlayerBody;
    public void DropPlayerBodyServerRpc() { carryingPlayerBody = false; }
    public void EnterAngerModeServerRpc(float angerTime) { SwitchToBehaviourState(2); }
}

public class JesterAI : EnemyAI
{
    public bool inKillAnimation;
    public float popUpTimer, noPlayersToChaseTimer;
}

public class SpringManAI : EnemyAI
{
    public bool stoppingMovement, inCooldownAnimation, setOnCooldown;
}

public class MouthDogAI : EnemyAI
{
    public bool inKillAnimation, inLunge;
    public void EnterLunge() { SwitchToBehaviourState(3); }
}

public class CrawlerAI : EnemyAI
{
    public void MakeScreechNoiseServerRpc() { Console.WriteLine("CrawlerAI: screech"); }
}

public class ShotgunItem
{
    public int shellsLoaded = 2;
}

public class NutcrackerEnemyAI : EnemyAI
{
    public ShotgunItem gun = new ShotgunItem();
    public bool reloadingGun, aimingGun;
    public float timeSinceFiringGun = 10f;

    private void Update() { timeSinceFiringGun += Time.deltaTime; }

    public void FireGunServerRpc() { gun.shellsLoaded--; }

    public void ReloadGunServerRpc()
    {
        gun.shellsLoaded = 2;
        reloadingGun = false;
    }
}

public class HoarderBugAI : EnemyAI
{
    public PlayerControllerB angryAtPlayer;
    public float angryTimer;
}

public class PufferAI : EnemyAI
{
    public bool inPuffingAnimation;
    public void StompServerRpc() { Console.WriteLine("PufferAI: stomp"); }
    public void ShakeTailServerRpc() { Console.WriteLine("PufferAI: shake tail"); }
}

public class CentipedeAI : EnemyAI
{
    public PlayerControllerB clingingToPlayer;
    public bool clingingToCeiling, clingingToDeadBody;
    public void RaycastToCeiling() { clingingToCeiling = true; }
}

public class ButlerEnemyAI : EnemyAI { }

public class MaskedPlayerEnemy : EnemyAI
{
    public bool inKillAnimation, handsOut, crouching;
    public void SetHandsOutServerRpc(bool setOut) { handsOut = setOut; }
    public void SetCrouchingServerRpc(bool setCrouching) { crouching = setCrouching; }
}

public class ForestGiantAI : EnemyAI
{
    public bool inEatingPlayerAnimation;
}

public class SandSpiderAI : EnemyAI { }
public class BlobAI : EnemyAI { }

public class BaboonBirdAI : EnemyAI
{
    public bool doingKillAnimation;
}

public class CaveDwellerAI : EnemyAI
{
    public bool inKillAnimation;
}
