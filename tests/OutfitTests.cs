/*
 * Checks the outfit feature end to end. Loading the plugin writes config sections and key
 * bindings, patches four game methods with Harmony, and lets every listed character be worn as a
 * suit. The keys toggle alternate pieces on the local wearer's model copies and send a message,
 * but not while the player is typing, in a menu or dead. Received messages set a remote wearer's
 * copies, a corpse keeps the mask it had at death, and the protocol helpers are pinned on fixed
 * inputs.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using MythSuit;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public sealed class OutfitTests : Host
{
    [Fact]
    public void LoadBindsSettingsAndKeysPatchesAndRegistersFiveSuits()
    {
        // Splitting on '[' gives one chunk per section, each starting with its header name and
        // ']'.
        var sections = File.ReadAllText(ConfigPath).Split('[');
        Assert.Contains(sections, s => s.StartsWith("Masked]") && s.Contains("VoiceGain = 10") && s.Contains("Mouth = True"));
        for (var c = 0; c < MythOutfitProtocol.Characters.Length; c++)
        {
            var section = sections.Single(s => s.StartsWith("Outfits." + MythOutfitProtocol.Characters[c] + "]"));
            // Each character's section must have exactly one key entry per control, with its first
            // control bound to F6.
            Assert.Equal(MythOutfitProtocol.Controls[c].Length, Regex.Matches(section, "Key = ").Count);
            Assert.Contains(MythOutfitProtocol.Controls[c][0] + "Key = F6", section);
        }
        Assert.Contains("CapeKey = F9", sections.Single(s => s.StartsWith("Outfits.MoriCalliope]")));
        // Each of these game methods must carry patch info after load; Harmony returns null for an
        // unpatched method.
        foreach (var method in new[] { AccessTools.Method(typeof(BodyReplacementBase), "Awake"), AccessTools.Method(typeof(PlayerControllerB), "DamagePlayer"),
            AccessTools.Method(typeof(MaskedPlayerEnemy), "Start"), AccessTools.Method(typeof(StartOfRound), "OnDestroy") })
            Assert.NotNull(Harmony.GetPatchInfo(method));

        foreach (var character in MythOutfitProtocol.Characters)
        {
            var wearer = Player(0, character);
            Assert.Equal(character, Body(wearer).CharacterId);
            // Each wearer is destroyed before the next character is made on the same client id.
            Object.Destroy(wearer.gameObject);
        }
        var player = Player(0, "MoriCalliope");
        // On this character F7 leaves the mask at 0, while F9, the cape key, sets it to 2.
        Press(Key.F7);
        Assert.Equal(0, Mask(Body(player).replacementModel));
        Press(Key.F9);
        Assert.Equal(2, Mask(Body(player).replacementModel));
    }

    [Fact]
    public void WearingGivesEveryCopyThePlayersCharacterAndMask()
    {
        var player = Player(1, null);
        // A message arrives before the suit is worn, yet every copy afterwards carries
        // AlternateMask 1.
        Receive(MythOutfitNetwork.Message, 1, 1, 4, 1);
        var body = ModelReplacementAPI.WearSuit(player, "GawrGura");
        Frames(1);
        Assert.IsType<GawrGura>(body);
        var source = body.replacementModel.GetComponent<MythOutfitState>();
        foreach (var model in new[] { body.replacementModel, body.replacementModelShadow, body.replacementViewModel })
        {
            var state = model.GetComponent<MythOutfitState>();
            Assert.True(state.HasPlayerBinding);
            Assert.Equal((1ul, "GawrGura", (byte)1), (state.PlayerClientId, state.CharacterId, state.AlternateMask));
            // Only the main model has no source state; the shadow and view copies point at the
            // main model's state.
            Assert.Equal(model == body.replacementModel ? null : source, state.SourceState);
        }
    }

    [Fact]
    public void KeysFlipPiecesOnEveryCopyAndPublishUnlessInputIsBusy()
    {
        var player = Player(0, "MoriCalliope");
        var body = Body(player);
        // Cleared so that only messages from the presses below are checked.
        Network.CustomMessagingManager.Sent.Clear();
        // Presses while typing in chat, or with the quick menu open, must neither change the mask
        // nor send a reliable message.
        player.isTypingChat = true;
        Press(Key.F6);
        player.isTypingChat = false;
        player.quickMenuManager = new GameObject("Menu").AddComponent<QuickMenuManager>();
        player.quickMenuManager.isMenuOpen = true;
        Press(Key.F6);
        Assert.Equal(0, Mask(body.replacementModel));
        Assert.DoesNotContain(Network.CustomMessagingManager.Sent, m => m.Name == MythOutfitNetwork.Message && m.Delivery == NetworkDelivery.Reliable);

        player.quickMenuManager.isMenuOpen = false;
        Press(Key.F6);
        Assert.Equal(1, Mask(body.replacementModel));
        Assert.Equal(1, Mask(body.replacementModelShadow));
        // After the toggle, renderer 1 of the shadow becomes visible and renderer 2 stays hidden.
        Assert.Equal(1f, Block(body.replacementModelShadow, 1).GetFloat(MythPrefab.Visibility));
        Assert.Equal(0f, Block(body.replacementModelShadow, 2).GetFloat(MythPrefab.Visibility));
        Assert.Contains(Network.CustomMessagingManager.Sent, m => m.Name == MythOutfitNetwork.Message && m.Client == 1 &&
            m.Delivery == NetworkDelivery.Reliable && m.Data[9] == 1);

        // A press while dead leaves the mask at 1.
        player.isPlayerDead = true;
        Press(Key.F6);
        Assert.Equal(1, Mask(body.replacementModel));
    }

    [Fact]
    public void RemoteOwnersMaskShowsOthersAreIgnoredAndCorpseKeepsItsMask()
    {
        var player = Player(1, "MoriCalliope");
        var body = Body(player);
        // Three messages arrive, one of them from a second sender; after a frame the model and the
        // view both show mask 1.
        Receive(MythOutfitNetwork.Message, 1, 1, 0, 1);
        Receive(MythOutfitNetwork.Message, 2, 1, 0, 2);
        Receive(MythOutfitNetwork.Message, 1, 1, 0, 4);
        Frames(1);
        Assert.Equal(1, Mask(body.replacementModel));
        Assert.Equal(1, Mask(body.replacementViewModel));
        Assert.True(Sent(MythOutfitNetwork.Message, 2, 1));
        Assert.False(Sent(MythOutfitNetwork.Message, 1, 1));

        // After death, a later message moves the living model to mask 3, while the corpse copy
        // keeps mask 1.
        player.isPlayerDead = true;
        player.deadBody = new GameObject("Dead body").AddComponent<DeadBodyInfo>();
        Frames(1);
        var corpse = player.deadBody.GetComponentsInChildren<MythOutfitState>(true).Single();
        Receive(MythOutfitNetwork.Message, 1, 1, 0, 3);
        Frames(2);
        Assert.Equal(3, Mask(body.replacementModel));
        Assert.True(corpse.Corpse);
        Assert.Equal(1, corpse.AlternateMask);
        // With the round object destroyed, Mask is expected to return its third argument
        // unchanged.
        Object.Destroy(StartOfRound.Instance.gameObject);
        Assert.Equal(7, MythOutfitNetwork.Mask(1, "MoriCalliope", 7));
    }

    [Fact]
    public void ProtocolRules()
    {
        // These fixed inputs pin the expected results of the protocol helpers for normalising,
        // validating, stepping and authorising masks.
        Assert.Equal(3, MythOutfitProtocol.Normalize(0, 7));
        Assert.Equal(0, MythOutfitProtocol.Normalize(-1, 7));
        Assert.True(MythOutfitProtocol.Valid(1, 5));
        Assert.False(MythOutfitProtocol.Valid(1, 8));
        Assert.False(MythOutfitProtocol.Valid(5, 0));
        Assert.Equal(3, MythOutfitProtocol.Next(0, 1, 1));
        Assert.Equal(2, MythOutfitProtocol.Next(0, 0, 7));
        Assert.Equal(3, MythOutfitProtocol.Next(0, 2, 7));
        Assert.True(MythOutfitProtocol.Authorized(1, 1, 0, 1));
        Assert.False(MythOutfitProtocol.Authorized(2, 1, 0, 1));
        Assert.False(MythOutfitProtocol.Authorized(1, 1, 4, 2));
    }
}
