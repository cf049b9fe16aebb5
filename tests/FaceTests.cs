/*
 * Checks the reaction face on a replacement model end to end, and also its pure rules. The owner's
 * face follows damage, carried scrap, fear, a nearby enemy and death, moves the matching blend
 * shapes and sends its expression. A remote face takes only what that player's owner sends. The
 * threat test and the priority and lapse times of expression selection are checked directly.
 */
using GameNetcodeStuff;
using MythSuit;
using UnityEngine;
using Xunit;

public sealed class FaceTests : Host
{
    [Fact]
    public void OwnersFaceReactsBlendsAndIsPublished()
    {
        var player = Player(0, "MoriCalliope");
        var model = Body(player).replacementModel;
        var face = model.GetComponent<MythReactionFace>();
        Frames(30);
        Assert.Equal(MythExpression.Neutral, face.Current);
        // At the default 60 frames a second, 30 frames is half a second, long enough for the
        // Neutral weight to pass 90.
        Assert.True(Weight(model, "Neutral") > 90f);

        player.DamagePlayer(0);
        Frames(30);
        Assert.Equal(MythExpression.Hurt, face.Current);
        Assert.True(Weight(model, "Hurt") > 90f && Weight(model, "Neutral") < 10f);
        // Hurt still shows 30 frames (0.5 s) after the damage and is gone by frame 100 (about 1.67
        // s).
        Frames(70);
        Assert.Equal(MythExpression.Neutral, face.Current);

        player.ItemSlots[0] = new GameObject("Scrap").AddComponent<GrabbableObject>();
        player.ItemSlots[0].scrapValue = 40;
        Frames(1);
        Assert.Equal(MythExpression.Happy, face.Current);
        // An emote playing on animator layer 1 leaves Happy in place for 200 frames, while a
        // fearLevel of 0.5 overrides it within 10 frames.
        player.performingEmote = true;
        player.playerBodyAnimator = player.gameObject.AddComponent<Animator>();
        player.playerBodyAnimator.Play("Emotes.Emote1", 1);
        Frames(200);
        Assert.Equal(MythExpression.Happy, face.Current);
        StartOfRound.Instance.fearLevel = .5f;
        Frames(10);
        Assert.Equal(MythExpression.Scared, face.Current);

        player.performingEmote = false;
        StartOfRound.Instance.fearLevel = 0f;
        // With fear and the emote cleared, the enemy 5 units along z is the only thing left that
        // can make the face Scared.
        new GameObject("Enemy").AddComponent<EnemyAI>().transform.position = player.transform.position + new Vector3(0f, 0f, 5f);
        Frames(70);
        Assert.Equal(MythExpression.Scared, face.Current);

        player.isPlayerDead = true;
        Frames(1);
        Assert.Equal(MythExpression.Dead, face.Current);
        Assert.True(Sent(MythExpressionNetwork.Message, 1, (byte)MythExpression.Dead));
    }

    [Fact]
    public void RemoteFaceShowsWhatItsOwnerSentButNotDeathWhileAlive()
    {
        var player = Player(1, "MoriCalliope");
        var face = Body(player).replacementModel.GetComponent<MythReactionFace>();
        // The arguments are message, sending client, player id, character index and value. Client
        // 1 owns player 1 here.
        Receive(MythExpressionNetwork.Message, 1, 1, 0, (byte)MythExpression.Happy);
        Frames(1);
        Assert.Equal(MythExpression.Happy, face.Current);
        // Client 2 does not own player 1, so its Scared is ignored.
        Receive(MythExpressionNetwork.Message, 2, 1, 0, (byte)MythExpression.Scared);
        Frames(1);
        Assert.Equal(MythExpression.Happy, face.Current);
        Receive(MythExpressionNetwork.Message, 1, 1, 0, (byte)MythExpression.Dead);
        Frames(1);
        Assert.Equal(MythExpression.Neutral, face.Current);
    }

    [Fact]
    public void ThreatAndSelectionRules()
    {
        Assert.True(MythReactionFace.Threat(true, true, "FlowermanAI", 36f, false, false, 0));
        Assert.False(MythReactionFace.Threat(true, true, "FlowermanAI", 37f, true, false, 0));
        Assert.True(MythReactionFace.Threat(true, true, "FlowermanAI", 400f, true, false, 1));
        Assert.False(MythReactionFace.Threat(true, true, "DoublewingAI", 1f, true, true, 1));
        Assert.False(MythReactionFace.Threat(false, true, "FlowermanAI", 1f, true, true, 1));

        var selection = new MythExpressionSelection();
        selection.Damage(10f);
        selection.PickedUp(50, 10f);
        // Damage and the pickup are both recorded at time 10. Dead outranks Critical, and at time
        // 10 the recent damage outranks an enemy and dancing.
        Assert.Equal(MythExpression.Dead, selection.Choose(new MythExpressionContext { Dead = true, Critical = true }, 10f));
        Assert.Equal(MythExpression.Hurt, selection.Choose(new MythExpressionContext { EnemyNear = true, Dancing = true }, 10f));
        // By time 12 the hurt has lapsed and fear outranks dancing. With nothing else, the pickup
        // still shows Happy at 12 but has lapsed by 14.
        Assert.Equal(MythExpression.Scared, selection.Choose(new MythExpressionContext { Fear = true, Dancing = true }, 12f));
        Assert.Equal(MythExpression.Happy, selection.Choose(default, 12f));
        Assert.Equal(MythExpression.Neutral, selection.Choose(default, 14f));
        Assert.Equal(MythExpression.Hurt, selection.Choose(new MythExpressionContext { Critical = true }, 14f));
        // A pickup of value 0 gives no Happy. Reset clears the recorded events, so time 10 then
        // gives Neutral.
        selection.PickedUp(0, 14f);
        Assert.Equal(MythExpression.Neutral, selection.Choose(default, 14f));
        selection.Reset();
        Assert.Equal(MythExpression.Neutral, selection.Choose(default, 10f));
    }
}
