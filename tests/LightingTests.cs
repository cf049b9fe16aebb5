/*
 * Checks that replacement models take indoor or outdoor lighting from where their owner is. The
 * living body's model, shadow and view copies follow the player's factory flag. A corpse follows
 * its holder while held, then its own factory or ship flag, and otherwise lights as outdoors. A
 * view attached later is checked to follow its body's outfit keys and lighting, and the context
 * structs are tested directly for their floor values and for which source a corpse picks.
 */
using System.Linq;
using MythSuit;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public sealed class LightingTests : Host
{
    /// <summary>
    /// Reads the property block of renderer 0. Outdoors it expects floor .075 and the full ink
    /// colour; indoors it expects floor 0 and the ink colour with its RGB zeroed but its alpha
    /// kept.
    /// </summary>
    private static void AssertLit(GameObject model, bool indoors)
    {
        var block = Block(model, 0);
        Assert.Equal(indoors ? 0f : .075f, block.GetFloat(MythPrefab.Floor));
        Assert.Equal(indoors ? new Color(0f, 0f, 0f, MythPrefab.InkColor.a) : MythPrefab.InkColor, block.GetColor(MythPrefab.Ink));
    }

    [Fact]
    public void BodyAndCorpseTakeTheLightOfWhereTheyAre()
    {
        var player = Player(0, "MoriCalliope");
        var body = Body(player);
        AssertLit(body.replacementModel, false);
        player.isInsideFactory = true;
        // The changed flag is only checked after a frame has passed.
        Frames(1);
        foreach (var model in new[] { body.replacementModel, body.replacementModelShadow, body.replacementViewModel }) AssertLit(model, true);

        player.isInsideFactory = false;
        player.isPlayerDead = true;
        player.deadBody = new GameObject("Dead body").AddComponent<DeadBodyInfo>();
        var item = player.deadBody.grabBodyObject = player.deadBody.gameObject.AddComponent<GrabbableObject>();
        Frames(1);
        var corpse = player.deadBody.GetComponentsInChildren<MythAdaptiveLighting>(true).Single().gameObject;
        AssertLit(corpse, false);
        item.playerHeldBy = Player(2, null);
        item.playerHeldBy.isInsideFactory = true;
        Frames(1);
        AssertLit(corpse, true);
        // With no holder, the corpse goes back to outdoor light until its own factory or ship flag
        // is set.
        item.playerHeldBy = null;
        Frames(1);
        AssertLit(corpse, false);
        item.isInFactory = true;
        Frames(1);
        AssertLit(corpse, true);
        item.isInFactory = false;
        player.deadBody.isInShip = true;
        Frames(1);
        AssertLit(corpse, true);
    }

    [Fact]
    public void ViewMadeLaterFollowsItsBodysOutfitAndLighting()
    {
        var player = Player(0, "MoriCalliope");
        Press(Key.F6);
        var view = Object.Instantiate(MythPrefab.Models["MoriCalliope"]);
        MythOutfitControl.AttachView(player.gameObject, view);
        Frames(1);
        // The view was attached after F6 was pressed, yet it is expected to show mask 1 on its
        // first frame.
        Assert.Equal(1, Mask(view));
        Press(Key.F6);
        Assert.Equal(0, Mask(view));
        player.isInsideFactory = true;
        Frames(1);
        AssertLit(view, true);
    }

    [Fact]
    public void ContextRules()
    {
        Assert.Equal(.075f, new MythLightingContext(false, false).Floor);
        Assert.True(new MythLightingContext(false, true).Indoors);
        Assert.Equal(0f, new MythLightingContext(true, false).Floor);

        // A default context counts as outdoors, so the corpse starts out lit as outdoors.
        MythLightingContext outdoors = default, factory = new MythLightingContext(true, false);
        var corpse = new MythCorpseLightingContext(outdoors);
        Assert.False(corpse.Observe(false, false, default, true, factory).Indoors);
        Assert.True(corpse.Observe(false, true, factory, true, outdoors).InsideFactory);
        // Every input here is false or default, yet InsideFactory is expected, so the corpse
        // context is expected to keep the factory result from the call before.
        Assert.True(corpse.Observe(false, false, default, false, default).InsideFactory);
        Assert.True(corpse.Observe(true, false, default, true, factory).InsideShip);
        Assert.False(corpse.Observe(false, false, default, true, outdoors).Indoors);
    }
}
