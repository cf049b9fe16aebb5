/*
 * Provides the shared test base. A static constructor writes the plug-in's config, starts the
 * network host with clients 1 and 2 and adds the plug-in once. Each test then gets a fresh
 * StartOfRound and an empty sent-message log. On Dispose, every root object is destroyed except
 * the network manager and the plug-in. Because this state is static, test parallelization is
 * turned off. Helpers create players, run frames, press keys, build and check messages, and read a
 * model's state, blend weights and property blocks.
 */
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using MythSuit;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The host, as the example plays it: the plug-in is loaded once, as BepInEx loads it, after the user
/// wrote CapeKey = F9 for MoriCalliope in its cfg, beside a network host with clients 1 and 2. Each
/// test starts a round and ends it, destroying what it made.
/// </summary>
public abstract class Host : IDisposable
{
    protected static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", Plugin.Guid + ".cfg");
    protected static readonly NetworkManager Network;

    static Host()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // The config is written first, so it exists before the plug-in is added at the end of this
        // constructor.
        File.WriteAllText(ConfigPath, "[Outfits.MoriCalliope]\nCapeKey = F9\n");
        MythPrefab.HandToEngine();
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Network.StartHost();
        Network.ConnectedClientsIds.AddRange(new ulong[] { 1, 2 });
        new GameObject("BepInEx").AddComponent<Plugin>();
    }

    protected Host()
    {
        new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Network.CustomMessagingManager.Sent.Clear();
    }

    public void Dispose()
    {
        foreach (var transform in UnityEngine.Object.FindObjectsOfType<Transform>())
            if (transform.parent == null && !transform.GetComponent<NetworkManager>() && !transform.GetComponent<Plugin>())
                UnityEngine.Object.Destroy(transform.gameObject);
    }

    protected static PlayerControllerB Player(ulong id, string suit)
    {
        var player = new GameObject("Player " + id).AddComponent<PlayerControllerB>();
        // The owner client id equals the player id, so client N owns player N in Receive and Sent.
        player.playerClientId = player.OwnerClientId = id;
        if (suit != null) ModelReplacementAPI.WearSuit(player, suit);
        // One frame lets Start and the first Update run on the new player and on what its suit
        // added.
        Frames(1);
        return player;
    }

    protected static MythBody Body(PlayerControllerB player)
    {
        ModelReplacementAPI.GetPlayerModelReplacement(player, out var body);
        return (MythBody)body;
    }

    protected static void Frames(int count)
    {
        for (var i = 0; i < count; i++) Application.RunFrame();
    }

    protected static void Press(Key key)
    {
        Keyboard.current.Press(key);
        Frames(1);
    }

    /// <summary>A message as client `from` would send it: player id, character index, value.</summary>
    protected static void Receive(string message, ulong from, ulong player, byte character, byte value) =>
        Network.CustomMessagingManager.Receive(message, from, BitConverter.GetBytes(player).Concat(new[] { character, value }).ToArray());

    /// <summary>
    /// Data[9] is the value byte: Receive lays out the 8-byte player id at 0 to 7 and the character
    /// index at 8.
    /// </summary>
    protected static bool Sent(string message, ulong to, byte value) =>
        Network.CustomMessagingManager.Sent.Any(m => m.Name == message && m.Client == to && m.Data[9] == value);

    protected static byte Mask(GameObject model) => model.GetComponent<MythOutfitState>().AlternateMask;

    protected static MaterialPropertyBlock Block(GameObject model, int slot)
    {
        var block = new MaterialPropertyBlock();
        // Only the first skinned renderer under the model is read, inactive ones included. The
        // fresh block receives that slot's stored values, or is left empty.
        model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].GetPropertyBlock(block, slot);
        return block;
    }

    protected static float Weight(GameObject model, string shape)
    {
        var face = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
        return face.GetBlendShapeWeight(face.sharedMesh.GetBlendShapeIndex(shape));
    }
}
