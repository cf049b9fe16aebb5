/*
 * Checks the masked-enemy replacement. An enemy that mimics a player wearing a suit gets a copy of
 * that player's model that is not bound to the player. The copy hides the enemy's own renderer and
 * chest badges, blinks, turns its eyes toward its target and opens its mouth with the enemy's
 * voice. Badge hiding is also tested on its own, for how ownership passes between drivers. The eye
 * math is checked for per-axis limits, targets behind the eye and step-independent smoothing, and
 * then for aiming real eye bones.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using ModelReplacement.Monobehaviors.Enemies;
using MythSuit;
using UnityEngine;
using Xunit;

public sealed class MaskedTests : Host
{
    private const string Chest = "ScavengerModel/metarig/spine/spine.001/spine.002/spine.003";

    /// <summary>
    /// Builds the chest bone chain under the enemy and hangs two enabled mesh renderers on its
    /// deepest bone, returning them in name order.
    /// </summary>
    private static MeshRenderer[] Badges(GameObject enemy)
    {
        var node = enemy.transform;
        foreach (var part in Chest.Split('/'))
        {
            var child = new GameObject(part).transform;
            child.SetParent(node);
            node = child;
        }
        return new[] { "LevelSticker", "BetaBadge" }.Select(name =>
        {
            var badge = new GameObject(name).AddComponent<MeshRenderer>();
            badge.transform.SetParent(node);
            return badge;
        }).ToArray();
    }

    /// <summary>The voice stream of the mod that gives masked enemies a player's voice, a nested
    /// type of the same name that C# cannot declare.</summary>
    private static Type VoiceStream()
    {
        var module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Mirage"), AssemblyBuilderAccess.Run).DefineDynamicModule("Mirage");
        var outer = module.DefineType("Mirage.Unity.AudioStream", TypeAttributes.Public);
        // The nested type's public AudioSource field is filled by reflection in the test, so the
        // enemy's voice source can be reached through it.
        var inner = outer.DefineNestedType("AudioStream", TypeAttributes.NestedPublic, typeof(MonoBehaviour));
        inner.DefineField("AudioSource", typeof(AudioSource), FieldAttributes.Public);
        outer.CreateType();
        return inner.CreateType();
    }

    [Fact]
    public void MimicWearsDetachedCopyThatLooksBlinksAndSpeaks()
    {
        var body = Body(Player(0, "MoriCalliope"));
        var enemy = new GameObject("Masked").AddComponent<MaskedPlayerEnemy>();
        var badges = Badges(enemy.gameObject);
        enemy.rendererLOD0 = enemy.gameObject.AddComponent<SkinnedMeshRenderer>();
        enemy.mimickingPlayer = body.controller;
        // The target stands at x 4, z 5, and the eye assertions below expect a rightward look.
        enemy.targetPlayer = Player(2, null);
        enemy.targetPlayer.transform.position = new Vector3(4f, 0f, 5f);
        // The second enemy mimics a player with no suit and must get no replacement.
        var plain = new GameObject("Masked").AddComponent<MaskedPlayerEnemy>();
        plain.mimickingPlayer = Player(3, null);
        var voice = enemy.gameObject.AddComponent<AudioSource>();
        var stream = enemy.gameObject.AddComponent(VoiceStream());
        stream.GetType().GetField("AudioSource").SetValue(stream, voice);
        // 128 samples of .05 give the playing voice a signal for the mouth to follow.
        voice.Play(Enumerable.Repeat(.05f, 128).ToArray());
        var blink = 0f;
        // Over 300 frames the highest blink weight is kept, because a blink is brief and a single
        // later reading could miss it.
        for (var frame = 0; frame < 300; frame++)
        {
            Frames(1);
            // The copy may not exist yet in the first frames, hence the null-conditional.
            var copy = enemy.GetComponent<MaskedReplacementBase>()?.replacementModel;
            if (copy) blink = Math.Max(blink, Weight(copy, "blink"));
        }

        var clone = enemy.GetComponent<MaskedReplacementBase>().replacementModel;
        Assert.Equal(body.replacementModel.name + " (Masked)", clone.name);
        Assert.NotNull(clone.GetComponent<MaskedModelFaceDriver>());
        var face = clone.GetComponent<MythReactionFace>();
        // Its face is disabled and unbound, and its outfit state has no player binding, so the
        // copy is not tied to the player it mimics.
        Assert.False(face.enabled);
        Assert.Null(face.Player);
        Assert.False(clone.GetComponent<MythOutfitState>().HasPlayerBinding);
        Assert.False(enemy.rendererLOD0.enabled);
        Assert.All(badges, badge => Assert.False(badge.enabled));
        Assert.Null(plain.GetComponent<MaskedReplacementBase>());
        Assert.True(blink > 50f);
        Assert.True(Weight(clone, "eyes_look_right") > 15f && Weight(clone, "eyes_look_left") == 0f);
        Assert.True(Weight(clone, "speech_open") > 30f);
        // Before isOutside is cleared, the copy is lit as outdoors.
        Assert.Equal(.075f, Block(clone, 0).GetFloat(MythPrefab.Floor));

        // With the mouth setting off for 60 frames, the mouth must close even while the voice
        // plays; clearing isOutside at the same time switches the copy to indoor light.
        Plugin.Mouth.Value = false;
        enemy.isOutside = false;
        Frames(60);
        // The setting is put back to True, the default in the config, before the checks.
        Plugin.Mouth.Value = true;
        Assert.True(Weight(clone, "speech_open") < 1f);
        Assert.Equal(0f, Block(clone, 0).GetFloat(MythPrefab.Floor));
        // Destroying the copy is what gives the enemy its badges back.
        UnityEngine.Object.Destroy(clone);
        Assert.All(badges, badge => Assert.True(badge.enabled));
    }

    [Fact]
    public void BadgesPassToTheNewestOwnerWhoAloneRestoresThem()
    {
        var enemy = new GameObject("Masked");
        var badges = Badges(enemy);
        // The second badge starts hidden, to show that a release restores each badge's earlier
        // state rather than enabling it.
        badges[1].enabled = false;
        GameObject first = new GameObject("First driver"), second = new GameObject("Second driver");
        var old = MaskedVanillaBadges.Bind(enemy, first);
        Assert.False(badges[0].enabled);
        // A second bind takes ownership, so releasing the first driver afterwards leaves the badge
        // hidden.
        var taken = MaskedVanillaBadges.Bind(enemy, second);
        MaskedVanillaBadges.Release(old, first);
        Assert.False(badges[0].enabled);
        // Only the newest owner's release re-enables badge 0, and badge 1 stays disabled as it was
        // before binding.
        MaskedVanillaBadges.Release(taken, second);
        Assert.True(badges[0].enabled);
        Assert.False(badges[1].enabled);
        // Binding with a null driver returns no owner record.
        Assert.Null(MaskedVanillaBadges.Bind(enemy, null));
    }

    [Fact]
    public void GazeIsHeldToTheEyesReachAndTurnsTheEyeBones()
    {
        Vector3 forward = new Vector3(0f, 0f, 1f), up = Vector3.up;
        // A point far to one side and below gives exactly (12, 9), and one far above gives y -7,
        // so each direction has its own limit.
        var right = NaturalEyeMath.Target(new Vector3(10f, -10f, 1f), forward, up);
        Assert.Equal((12f, 9f), (right.x, right.y));
        Assert.Equal(-7f, NaturalEyeMath.Target(new Vector3(-.1f, 10f, 1f), forward, up).y);
        // A point behind the eye, with negative z, gives a zero gaze.
        Assert.Equal(Vector2.zero, NaturalEyeMath.Target(new Vector3(1f, 0f, -1f), forward, up));
        // Two .05 smoothing steps must equal one .1 step to three places, so the result does not
        // depend on how the time is split into frames.
        var halves = NaturalEyeMath.Smooth(NaturalEyeMath.Smooth(Vector2.zero, right, .05f), right, .05f);
        Assert.Equal(NaturalEyeMath.Smooth(Vector2.zero, right, .1f).x, halves.x, 3);

        var model = UnityEngine.Object.Instantiate(MythPrefab.Models["MoriCalliope"]);
        // A second Ensure on the same model must return the same sockets instead of adding new
        // ones.
        var sockets = NaturalEyeSockets.Ensure(model);
        Assert.Same(sockets, NaturalEyeSockets.Ensure(model));
        sockets.Aim(right);
        var eye = sockets.Head.Find("Eye_L");
        Assert.True(eye.forward.x > .2f && eye.forward.y < -.15f);
    }
}
