/*
 * Keeps each player's outfit toggles in step across the body replacement's models and the network.
 * Harmony patches on BodyReplacementBase call Attach when a MythBody wakes, drop its entry when it
 * is destroyed, and bind the ragdoll model it returns; AttachView binds a view model that arrives
 * later. Attach reads the private source, shadow and view model fields, binds the MythOutfitState
 * on each, and records a per-player Entry. Tick reads keys pressed this frame, turns them into
 * mask bit flips for the owning player, publishes the mask and applies it to the source state,
 * which the other copies follow through SourceState. Configure must run before Tick for shortcuts
 * to work, because keys stays null until then.
 */
namespace MythSuit
{
    using System.Collections.Generic;
    using System.Reflection;
    using BepInEx.Configuration;
    using GameNetcodeStuff;
    using HarmonyLib;
    using ModelReplacement;
    using Unity.Netcode;
    using UnityEngine;
    using UnityEngine.InputSystem;

    public static class MythOutfitControl
    {
        /// <summary>
        /// Live entries keyed by player controller, one per player, so a later Attach for the same
        /// player replaces the earlier entry.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, Entry> players = new Dictionary<PlayerControllerB, Entry>();
        /// <summary>
        /// Scratch list that Tick reuses to collect entries for removal after enumeration, because
        /// removing from players while iterating it would throw.
        /// </summary>
        private static readonly List<PlayerControllerB> stale = new List<PlayerControllerB>();
        /// <summary>
        /// Private BodyReplacementBase fields read by reflection; a field that is not found leaves
        /// this null, and Attach then treats that model as absent.
        /// </summary>
        private static readonly FieldInfo sourceField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModel");
        private static readonly FieldInfo shadowField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModelShadow");
        private static readonly FieldInfo viewField = AccessTools.Field(typeof(BodyReplacementBase), "replacementViewModel");
        /// <summary>
        /// Indexed [character][control] in the same order as MythOutfitProtocol.Characters and
        /// Controls; null until Configure runs.
        /// </summary>
        private static ConfigEntry<Key>[][] keys;

        /// <summary>
        /// Per-player record: the body that created it, the source model's state whose
        /// AlternateMask seeds each tick, the character id, and the unscaled time of the next
        /// heartbeat publish.
        /// </summary>
        private sealed class Entry
        {
            public MythBody Body;
            public PlayerControllerB Player;
            public MythOutfitState Source;
            public string Character;
            public float NextPublish;
        }

        public static void Configure(ConfigFile config)
        {
            keys = new ConfigEntry<Key>[MythOutfitProtocol.Characters.Length][];
            for (int c = 0; c < keys.Length; c++) keys[c] = new ConfigEntry<Key>[MythOutfitProtocol.Controls[c].Length];
            // Defaults are assigned by control position, so a character's first control gets F6,
            // the second F7 and the third F8, which covers rows of up to three controls. For
            // TakanashiKiara this binds section "Outfits.TakanashiKiara" with HatSizeKey=F6,
            // BroochKey=F7 and WhiteHatKey=F8.
            Key[] defaults = { Key.F6, Key.F7, Key.F8 };
            for (int c = 0; c < keys.Length; c++)
                for (int i = 0; i < keys[c].Length; i++)
                    keys[c][i] = config.Bind("Outfits." + MythOutfitProtocol.Characters[c], MythOutfitProtocol.Controls[c][i] + "Key",
                        defaults[i], "Toggle " + MythOutfitProtocol.Controls[c][i] + ". None disables the shortcut.");
        }

        public static void Install(Harmony harmony)
        {
            // Awake is patched unconditionally; OnDestroy and LoadRagdollReplacement are patched
            // only when found, so a missing method just skips entry cleanup or ragdoll binding.
            harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase), "Awake"), postfix: new HarmonyMethod(typeof(MythOutfitControl), "Created"));
            MethodInfo destroyed = AccessTools.Method(typeof(BodyReplacementBase), "OnDestroy");
            if (destroyed != null) harmony.Patch(destroyed, prefix: new HarmonyMethod(typeof(MythOutfitControl), "Destroyed"));
            MethodInfo ragdoll = AccessTools.Method(typeof(BodyReplacementBase), "LoadRagdollReplacement");
            if (ragdoll != null) harmony.Patch(ragdoll, postfix: new HarmonyMethod(typeof(MythOutfitControl), "Ragdoll"));
        }

        public static void Attach(MythBody body)
        {
            if (body == null || body.controller == null) return;
            PlayerControllerB player = body.controller;
            GameObject source = sourceField == null ? null : sourceField.GetValue(body) as GameObject;
            GameObject shadow = shadowField == null ? null : shadowField.GetValue(body) as GameObject;
            GameObject view = viewField == null ? null : viewField.GetValue(body) as GameObject;
            // Without a source model carrying MythOutfitState nothing is bound or registered, so
            // Tick never sees this player.
            if (source == null) return;
            MythOutfitState state = source.GetComponent<MythOutfitState>();
            if (state == null) return;
            // The starting mask comes from MythOutfitNetwork.Mask with the source state's stored
            // mask passed in, and the same value is applied to all three models.
            byte mask = MythOutfitNetwork.Mask(player.playerClientId, body.CharacterId, state.AlternateMask);
            foreach (GameObject model in new[] { source, shadow, view })
            {
                Bind(model, player.playerClientId, body.CharacterId, mask);
                // The shadow and view copies point SourceState at the source, so their LateUpdate
                // follows the mask that Tick applies to the source.
                if (model != null && model != source)
                {
                    MythOutfitState member = model.GetComponent<MythOutfitState>();
                    if (member != null) member.SourceState = state;
                }
            }
            players[player] = new Entry { Body = body, Player = player, Source = state, Character = body.CharacterId };
            // Only the owning client announces its mask here, flagged as not a change.
            if (player.IsOwner) MythOutfitNetwork.Publish(player, body.CharacterId, mask, false);
        }

        /// <summary>
        /// BindPlayer must come before Rebind, because Rebind's Apply normalizes by
        /// CharacterIndex(CharacterId); with an unset or unknown id the index is -1 and Normalize
        /// yields 0. Rebind reapplies the stored mask, and Apply then sets the given one.
        /// </summary>
        public static void Bind(GameObject model, ulong player, string character, byte mask)
        {
            if (model == null) return;
            MythOutfitState state = model.GetComponent<MythOutfitState>();
            if (state == null) return;
            state.BindPlayer(player, character);
            state.Rebind();
            state.Apply(mask);
        }

        /// <summary>
        /// Harmony postfix on Awake; replacements that are not MythBody are ignored.
        /// </summary>
        private static void Created(BodyReplacementBase __instance)
        {
            MythBody body = __instance as MythBody;
            if (body != null) Attach(body);
        }

        private static void Destroyed(BodyReplacementBase __instance)
        {
            MythBody body = __instance as MythBody;
            if (body == null || body.controller == null) return;
            Entry entry;
            // Removes the entry only if it still belongs to this body, so destroying an old body
            // after a newer one attached for the same player keeps the newer entry.
            if (players.TryGetValue(body.controller, out entry) && entry.Body == body) players.Remove(body.controller);
        }

        private static void Ragdoll(BodyReplacementBase __instance, GameObject __result)
        {
            MythBody body = __instance as MythBody;
            if (body == null || body.controller == null) return;
            // The ragdoll is bound with 0 as the fallback mask passed to MythOutfitNetwork.Mask.
            Bind(__result, body.controller.playerClientId, body.CharacterId,
                MythOutfitNetwork.Mask(body.controller.playerClientId, body.CharacterId, 0));
            // Bind tolerates a null model, but the lighting and corpse steps below need it.
            if (__result == null) return;
            MythLightingControl.AttachCorpse(body.controller, __result);
            MythOutfitState state = __result.GetComponent<MythOutfitState>();
            if (state != null)
            {
                // Marking it a corpse and clearing SourceState makes its LateUpdate keep its own
                // mask instead of following the living model or the network.
                state.Corpse = true;
                state.SourceState = null;
                state.Apply(state.AlternateMask);
            }
        }

        public static void AttachView(GameObject playerObject, GameObject view)
        {
            // The view binding needs the entry's character and source state, so it is skipped for
            // players with no entry; lighting is attached either way.
            if (playerObject == null || view == null) return;
            MythLightingControl.AttachView(playerObject, view);
            PlayerControllerB player = playerObject.GetComponent<PlayerControllerB>();
            Entry entry;
            if (player != null && players.TryGetValue(player, out entry))
            {
                Bind(view, player.playerClientId, entry.Character,
                    MythOutfitNetwork.Mask(player.playerClientId, entry.Character, entry.Source.AlternateMask));
                MythOutfitState state = view.GetComponent<MythOutfitState>();
                if (state != null) state.SourceState = entry.Source;
            }
        }

        /// <summary>
        /// Shortcuts count only for the local owner of a controlled, living player who is not
        /// typing, not in the terminal and not in the quick menu. If isMenuOpen cannot be read, the
        /// menu is treated as closed.
        /// </summary>
        private static bool CanInput(PlayerControllerB player)
        {
            if (player == null || !player.IsOwner || !player.isPlayerControlled || player.isPlayerDead ||
                player.isTypingChat || player.inTerminalMenu) return false;
            object menu = MythRuntimeMembers.Read(player, "quickMenuManager");
            bool open;
            return !MythRuntimeMembers.TryRead(menu, "isMenuOpen", out open) || !open;
        }

        public static void Tick()
        {
            MythOutfitNetwork.Tick();
            Keyboard keyboard = Keyboard.current;
            stale.Clear();
            foreach (KeyValuePair<PlayerControllerB, Entry> pair in players)
            {
                Entry entry = pair.Value;
                PlayerControllerB player = pair.Key;
                // A destroyed player, body or source state marks the entry stale; the player key
                // is added even when destroyed so the entry can still be removed.
                if (player == null || entry.Body == null || entry.Source == null) { stale.Add(player); continue; }
                // The tick's starting mask comes from MythOutfitNetwork.Mask with the source's
                // current mask passed in.
                byte mask = MythOutfitNetwork.Mask(player.playerClientId, entry.Character, entry.Source.AlternateMask);
                bool changed = false;
                int character = MythOutfitProtocol.CharacterIndex(entry.Character);
                if (keys != null && keyboard != null && character >= 0 && CanInput(player))
                    for (int i = 0; i < keys[character].Length; i++)
                    {
                        if (keys[character][i] == null) continue;
                        Key key = keys[character][i].Value;
                        // Each key pressed this frame flips its own bit, so two keys in one frame
                        // flip both. For WatsonAmelia (index 3), mask 1 with the Hat key pressed
                        // gives Next(3, 1, 1) = 1 ^ 2 = 3.
                        if (key != Key.None && keyboard[key].wasPressedThisFrame)
                        {
                            mask = MythOutfitProtocol.Next(character, i, mask);
                            changed = true;
                        }
                    }
                // The owner publishes at once on a change, otherwise as a heartbeat at most once
                // per second of unscaled time; NextPublish starts at 0, so the first tick
                // publishes.
                if (player.IsOwner && (changed || Time.unscaledTime >= entry.NextPublish))
                {
                    MythOutfitNetwork.Publish(player, entry.Character, mask, changed);
                    entry.NextPublish = Time.unscaledTime + 1f;
                }
                entry.Source.Apply(mask);
            }
            // Stale entries are removed only after the loop has finished enumerating.
            foreach (PlayerControllerB player in stale) players.Remove(player);
        }

        /// <summary>
        /// Drops all entries and network state; the configured keys are kept.
        /// </summary>
        public static void Clear()
        {
            players.Clear();
            stale.Clear();
            MythOutfitNetwork.Clear();
        }
    }
}
