// The host's part, no more: starts a host session, lays a round (the local player dead in Poltergeist's ghost
// cam, one living player, one monster two metres in front of the camera), loads the plug-in through the BepInEx
// stand-in and plays it as a player would. Usage: dotnet run --project example -- [MonsterClass]
using System;
using BepInEx.Bootstrap;
using Poltergeist;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

string monster = args.Length > 0 ? args[0] : "FlowermanAI";
const float Step = 1f / 60f;

NetworkManager.Singleton.StartHost();
var local = StandInHost.LayRound(localDead: true, power: 40f);
NetworkManager.Singleton.ConnectClient(1);
StandInHost.AddPlayer(1, new Vector3(4f, 0f, 0f), dead: false);
// Owned by the living player's client, as monsters near a player often are.
EnemyAI enemy;
try { enemy = StandInHost.SpawnEnemy(monster, new Vector3(0f, 0f, 2f), ownerClientId: 1); }
catch (ArgumentException e)
{
    Console.WriteLine(e.Message);
    return 1;
}
Chainloader.LoadPlugins(typeof(PoltergeistPossession.Plugin).Assembly);

void Run(float seconds)
{
    for (float t = 0f; t < seconds; t += Step) Frame.Run(Step);
}

void Show(string step)
{
    Console.WriteLine("== " + step + (PoltergeistPossession.PossessionController.Instance.IsPossessing ? " (possessing)" : ""));
    Console.WriteLine("   cursor tip: " + local.cursorTip.text.Replace("\n", " | "));
    Console.WriteLine("   HUD power:  " + HUDManager.Instance.spectatingPlayerText.text);
    Console.WriteLine("   last tip:   " + HUDManager.Instance.lastTip);
    Console.WriteLine("   " + monster + " at " + enemy.transform.position + ", state " + enemy.currentBehaviourStateIndex +
                      ", owner client " + enemy.OwnerClientId);
}

Run(0.5f);
Show("Look at the monster");

PoltergeistCustomInputs.InteractButton.Press();
Run(Step);
Show("Press interact [" + PoltergeistCustomInputs.GetInteractString() + "]");

for (float t = 0f; t < 3f && local.cursorTip.text.Contains("Taking control"); t += Step) Frame.Run(Step);
Show("Control taken");

InputAction move = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move");
move.value = new Vector2(0f, 1f);
Run(1f);
move.value = new Vector2(0f, 0f);
Show("Hold Move forward for a second");

Mouse.current.leftButton.Press();
Run(Step);
Show("Click the left button");

PoltergeistCustomInputs.InteractButton.Press();
Run(Step);
Show("Press interact again");
return 0;
