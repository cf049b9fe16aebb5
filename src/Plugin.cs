/*
 * Starts the mod under BepInEx. Awake binds the masked-face settings and lets MythOutfitControl
 * bind its own settings and patches. It then installs the masked-appearance patches, hooks the
 * game's damage and round-end methods, loads the mythsuit bundle from beside the assembly, and
 * registers five suit classes by name. Update ticks the expression channel and the outfit control
 * every frame. Each suit class is an empty MythBody whose class name selects both the suit and the
 * bundle asset; its Start adds the reaction face and binds the lighting.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace MythSuit
{
    /// <summary>
    /// The BepInEx entry point: binds the masked face settings and the outfit keys, installs the
    /// patches, loads the model bundle beside this dll and registers one suit per character.
    /// </summary>
    [BepInPlugin(Guid, "Myth Suit", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "GarneNex.SuitMods.MythSuit";
        public static ConfigEntry<bool> Mouth, Eyes, Blink;
        public static ConfigEntry<float> VoiceGain;
        internal static AssetBundle Bundle;

        private void Awake()
        {
            Mouth = Config.Bind("Masked", "Mouth", true, "Masked copies move their mouth with the voice they play.");
            Eyes = Config.Bind("Masked", "Eyes", true, "Masked copies look at the player they target.");
            Blink = Config.Bind("Masked", "Blink", true, "Masked copies blink.");
            VoiceGain = Config.Bind("Masked", "VoiceGain", 10f, "How far the voice's loudness opens a masked copy's mouth.");
            MythOutfitControl.Configure(Config);
            Harmony harmony = new Harmony(Guid);
            MythOutfitControl.Install(harmony);
            MaskedAppearanceCompatibility.Install(harmony);
            // A postfix, so the hurt face starts only after the game has run its damage code;
            // __instance is Harmony's name for the patched player.
            harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), "DamagePlayer"), postfix: new HarmonyMethod(typeof(Plugin), nameof(Damaged)));
            // A prefix on StartOfRound.OnDestroy, so leaving a round drops the stored outfit and
            // face state.
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "OnDestroy"), prefix: new HarmonyMethod(typeof(Plugin), nameof(RoundEnded)));
            // Must be loaded before any suit is worn, because LoadAssetsAndReturnModel reads
            // Bundle.
            Bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "mythsuit"));
            // The type's name becomes the suit name, so renaming a class renames its suit and the
            // asset it loads.
            foreach (System.Type body in new[] { typeof(MoriCalliope), typeof(TakanashiKiara), typeof(NinomaeInanis), typeof(WatsonAmelia), typeof(GawrGura) })
                ModelReplacementAPI.RegisterSuitModelReplacement(body.Name, body);
            Logger.LogInfo("Loaded " + MythOutfitProtocol.Characters.Length + " suits.");
        }

        private void Update()
        {
            MythExpressionNetwork.Tick();
            MythOutfitControl.Tick();
        }

        private static void Damaged(PlayerControllerB __instance)
        {
            MythReactionFace face;
            // A player without a reaction face gets no hurt face.
            if (MythReactionFace.Players.TryGetValue(__instance, out face)) face.Damage();
        }

        private static void RoundEnded()
        {
            MythOutfitControl.Clear();
            MythReactionFace.Clear();
        }
    }

    /// <summary>
    /// A player's body as one of the characters; the class name is the character id, the suit name
    /// and the name of the model in the bundle.
    /// </summary>
    public abstract class MythBody : BodyReplacementBase
    {
        /// <summary>
        /// GetType gives the sealed subclass, so for MoriCalliope the id, the suit and the asset
        /// name are all "MoriCalliope".
        /// </summary>
        public string CharacterId { get { return GetType().Name; } }

        protected override GameObject LoadAssetsAndReturnModel()
        {
            return Plugin.Bundle.LoadAsset<GameObject>(CharacterId);
        }

        private void Start()
        {
            // Only the main model gets a reaction face; the shadow and view copies get lighting
            // only.
            replacementModel.AddComponent<MythReactionFace>().Initialize(this, controller, CharacterId);
            MythLightingControl.Attach(this);
        }
    }

    public sealed class MoriCalliope : MythBody { }
    public sealed class TakanashiKiara : MythBody { }
    public sealed class NinomaeInanis : MythBody { }
    public sealed class WatsonAmelia : MythBody { }
    public sealed class GawrGura : MythBody { }
}
