/*
 * Drives a player's facial expression from game events and shares it over the network. On the
 * owning client, Update notices health drops, items newly present in the slots, and every 0.1
 * seconds whether an enemy threatens, fear is rising or the player dances, and hands these to
 * MythExpressionSelection, which chooses Current. The owner publishes Current when it changes and
 * every two seconds; other clients use the received expression while the player lives. LateUpdate
 * then steps MythExpressionMixer toward Current. Initialize must run first, and it registers the
 * instance in the static Players table that OnDestroy and Clear empty.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MythSuit
{
    [DefaultExecutionOrder(270)]
    public sealed class MythReactionFace : MonoBehaviour
    {
        /// <summary>
        /// One face per player; Initialize replaces any earlier face for the same player.
        /// </summary>
        internal static readonly Dictionary<PlayerControllerB, MythReactionFace> Players = new Dictionary<PlayerControllerB, MythReactionFace>();
        private readonly MythExpressionSelection selection = new MythExpressionSelection();
        /// <summary>
        /// Instance IDs of items held last frame; Update compares the current slots against it to
        /// detect pickups.
        /// </summary>
        private readonly HashSet<int> inventory = new HashSet<int>();
        private readonly HashSet<int> currentInventory = new HashSet<int>();
        private MythBody body;
        private MythExpressionMixer mixer;
        private int health;
        /// <summary>
        /// Owner client id captured at Initialize; Update and LateUpdate stop if ownership moves to
        /// another client.
        /// </summary>
        private ulong owner;
        private float nextContext, nextHeartbeat, nextEmoteLookup;
        private bool wasDead;
        /// <summary>
        /// Last published expression; the 255 start value is restored on respawn, so publishing
        /// restarts the same way as on the first update.
        /// </summary>
        private MythExpression sent = (MythExpression)255;
        private MythExpressionContext context;
        private Component customEmotes;
        /// <summary>
        /// Resolved once per process and cached even when not found.
        /// </summary>
        private static Type emoteType;
        private static bool emoteResolved;
        public PlayerControllerB Player;
        public string Character;
        public MythExpression Current { get; private set; }

        /// <summary>
        /// Seeding the inventory here keeps items already held from counting as pickups on the
        /// first update.
        /// </summary>
        public void Initialize(MythBody source, PlayerControllerB player, string character)
        {
            body = source;
            Player = player;
            owner = player.OwnerClientId;
            Character = character;
            health = player.health;
            wasDead = player.isPlayerDead;
            SeedInventory();
            mixer = new MythExpressionMixer(gameObject);
            Players[player] = this;
        }

        private void SeedInventory()
        {
            inventory.Clear();
            if (Player.ItemSlots != null) foreach (GrabbableObject item in Player.ItemSlots) if (item != null) inventory.Add(item.GetInstanceID());
        }

        /// <summary>
        /// Lets other code report damage; ignored unless this client owns a living player.
        /// </summary>
        internal void Damage()
        {
            if (Player != null && Player.IsOwner && !Player.isPlayerDead) selection.Damage(Time.unscaledTime);
        }

        /// <summary>
        /// Two named enemy types never count. Otherwise a live, active enemy threatens within 6
        /// units (36 squared), or at any range when it targets the wearer and is moving toward it
        /// or in a behaviour state above 0. At 5 units the value is 25 and counts; at 10 units it
        /// is 100 and counts only when targeting.
        /// </summary>
        public static bool Threat(bool alive, bool active, string type, float squaredDistance, bool targetsWearer, bool pursuing, int behaviour)
        {
            return alive && active && type != "DocileLocustBeesAI" && type != "DoublewingAI" &&
                (squaredDistance <= 36f || (targetsWearer && (pursuing || behaviour > 0)));
        }

        /// <summary>
        /// True as soon as any cached enemy passes Threat; destroyed entries are skipped.
        /// </summary>
        private bool Danger()
        {
            EnemyAI[] enemies = MythSceneCache.Enemies(Time.unscaledTime);
            for (int i = 0; i < enemies.Length; i++)
            {
                EnemyAI enemy = enemies[i];
                if (enemy == null) continue;
                if (Threat(!enemy.isEnemyDead, enemy.isActiveAndEnabled, enemy.GetType().Name,
                    (enemy.transform.position - Player.transform.position).sqrMagnitude,
                    enemy.targetPlayer == Player, enemy.movingTowardsTargetPlayer, enemy.currentBehaviourStateIndex)) return true;
            }
            return false;
        }

        /// <summary>
        /// Searches loaded assemblies by full type name; a TypeLoadException from one assembly is
        /// skipped and the search goes on.
        /// </summary>
        private static Type OptionalEmotes()
        {
            if (emoteResolved) return emoteType;
            emoteResolved = true;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                try
                {
                    Type found = assembly.GetType("TooManyEmotes.EmoteControllerPlayer", false);
                    if (found != null) { emoteType = found; break; }
                }
                catch (TypeLoadException) { }
            return emoteType;
        }

        /// <summary>
        /// The emote component is looked up again every 2 seconds, so one added later is found. A
        /// performing custom emote counts unless it reads as a pose, and counts if isPose cannot be
        /// read. Otherwise a vanilla emote counts when the body's danceNumber is 1 or animator
        /// layer 1 is in Emotes.Emote1.
        /// </summary>
        private bool Dancing()
        {
            bool performing;
            int dance;
            if (Time.unscaledTime >= nextEmoteLookup)
            {
                nextEmoteLookup = Time.unscaledTime + 2f;
                Type type = OptionalEmotes();
                customEmotes = type == null ? null : Player.GetComponent(type);
            }
            if (customEmotes != null && MythRuntimeMembers.TryRead(customEmotes, "isPerformingEmote", out performing) && performing)
            {
                bool pose;
                return !MythRuntimeMembers.TryRead(MythRuntimeMembers.Read(customEmotes, "performingEmote"), "isPose", out pose) || !pose;
            }
            if (!Player.performingEmote) return false;
            if (MythRuntimeMembers.TryRead(body, "danceNumber", out dance) && dance == 1) return true;
            if (Player.playerBodyAnimator == null || Player.playerBodyAnimator.layerCount < 2) return false;
            return Player.playerBodyAnimator.GetCurrentAnimatorStateInfo(1).IsName("Emotes.Emote1");
        }

        private void Update()
        {
            if (Player == null || mixer == null || Player.OwnerClientId != owner) return;
            float now = Time.unscaledTime;
            // Coming back to life resets selection, health, inventory, context and publish state
            // so the new life starts fresh.
            if (wasDead && !Player.isPlayerDead)
            {
                selection.Reset();
                health = Player.health;
                SeedInventory();
                context = default(MythExpressionContext);
                nextContext = 0f;
                sent = (MythExpression)255;
            }
            wasDead = Player.isPlayerDead;
            if (Player.IsOwner)
            {
                // Lower health than last frame while alive counts as damage, in addition to any
                // Damage calls.
                if (Player.health < health && !Player.isPlayerDead)
                {
                    selection.Damage(now);
                }
                health = Player.health;
                currentInventory.Clear();
                // Items present now but absent last frame count as pickups with their scrap value;
                // the set is then replaced, so each item counts once while it stays held.
                if (Player.ItemSlots != null) foreach (GrabbableObject item in Player.ItemSlots)
                    if (item != null)
                    {
                        int id = item.GetInstanceID();
                        currentInventory.Add(id);
                        if (!inventory.Contains(id)) selection.PickedUp(item.scrapValue, now);
                    }
                inventory.Clear();
                foreach (int id in currentInventory) inventory.Add(id);
                // Context is refreshed at most every 0.1 seconds and held between refreshes.
                if (now >= nextContext)
                {
                    nextContext = now + 0.1f;
                    context = new MythExpressionContext
                    {
                        EnemyNear = Danger(),
                        Fear = StartOfRound.Instance != null && (StartOfRound.Instance.fearLevel > 0.01f || StartOfRound.Instance.fearLevelIncreasing),
                        Dancing = Dancing()
                    };
                }
            }
            else context.EnemyNear = context.Fear = context.Dancing = false;
            // Non-owners clear the owner-only fields; Dead and Critical are read on every client,
            // and health below 10 counts as critical.
            context.Dead = Player.isPlayerDead;
            context.Critical = Player.criticallyInjured || Player.health < 10;
            Current = selection.Choose(context, now);
            MythExpression remote;
            // Non-owners prefer the received expression while the player lives, unless that
            // expression is Dead.
            if (!Player.IsOwner && MythExpressionNetwork.TryGet(Player, Character, out remote) && !Player.isPlayerDead && remote != MythExpression.Dead)
                Current = remote;
            // Death overrides any chosen or received expression.
            if (Player.isPlayerDead) Current = MythExpression.Dead;
            // The owner republishes on a change, or every 2 seconds as a heartbeat.
            if (Player.IsOwner && (Current != sent || now >= nextHeartbeat))
            {
                MythExpressionNetwork.Publish(Player, Character, Current);
                sent = Current;
                nextHeartbeat = now + 2f;
            }
        }

        private void LateUpdate()
        {
            if (Player == null || mixer == null || Player.OwnerClientId != owner) return;
            // Checked again so that a death flagged after Update this frame still shows Dead.
            if (Player.isPlayerDead) Current = MythExpression.Dead;
            mixer.Step(Current, Time.deltaTime, false);
        }

        private void OnDestroy()
        {
            MythReactionFace face;
            // Removes the registry entry only if it still points to this face.
            if (Player != null && Players.TryGetValue(Player, out face) && face == this) Players.Remove(Player);
        }

        internal static void Clear()
        {
            Players.Clear();
        }
    }
}
