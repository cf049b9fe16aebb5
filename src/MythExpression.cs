using System;
using System.Collections.Generic;
using UnityEngine;

namespace MythSuit
{
    /// <summary>The faces a model can make; (MythExpression)255 marks that none was sent yet.</summary>
    public enum MythExpression : byte
    {
        Neutral,
        Happy,
        Hurt,
        Scared,
        Dead
    }

    public struct MythExpressionContext
    {
        public bool EnemyNear;
        public bool Fear;
        public bool Dancing;
        public bool Dead;
        public bool Critical;
    }

    public sealed class MythExpressionSelection
    {
        /// <summary>How long, in seconds, a hit keeps the face hurt and a scrap pickup keeps it happy.</summary>
        private const float HurtTime = 1.5f, HappyTime = 3f;
        private float damaged = float.NegativeInfinity;
        private float pickedUp = float.NegativeInfinity;

        public void Damage(float now)
        {
            damaged = now;
        }

        public void PickedUp(int scrapValue, float now)
        {
            // Items worth nothing (tools, keys) do not please anyone.
            if (scrapValue > 0) pickedUp = now;
        }

        public void Reset()
        {
            damaged = pickedUp = float.NegativeInfinity;
        }

        public MythExpression Choose(MythExpressionContext context, float now)
        {
            if (context.Dead) return MythExpression.Dead;
            if (context.Critical || now - damaged < HurtTime) return MythExpression.Hurt;
            if (context.EnemyNear || context.Fear) return MythExpression.Scared;
            if (context.Dancing || now - pickedUp < HappyTime) return MythExpression.Happy;
            return MythExpression.Neutral;
        }
    }

    /// <summary>
    /// Fades the blend shapes named after the expressions on the model's face meshes: the current
    /// one toward 100, the others toward 0.
    /// </summary>
    public sealed class MythExpressionMixer
    {
        private static readonly MythExpression[] Expressions = (MythExpression[])Enum.GetValues(typeof(MythExpression));
        private readonly List<KeyValuePair<SkinnedMeshRenderer, int[]>> faces = new List<KeyValuePair<SkinnedMeshRenderer, int[]>>();

        public MythExpressionMixer(GameObject model)
        {
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.sharedMesh == null || MythInkOutline.IsInk(renderer)) continue;
                int[] shapes = Array.ConvertAll(Expressions, expression => MaskedModelFaceDriver.Shape(renderer.sharedMesh, expression.ToString()));
                if (Array.Exists(shapes, shape => shape >= 0)) faces.Add(new KeyValuePair<SkinnedMeshRenderer, int[]>(renderer, shapes));
            }
        }

        public void Step(MythExpression expression, float deltaTime, bool instant)
        {
            // Frame-rate independent: 1 - e^(-10·dt) of the gap closes each frame, about 15% at 60 fps.
            float step = instant ? 1f : 1f - Mathf.Exp(-Mathf.Min(deltaTime, .1f) * 10f);
            foreach (KeyValuePair<SkinnedMeshRenderer, int[]> face in faces)
                for (int i = 0; i < Expressions.Length; i++)
                    if (face.Key != null && face.Value[i] >= 0)
                        face.Key.SetBlendShapeWeight(face.Value[i], Mathf.Lerp(face.Key.GetBlendShapeWeight(face.Value[i]), Expressions[i] == expression ? 100f : 0f, step));
        }
    }
}
