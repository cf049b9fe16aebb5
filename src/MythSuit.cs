/*
 * Replaces the body of a masked enemy with a live copy of the mimicked player's replacement model
 * and animates that copy, but only when that model's replacement comes from this assembly. Harmony
 * patches wrap the replacement library's masked SetReplacement and the enemy's Start. Start adds a
 * retry component that, once per second, adds the library's masked host or calls SetReplacement
 * again. The Assign prefix clones the player's model, detaches player-bound behaviours through
 * MaskedCloneIsolation, attaches MaskedModelFaceDriver and hides the enemy's own renderers. The
 * driver drives blink, gaze and voice blend shapes, hides chest badges through the shared
 * MaskedVanillaBadges registry, and feeds indoor and ship state to MythAdaptiveLighting.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.Scripts.Enemies;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;

namespace MythSuit;

public static class MaskedAppearanceCompatibility
{
    /// <summary>
    /// The host type is looked up by name in the library's assembly; if it is absent, every
    /// reflected member below is null and Install patches nothing.
    /// </summary>
    private static readonly Type HostType = typeof(BodyReplacementBase).Assembly.GetType("ModelReplacement.Monobehaviors.Enemies.MaskedReplacementBase");
    private static readonly FieldInfo ModelField = HostType == null ? null : AccessTools.Field(HostType, "replacementModel");
    /// <summary>
    /// ActiveField is optional: Install does not require it, and Assign only writes it when it was
    /// found.
    /// </summary>
    private static readonly FieldInfo ActiveField = HostType == null ? null : AccessTools.Field(HostType, "IsActive");
    private static readonly PropertyInfo AvatarProperty = HostType == null ? null : AccessTools.Property(HostType, "avatar");
    private static readonly MethodInfo Replace = HostType == null ? null : AccessTools.Method(HostType, "SetReplacement", new[] { typeof(PlayerControllerB) });
    private static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Myth masked compatibility");

    public static void Install(Harmony harmony)
    {
        // Patching needs the replacement method, the model field and the avatar property; without
        // them the library's own masked handling runs unpatched.
        if (Replace == null || ModelField == null || AvatarProperty == null)
        {
            Log.LogWarning("Masked API entry points unavailable; player replacements remain enabled.");
            return;
        }
        // Assign receives the player as __0 from SetReplacement(PlayerControllerB), and the Start
        // postfix gives every spawned masked enemy a retry component.
        harmony.Patch(Replace, prefix: new HarmonyMethod(typeof(MaskedAppearanceCompatibility), nameof(Assign)));
        harmony.Patch(AccessTools.Method(typeof(MaskedPlayerEnemy), "Start"), postfix: new HarmonyMethod(typeof(MaskedAppearanceCompatibility), nameof(Spawned)));
    }

    /// <summary>
    /// True only for a player whose replacement type is defined in the same assembly as Plugin;
    /// players with other replacements stay with the library.
    /// </summary>
    private static bool Owns(PlayerControllerB player, out BodyReplacementBase body)
    {
        body = null;
        return player && ModelReplacementAPI.GetPlayerModelReplacement(player, out body) && body && body.GetType().Assembly == typeof(Plugin).Assembly;
    }

    /// <summary>
    /// The GetComponent check stops a repeated Start from adding a second retry component.
    /// </summary>
    private static void Spawned(MaskedPlayerEnemy __instance)
    {
        if (__instance && !__instance.GetComponent<MaskedAppearanceRetry>())
            __instance.gameObject.AddComponent<MaskedAppearanceRetry>().Enemy = __instance;
    }

    /// <summary>
    /// Does nothing until the mimicked player is owned and its model and view state exist. The
    /// first pass that gets further only adds the host component and returns; later passes call
    /// SetReplacement while the host still holds no model, and stop once it does.
    /// </summary>
    internal static void Retry(MaskedPlayerEnemy enemy)
    {
        if (!enemy || !enemy.mimickingPlayer || !Owns(enemy.mimickingPlayer, out var body) || !body.replacementModel || body.viewState == null) return;
        var host = enemy.GetComponent(HostType);
        if (!host)
        {
            enemy.gameObject.AddComponent(HostType);
            return;
        }
        // A null or non-GameObject model means nothing is applied yet, so SetReplacement is
        // invoked, which runs the Assign prefix below.
        if (!(ModelField.GetValue(host) as GameObject))
            Replace.Invoke(host, new object[] { enemy.mimickingPlayer });
    }

    /// <summary>
    /// Harmony prefix: true lets SetReplacement run, false skips it. Unowned players and hosts
    /// without a MaskedPlayerEnemy fall through to the library; an owned player whose model or view
    /// state is not ready skips it, so Retry can try again.
    /// </summary>
    private static bool Assign(object __instance, PlayerControllerB __0)
    {
        if (!Owns(__0, out var body)) return true;
        if (!body.replacementModel || body.viewState == null) return false;
        var enemy = (__instance as Component)?.GetComponent<MaskedPlayerEnemy>();
        if (!enemy) return true;

        GameObject clone = null;
        var previous = ModelField.GetValue(__instance) as GameObject;
        try
        {
            var existing = previous ? previous.GetComponent<MaskedModelFaceDriver>() : null;
            // A clone already built from this player and this model is kept as it is, so repeated
            // Retry calls do not rebuild it.
            if (existing && existing.SourcePlayer == __0 && existing.SourceModel == body.replacementModel)
                return false;

            clone = UnityEngine.Object.Instantiate(body.replacementModel);
            clone.name = body.replacementModel.name + " (Masked)";
            clone.transform.localPosition = Vector3.zero;
            // The copied player behaviours are detached before the clone is activated, so they
            // never run while still pointing at the real player.
            MaskedModelFaceDriver.DetachPlayerControllers(clone);
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                // Every renderer, including those under inactive children or disabled on the
                // source, is moved to the visible layer and switched on so the whole body shows.
                renderer.gameObject.layer = body.viewState.VisibleLayer;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
                renderer.enabled = true;
            }
            // Cameras copied from the player model are turned off so the clone renders nothing of
            // its own.
            foreach (var camera in clone.GetComponentsInChildren<Camera>(true)) camera.enabled = false;
            // Eyes start centred; the face driver re-aims them every frame.
            NaturalEyeSockets.Ensure(clone).Aim(Vector2.zero);
            clone.AddComponent<MaskedModelFaceDriver>().Initialize(enemy, __0, body.replacementModel);
            var avatar = new MaskedAvatarUpdater();
            avatar.AssignModelReplacement(enemy.gameObject, clone);
            // Writing the avatar and the model into the host makes the library use this clone as
            // its replacement.
            AvatarProperty.SetValue(__instance, avatar, null);
            ModelField.SetValue(__instance, clone);
            ActiveField?.SetValue(__instance, true);
            clone.SetActive(true);
            // All three LOD renderers of the enemy are hidden and stop casting shadows, leaving
            // only the clone visible.
            foreach (var original in new[] { enemy.rendererLOD0, enemy.rendererLOD1, enemy.rendererLOD2 })
                if (original)
                {
                    original.enabled = false;
                    original.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            // The old clone is destroyed only after the new one is fully wired, so a failure above
            // leaves the previous look in place.
            if (previous && previous != clone) UnityEngine.Object.Destroy(previous);
            return false;
        }
        catch (Exception exception)
        {
            // On any exception the partial clone is destroyed and true is returned, so the
            // library's own replacement runs instead.
            if (clone) UnityEngine.Object.Destroy(clone);
            Log.LogWarning("Masked adapter could not initialize; retaining MRAPI fallback: " + exception);
            return true;
        }
    }
}
/// <summary>
/// Polls on unscaled time and turns itself off once the enemy is gone or dead.
/// </summary>
public sealed class MaskedAppearanceRetry : MonoBehaviour
{
    public MaskedPlayerEnemy Enemy;
    private float next;

    private void Update()
    {
        if (Time.unscaledTime < next) return;
        // An Update at 3.4 s sets next to 4.4 s, so every frame before then returns at once.
        next = Time.unscaledTime + 1f;
        if (!Enemy || Enemy.isEnemyDead)
        {
            enabled = false;
            return;
        }
        MaskedAppearanceCompatibility.Retry(Enemy);
    }
}

/// <summary>
/// Execution order 9000 makes these blend-shape and eye writes follow LateUpdate work on behaviours
/// with a lower order, including MythAdaptiveLighting.
/// </summary>
[DefaultExecutionOrder(9000)]
public sealed class MaskedModelFaceDriver : MonoBehaviour
{
    /// <summary>
    /// Blend-shape indices for one skinned mesh; -1 marks a shape the mesh lacks, and Set ignores
    /// it.
    /// </summary>
    private sealed class Face
    {
        public SkinnedMeshRenderer Renderer;
        public int Blink, Left, Right, Up, Down, Open, Round;
        /// <summary>
        /// The rest shape is optional and exists only for two character ids, so it defaults to -1.
        /// </summary>
        public int Rest = -1;
        public float RestBase;
    }

    private MaskedPlayerEnemy enemy;
    private MaskedVanillaBadges.Binding vanillaBadges;
    public PlayerControllerB SourcePlayer;
    public GameObject SourceModel;
    private NaturalEyeSockets sockets;
    private Vector2 gaze;
    private bool morphGaze;
    private float nextBlink;
    private float blinkStart = -10f;
    private AudioSource mirageVoice;
    private float nextVoiceScan;
    private float voiceLevel;
    private readonly List<Face> faces = new();
    private readonly float[] voiceSamples = new float[128];

    /// <summary>
    /// Matches the exact name or a '.' or '_' suffix: 'Body.blink' and 'Fcl_blink' both match
    /// 'blink'. Returns the first match or -1.
    /// </summary>
    internal static int Shape(Mesh mesh, string name)
    {
        for (var i = 0; i < mesh.blendShapeCount; i++)
        {
            var shape = mesh.GetBlendShapeName(i);
            if (shape == name || shape.EndsWith("." + name, StringComparison.Ordinal) || shape.EndsWith("_" + name, StringComparison.Ordinal))
                return i;
        }
        return -1;
    }
    private static void Set(Face face, int index, float value)
    {
        if (face.Renderer && index >= 0) face.Renderer.SetBlendShapeWeight(index, value);
    }

    public static void DetachPlayerControllers(GameObject clone)
    {
        MaskedCloneIsolation.Detach(clone, typeof(MaskedModelFaceDriver).Namespace);
    }

    /// <summary>
    /// Binds the enemy and the source, hides the badges, collects each skinned mesh that has a
    /// blink shape, and points lighting at the enemy's position.
    /// </summary>
    public void Initialize(MaskedPlayerEnemy masked, PlayerControllerB source, GameObject model)
    {
        enemy = masked;
        SourcePlayer = source;
        SourceModel = model;
        vanillaBadges = MaskedVanillaBadges.Bind(masked.gameObject, this);
        sockets = NaturalEyeSockets.Ensure(gameObject);
        // The integer Range(2, 5) yields 2, 3 or 4 seconds; later blinks use a float range.
        nextBlink = Time.time + UnityEngine.Random.Range(2, 5);
        foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Renderers without a mesh, or whose name contains "Ink" in any case, get no face.
            if (!renderer.sharedMesh || renderer.name.IndexOf("Ink", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            var mesh = renderer.sharedMesh;
            var blink = Shape(mesh, "blink");
            if (blink < 0) blink = Shape(mesh, "Fac_Eye_Close");
            if (blink < 0) continue;
            var face = new Face { Renderer = renderer, Blink = blink, Left = Shape(mesh, "eyes_look_left"), Right = Shape(mesh, "eyes_look_right"), Up = Shape(mesh, "eyes_look_up"), Down = Shape(mesh, "eyes_look_down"), Open = Shape(mesh, "speech_open"), Round = Shape(mesh, "speech_round") };
            var state = GetComponent<MythOutfitState>();
            // For two character ids a rest mouth shape is stored together with its authored weight
            // in RestBase, so speech can fade it out.
            var rest = state && state.CharacterId == "GawrGura" ? "source_一文字" : state && state.CharacterId == "TakanashiKiara" ? "source_横棒" : null;
            if (rest != null) { face.Rest = Shape(mesh, rest); face.RestBase = face.Rest >= 0 ? renderer.GetBlendShapeWeight(face.Rest) : 0f; }
            // Gaze uses blend shapes as soon as any face has both left and right look shapes;
            // otherwise the eye sockets rotate instead.
            morphGaze |= face.Left >= 0 && face.Right >= 0;
            faces.Add(face);
        }
        var lighting = GetComponent<MythAdaptiveLighting>();
        if (lighting)
        {
            lighting.Rebind();
            // The lighting calls this reader on every refresh: factory means the enemy is not
            // outside, and ship means its position lies inside the ship's inner room bounds.
            lighting.BindContext(() => new MythLightingContext(
                enemy && !enemy.isOutside,
                enemy && StartOfRound.Instance && StartOfRound.Instance.shipInnerRoomBounds &&
                    StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(enemy.transform.position)));
        }
    }

    /// <summary>
    /// Returns a smoothed 0 to 1 level from the RMS of the latest 128 output samples of a voice
    /// stream found on the enemy.
    /// </summary>
    private float MouthLevel()
    {
        if (Time.unscaledTime >= nextVoiceScan)
        {
            // Rescanning once per second picks up a stream added or replaced later.
            nextVoiceScan = Time.unscaledTime + 1f;
            mirageVoice = null;
            foreach (var component in enemy.GetComponentsInChildren<Component>(true))
                if (component && component.GetType().FullName == "Mirage.Unity.AudioStream+AudioStream")
                {
                    mirageVoice = MythRuntimeMembers.Read(component, "AudioSource") as AudioSource;
                    if (mirageVoice) break;
                }
        }

        var target = 0f;
        if (Plugin.Mouth.Value && !enemy.isEnemyDead && mirageVoice && mirageVoice.isPlaying)
        {
            mirageVoice.GetOutputData(voiceSamples, 0);
            var sum = 0f;
            foreach (var sample in voiceSamples) sum += sample * sample;
            // An RMS of 0.1 with a gain of 4 gives 0.4; the result is clamped to 0..1.
            target = Mathf.Clamp01(Mathf.Sqrt(sum / voiceSamples.Length) * Plugin.VoiceGain.Value);
        }
        // Smoothing independent of frame rate: at 1/60 s the factor is 1 - e^-0.3 ≈ 0.26. The 0.1
        // s cap keeps one hitch from moving more than about 83% of the way to the target.
        voiceLevel = Mathf.Lerp(voiceLevel, target, 1f - Mathf.Exp(-Mathf.Min(Time.deltaTime, .1f) * 18f));
        return voiceLevel;
    }

    /// <summary>
    /// Restores the badges only if this driver is still the registry's owner for the enemy.
    /// </summary>
    private void OnDestroy() { MaskedVanillaBadges.Release(vanillaBadges, this); }

    private void LateUpdate()
    {
        if (!enemy) return;
        // The badges are hidden again every frame, so a re-enable elsewhere lasts at most until
        // this LateUpdate.
        vanillaBadges?.Hide();
        if (!sockets) return;
        var target = Vector2.zero;
        var player = enemy.targetPlayer;
        if (!enemy.isEnemyDead && Plugin.Eyes.Value && player && !player.isPlayerDead && sockets.Head)
        {
            // Without an eye transform the target is 1.5 units above the player's position.
            var eyes = player.playerEye ? player.playerEye.position : player.transform.position + Vector3.up * 1.5f;
            target = NaturalEyeMath.Target(eyes - sockets.Head.position, sockets.Forward, sockets.Up);
        }
        gaze = NaturalEyeMath.Smooth(gaze, target, Time.deltaTime);
        // With morph gaze the sockets stay centred and the gaze moves the look blend shapes below
        // instead.
        sockets.Aim(morphGaze ? Vector2.zero : gaze);
        if (Time.time >= nextBlink)
        {
            blinkStart = Time.time;
            nextBlink = Time.time + UnityEngine.Random.Range(2.5f, 6f);
        }
        var progress = Time.time - blinkStart;
        // A half-sine lasting 0.18 s that peaks at 100: 0.09 s in gives sin(π/2)·100 = 100.
        // Because blinkStart starts at -10, no blink shows before the first scheduled one.
        var blink = !enemy.isEnemyDead && Plugin.Blink.Value && progress >= 0f && progress < .18f ? Mathf.Sin(progress / .18f * Mathf.PI) * 100f : 0f;
        var mouth = MouthLevel();
        foreach (var face in faces)
        {
            // Speech fades the rest shape, leaving half its base weight at mouth 0.5; Round peaks
            // at mouth 0.5 with 0.5·0.5·30 = 7.5.
            Set(face, face.Rest, face.RestBase * (1f - mouth));
            Set(face, face.Open, mouth * 85f);
            Set(face, face.Round, mouth * (1f - mouth) * 30f);
            Set(face, face.Blink, blink);
            // Each axis drives one side only: gaze.x = -6 gives left 0.5·20 = 10 and right 0;
            // vertical divides by 7 upward and by 9 downward.
            Set(face, face.Left, Mathf.Max(0f, -gaze.x / 12f) * 20f);
            Set(face, face.Right, Mathf.Max(0f, gaze.x / 12f) * 20f);
            Set(face, face.Up, Mathf.Max(0f, -gaze.y / 7f) * 15f);
            Set(face, face.Down, Mathf.Max(0f, gaze.y / 9f) * 15f);
        }
    }
}
/// <summary>
/// Unbinds and disables behaviours in a cloned model that belong to one namespace, so they stop
/// acting on the player or replacement they were copied from.
/// </summary>
public static class MaskedCloneIsolation
{
    private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// Walks the base chain by simple name, so subclasses of either type also count as owners.
    /// </summary>
    private static bool IsOwner(Type type)
    {
        for (var current = type; current != null; current = current.BaseType)
            if (current.Name == "PlayerControllerB" || current.Name == "BodyReplacementBase") return true;
        return false;
    }

    /// <summary>
    /// A missing field or a readonly field is skipped silently.
    /// </summary>
    private static void Clear(Type type, MonoBehaviour component, string field, object value)
    {
        var member = type.GetField(field, Flags);
        if (member != null && !member.IsInitOnly) member.SetValue(component, value);
    }

    public static void Detach(GameObject clone, string ownNamespace)
    {
        foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Only behaviours in the given namespace are touched; the face driver passes its own
            // namespace.
            if (!behaviour || behaviour.GetType().Namespace != ownNamespace) continue;
            var type = behaviour.GetType();
            var changedOwner = false;
            foreach (var field in type.GetFields(Flags))
                if (IsOwner(field.FieldType))
                {
                    // Readonly owner fields keep their value, but the behaviour is still disabled
                    // below.
                    if (!field.IsInitOnly) field.SetValue(behaviour, null);
                    changedOwner = true;
                }
            // Disabled when it held an owner reference or when its name matches the face,
            // head-tracking, first-person or diagnostics patterns.
            if (changedOwner || type.Name.EndsWith("ReactionFace", StringComparison.Ordinal) || type.Name.Contains("HeadTracking") || type.Name.EndsWith("Face", StringComparison.Ordinal) || type.Name.Contains("FirstPerson") || type.Name.Contains("RenderDiagnostics") || type.Name.Contains("RuntimeMotionAudit"))
                behaviour.enabled = false;
            // An outfit state with no owner field stays enabled, but its player ties are cleared
            // and a parameterless Rebind is called if one exists.
            if (type.Name.EndsWith("OutfitState", StringComparison.Ordinal))
            {
                Clear(type, behaviour, "HasPlayerBinding", false);
                Clear(type, behaviour, "Corpse", false);
                Clear(type, behaviour, "SourceState", null);
                Clear(type, behaviour, "AutomaticEars", false);
                type.GetMethod("Rebind", Flags, null, Type.EmptyTypes, null)?.Invoke(behaviour, null);
            }
        }
    }
}
/// <summary>
/// Hides the level sticker and badge on a masked enemy's chest and restores their earlier enabled
/// state when the owning driver goes away.
/// </summary>
public static class MaskedVanillaBadges
{
    /// <summary>
    /// The registry is kept in AppDomain data under this key, so every assembly using the same key
    /// shares one dictionary.
    /// </summary>
    private const string StateKey = "GarneNex.SuitMods.MaskedVanillaBadges.v1";
    private const string Chest = "ScavengerModel/metarig/spine/spine.001/spine.002/spine.003/";

    /// <summary>
    /// Each entry is [owner, MeshRenderer[], original enabled flags]; Hide and Release depend on
    /// these positions.
    /// </summary>
    private static Dictionary<GameObject, object[]> Active
    {
        get
        {
            var active = AppDomain.CurrentDomain.GetData(StateKey) as Dictionary<GameObject, object[]>;
            if (active == null)
            {
                active = new Dictionary<GameObject, object[]>();
                AppDomain.CurrentDomain.SetData(StateKey, active);
            }
            return active;
        }
    }

    public sealed class Binding
    {
        internal GameObject Enemy;
        internal object[] State;

        public void Hide()
        {
            foreach (var renderer in (MeshRenderer[])State[1])
                if (renderer && renderer.enabled) renderer.enabled = false;
        }
    }

    /// <summary>
    /// Binding an enemy that is already registered hands ownership to the new owner and keeps the
    /// first recorded flags, so the state captured first is the one restored.
    /// </summary>
    public static Binding Bind(GameObject enemy, UnityEngine.Object owner)
    {
        if (!enemy || !owner) return null;
        object[] state;
        if (Active.TryGetValue(enemy, out state))
        {
            state[0] = owner;
            var resumed = new Binding { Enemy = enemy, State = state };
            resumed.Hide();
            return resumed;
        }

        var renderers = new List<MeshRenderer>();
        foreach (var name in new[] { "LevelSticker", "BetaBadge" })
        {
            // A missing node is skipped, so the array may be empty.
            var node = enemy.transform.Find(Chest + name);
            var renderer = node ? node.GetComponent<MeshRenderer>() : null;
            if (renderer) renderers.Add(renderer);
        }
        var original = new bool[renderers.Count];
        for (var i = 0; i < renderers.Count; i++) original[i] = renderers[i].enabled;
        var created = new object[] { owner, renderers.ToArray(), original };
        var binding = new Binding { Enemy = enemy, State = created };
        Active.Add(enemy, created);
        binding.Hide();
        return binding;
    }

    /// <summary>
    /// Only the current owner of the current entry restores; an owner replaced by a later Bind
    /// returns without touching anything.
    /// </summary>
    public static void Release(Binding binding, UnityEngine.Object owner)
    {
        if (binding == null || binding.State[0] != (object)owner) return;
        object[] current;
        if (!Active.TryGetValue(binding.Enemy, out current) || current != binding.State) return;
        Active.Remove(binding.Enemy);
        var renderers = (MeshRenderer[])binding.State[1];
        var original = (bool[])binding.State[2];
        for (var i = 0; i < renderers.Length; i++)
            if (renderers[i]) renderers[i].enabled = original[i];
    }
}
/// <summary>
/// The ambient floor is 0.075 outdoors and 0 indoors, where indoors means factory or ship.
/// </summary>
[Serializable]
public struct MythLightingContext
{
    public bool InsideFactory;
    public bool InsideShip;
    public bool Indoors => InsideFactory || InsideShip;
    public float Floor => Indoors ? 0f : .075f;
    public MythLightingContext(bool factory, bool ship) { InsideFactory = factory; InsideShip = ship; }
}

/// <summary>
/// A corpse keeps its death context, takes the holder's context while held, and after its first
/// holding follows the item's context; a body in the ship always reports ship without storing it.
/// </summary>
public sealed class MythCorpseLightingContext
{
    private MythLightingContext context;
    private bool trackedItem;
    public MythCorpseLightingContext(MythLightingContext death) { context = death; }
    public MythLightingContext Observe(bool bodyInShip, bool hasHolder, MythLightingContext holder, bool hasItem, MythLightingContext item)
    {
        if (hasHolder) { context = holder; trackedItem = true; }
        else if (hasItem && trackedItem) context = item;
        return bodyInShip ? new MythLightingContext(false, true) : context;
    }
}

/// <summary>
/// Execution order 600 makes this LateUpdate run before MaskedModelFaceDriver's.
/// </summary>
[DefaultExecutionOrder(600)]
public sealed class MythAdaptiveLighting : MonoBehaviour
{
    private static readonly int FloorId = Shader.PropertyToID("_GflAmbientFloor");
    private static readonly int InkId = Shader.PropertyToID("_InkColor");

    /// <summary>
    /// One material slot, with the ink colour taken from the shared material when Rebind runs.
    /// </summary>
    private struct Draw
    {
        public Renderer Renderer;
        public int Slot;
        public bool Floor;
        public bool Ink;
        public Color InkColor;
    }

    public Renderer[] receivers;

    private readonly List<Draw> draws = new List<Draw>();
    private MaterialPropertyBlock block;
    private Func<MythLightingContext> contextReader;
    private bool initialized;
    public MythLightingContext Context { get; private set; }
    public float CurrentFloor => Context.Floor;
    public int FloorSlots { get; private set; }
    public int InkSlots { get; private set; }

    private void Awake()
    {
        Rebind();
        Refresh();
    }

    private void OnEnable()
    {
        if (initialized) Refresh();
    }

    /// <summary>
    /// Rescans all renderers under this object and records each slot whose material has either
    /// property. It reapplies the last Context and does not call the reader.
    /// </summary>
    public void Rebind()
    {
        block ??= new MaterialPropertyBlock();
        draws.Clear();
        FloorSlots = InkSlots = 0;
        receivers = GetComponentsInChildren<Renderer>(true);
        foreach (var renderer in receivers)
        {
            var materials = renderer.sharedMaterials;
            for (var slot = 0; slot < materials.Length; slot++)
            {
                var material = materials[slot];
                if (!material) continue;
                var floor = material.HasProperty(FloorId);
                var ink = material.HasProperty(InkId);
                if (!floor && !ink) continue;
                // Later changes to a shared material's ink colour are not seen until the next
                // Rebind.
                draws.Add(new Draw { Renderer = renderer, Slot = slot, Floor = floor, Ink = ink, InkColor = ink ? material.GetColor(InkId) : Color.black });
                if (floor) FloorSlots++;
                if (ink) InkSlots++;
            }
        }
        initialized = true;
        Apply(Context);
    }

    public void BindContext(Func<MythLightingContext> reader)
    {
        contextReader = reader;
        Refresh();
    }

    /// <summary>
    /// Without a reader the last applied Context is returned, so Refresh reapplies it unchanged.
    /// </summary>
    public MythLightingContext ReadContext()
    {
        return contextReader == null ? Context : contextReader();
    }

    /// <summary>
    /// Binds to the source's ReadContext, so this component follows whatever reader the source has
    /// when called, or the source's last applied Context.
    /// </summary>
    public void InheritContext(MythAdaptiveLighting source)
    {
        if (source) BindContext(source.ReadContext);
    }

    public void Refresh()
    {
        Apply(ReadContext());
    }

    public void Apply(MythLightingContext context)
    {
        // An Apply before Awake rebinds first, so the draw list is never used before it is built.
        if (!initialized) Rebind();
        Context = context;
        foreach (var draw in draws)
        {
            if (!draw.Renderer) continue;
            // The block is cleared and refilled from the slot's current block, so properties set
            // elsewhere on that slot are kept.
            block.Clear();
            draw.Renderer.GetPropertyBlock(block, draw.Slot);
            if (draw.Floor) block.SetFloat(FloorId, context.Floor);
            if (draw.Ink)
            {
                var color = draw.InkColor;
                // Indoors the ink turns black but keeps its alpha; outdoors the captured colour is
                // restored.
                if (context.Indoors) color = new Color(0f, 0f, 0f, color.a);
                block.SetColor(InkId, color);
            }
            draw.Renderer.SetPropertyBlock(block, draw.Slot);
        }
    }

    /// <summary>
    /// Refreshed every frame, so the reader is evaluated once per frame.
    /// </summary>
    private void LateUpdate()
    {
        Refresh();
    }
}
