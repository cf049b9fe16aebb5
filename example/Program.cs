// The host's part, played through the stand-ins: the engine runs frames, BepInEx loads the plug-in,
// the game has a network host with one player who takes a suit from the rack and presses F6.
using System;
using GameNetcodeStuff;
using ModelReplacement;
using MythSuit;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

MythPrefab.HandToEngine();
var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
network.StartHost();
network.ConnectedClientsIds.Add(1);
new GameObject("StartOfRound").AddComponent<StartOfRound>();
var player = new GameObject("Player").AddComponent<PlayerControllerB>();
new GameObject("BepInEx").AddComponent<Plugin>();
Application.RunFrame();

var body = (MythBody)ModelReplacementAPI.WearSuit(player, "MoriCalliope");
Application.RunFrame();
Console.WriteLine("player wears " + body.CharacterId + "; copies: " + body.replacementModel.name + ", " +
    body.replacementModelShadow.name + ", " + body.replacementViewModel.name);

void Show(string when)
{
    var state = body.replacementModel.GetComponent<MythOutfitState>();
    var block = new MaterialPropertyBlock();
    body.replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].GetPropertyBlock(block, 1);
    Console.WriteLine(when + ": mask " + state.AlternateMask + ", shadow mask " +
        body.replacementModelShadow.GetComponent<MythOutfitState>().AlternateMask + ", Veil visibility " + block.GetFloat(MythPrefab.Visibility));
}

Show("before F6");
Keyboard.current.Press(Key.F6);
Application.RunFrame();
Show("after F6");
foreach (var message in network.CustomMessagingManager.Sent)
    Console.WriteLine("sent " + message.Name + " to client " + message.Client + " (" + message.Delivery + "): " + BitConverter.ToString(message.Data));
