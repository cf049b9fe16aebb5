using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace MythSuit
{
    /// <summary>Reads a field or property by name, public or not, from objects of other mods or versions.</summary>
    public static class MythRuntimeMembers
    {
        public static object Read(object target, string name)
        {
            if (target == null) return null;
            FieldInfo field = AccessTools.Field(target.GetType(), name);
            if (field != null) return field.GetValue(target);
            PropertyInfo property = AccessTools.Property(target.GetType(), name);
            return property != null ? property.GetValue(target, null) : null;
        }

        public static bool TryRead<T>(object target, string name, out T value)
        {
            object read = Read(target, name);
            value = read is T typed ? typed : default(T);
            return read is T;
        }
    }

    public static class MythInkOutline
    {
        /// <summary>Ink outline renderers carry "Ink" in their name, as MaskedModelFaceDriver assumes.</summary>
        public static bool IsInk(Renderer renderer)
        {
            return renderer.name.IndexOf("Ink", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    public static class MythSceneCache
    {
        private static EnemyAI[] enemies = new EnemyAI[0];
        private static float next = float.NegativeInfinity;

        /// <summary>The live enemies, looked up again at most once a second.</summary>
        public static EnemyAI[] Enemies(float now)
        {
            if (now >= next)
            {
                next = now + 1f;
                enemies = UnityEngine.Object.FindObjectsOfType<EnemyAI>();
            }
            return enemies;
        }
    }

    /// <summary>
    /// Binds each MythAdaptiveLighting of a worn model to where it is: the body's copies to the
    /// player, a view made later to its body's model, a corpse to the dead body and whoever carries it.
    /// </summary>
    public static class MythLightingControl
    {
        private static MythLightingContext Of(PlayerControllerB player)
        {
            return new MythLightingContext(player.isInsideFactory, player.isInHangarShipRoom);
        }

        public static void Attach(MythBody body)
        {
            PlayerControllerB player = body.controller;
            foreach (GameObject model in new[] { body.replacementModel, body.replacementModelShadow, body.replacementViewModel })
            {
                MythAdaptiveLighting lighting = model != null ? model.GetComponent<MythAdaptiveLighting>() : null;
                if (lighting != null) lighting.BindContext(() => Of(player));
            }
        }

        public static void AttachView(GameObject playerObject, GameObject view)
        {
            PlayerControllerB player = playerObject.GetComponent<PlayerControllerB>();
            MythAdaptiveLighting lighting = view.GetComponent<MythAdaptiveLighting>();
            BodyReplacementBase body;
            if (lighting != null && player != null && ModelReplacementAPI.GetPlayerModelReplacement(player, out body) && body.replacementModel != null)
                lighting.InheritContext(body.replacementModel.GetComponent<MythAdaptiveLighting>());
        }

        public static void AttachCorpse(PlayerControllerB player, GameObject corpse)
        {
            MythAdaptiveLighting lighting = corpse != null ? corpse.GetComponent<MythAdaptiveLighting>() : null;
            if (lighting == null) return;
            MythCorpseLightingContext tracker = new MythCorpseLightingContext(Of(player));
            lighting.BindContext(() =>
            {
                DeadBodyInfo dead = player.deadBody;
                GrabbableObject item = dead != null ? dead.grabBodyObject : null;
                PlayerControllerB holder = item != null ? item.playerHeldBy : null;
                return tracker.Observe(dead != null && dead.isInShip, holder != null, holder != null ? Of(holder) : default(MythLightingContext),
                    item != null, item != null ? new MythLightingContext(item.isInFactory, item.isInShipRoom) : default(MythLightingContext));
            });
        }
    }

    /// <summary>Finds the head and eye bones of a model and turns the eyes from rest by a gaze in degrees.</summary>
    public sealed class NaturalEyeSockets : MonoBehaviour
    {
        private readonly List<Transform> eyes = new List<Transform>();
        private readonly List<Quaternion> rest = new List<Quaternion>();
        public Transform Head { get; private set; }
        public Vector3 Forward { get { return Head.forward; } }
        public Vector3 Up { get { return Head.up; } }

        public static NaturalEyeSockets Ensure(GameObject root)
        {
            NaturalEyeSockets sockets = root.GetComponent<NaturalEyeSockets>();
            return sockets != null ? sockets : root.AddComponent<NaturalEyeSockets>();
        }

        private void Awake()
        {
            foreach (Transform bone in GetComponentsInChildren<Transform>(true))
                if (bone.name.Equals("Head", StringComparison.OrdinalIgnoreCase) || bone.name.EndsWith("_Head", StringComparison.OrdinalIgnoreCase))
                {
                    Head = bone;
                    break;
                }
            if (Head == null) return;
            foreach (Transform bone in Head.GetComponentsInChildren<Transform>(true))
                if (bone.name.StartsWith("Eye", StringComparison.OrdinalIgnoreCase) || bone.name.Contains("_Eye"))
                {
                    eyes.Add(bone);
                    rest.Add(bone.localRotation);
                }
        }

        /// <summary>x turns right, y turns down.</summary>
        public void Aim(Vector2 gaze)
        {
            for (int i = 0; i < eyes.Count; i++)
                if (eyes[i] != null) eyes[i].localRotation = rest[i] * Quaternion.Euler(gaze.y, gaze.x, 0f);
        }
    }

    public static class NaturalEyeMath
    {
        /// <summary>The gaze's reach in degrees, the divisors of MaskedModelFaceDriver's face weights.</summary>
        private const float Across = 12f, Down = 9f, Up = 7f;

        /// <summary>The gaze toward a point: x right, y down, held to the eyes' reach; none behind the head.</summary>
        public static Vector2 Target(Vector3 toTarget, Vector3 forward, Vector3 up)
        {
            float ahead = Vector3.Dot(toTarget, forward);
            if (ahead <= 0f) return Vector2.zero;
            Vector3 right = Vector3.Cross(up, forward);
            return new Vector2(
                Mathf.Clamp(Mathf.Atan2(Vector3.Dot(toTarget, right), ahead) * Mathf.Rad2Deg, -Across, Across),
                Mathf.Clamp(Mathf.Atan2(-Vector3.Dot(toTarget, up), ahead) * Mathf.Rad2Deg, -Up, Down));
        }

        /// <summary>Frame-rate independent easing: 1 - e^(-12·dt) of the gap closes, dt capped at 0.1 s.</summary>
        public static Vector2 Smooth(Vector2 current, Vector2 target, float deltaTime)
        {
            return current + (target - current) * (1f - Mathf.Exp(-Mathf.Min(deltaTime, .1f) * 12f));
        }
    }
}
