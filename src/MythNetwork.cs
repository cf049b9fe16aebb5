/*
 * Keeps a byte per player and character that is shared over Netcode named messages: one channel
 * carries outfit masks and another carries facial expressions. Publish stores the value locally
 * and then sends it. A client sends to the server, and the server sends to every connected client
 * except itself and the one the value came from. On receipt, the server checks the value with the
 * channel's accept function, using the target player's owner, before it stores and relays it. A
 * client stores only what arrives from the server. Tick has to be called repeatedly so that the
 * handler is registered once a NetworkManager exists, and again if that manager is replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;

namespace MythSuit
{
    /// <summary>
    /// One named message carrying a player id, a character index and a value. A client sends to the
    /// server; the server keeps what it accepts and relays it to the other clients; a client keeps
    /// what the server sends.
    /// </summary>
    internal sealed class MythNetworkChannel
    {
        private readonly string name;
        private readonly Func<ulong, ulong, byte, byte, bool> accept;
        /// <summary>
        /// Keyed by player client id and character index, so a later value for the same pair
        /// replaces the earlier one.
        /// </summary>
        private readonly Dictionary<(ulong, int), byte> values = new Dictionary<(ulong, int), byte>();
        /// <summary>
        /// The manager the handler was last registered on, so that Tick registers only once per
        /// manager.
        /// </summary>
        private NetworkManager registered;

        public MythNetworkChannel(string name, Func<ulong, ulong, byte, byte, bool> accept)
        {
            this.name = name;
            this.accept = accept;
        }

        public bool TryGet(ulong player, string character, out byte value)
        {
            return values.TryGetValue((player, MythOutfitProtocol.CharacterIndex(character)), out value);
        }

        public void Publish(PlayerControllerB player, string character, byte value, NetworkDelivery delivery)
        {
            int c = MythOutfitProtocol.CharacterIndex(character);
            // A character with a negative index is neither stored nor sent.
            if (c < 0) return;
            values[(player.playerClientId, c)] = value;
            // With no NetworkManager the value is kept locally only.
            NetworkManager manager = NetworkManager.Singleton;
            // The local client is passed as the origin, so when a host relays its own value it
            // skips only itself.
            if (manager != null) Send(manager, player.playerClientId, (byte)c, value, delivery, manager.LocalClientId);
        }

        public void Tick()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Skips the case where the handler is already registered on the current Singleton; a
            // replaced Singleton gets the handler again.
            if (manager == null || manager == registered || manager.CustomMessagingManager == null) return;
            manager.CustomMessagingManager.RegisterNamedMessageHandler(name, Received);
            registered = manager;
        }

        public void Clear()
        {
            values.Clear();
        }

        private void Send(NetworkManager manager, ulong player, byte c, byte value, NetworkDelivery delivery, ulong origin)
        {
            if (manager.CustomMessagingManager == null) return;
            // Ten bytes: the 8-byte ulong player id, then the character byte and the value byte.
            using (FastBufferWriter writer = new FastBufferWriter(10, Allocator.Temp))
            {
                writer.WriteValueSafe(player);
                writer.WriteValueSafe(c);
                writer.WriteValueSafe(value);
                // A client sends only to the server, and the server relays the value to the
                // others.
                if (!manager.IsServer) manager.CustomMessagingManager.SendNamedMessage(name, NetworkManager.ServerClientId, writer, delivery);
                else manager.CustomMessagingManager.SendNamedMessage(name,
                    manager.ConnectedClientsIds.Where(id => id != manager.LocalClientId && id != origin).ToList(), writer, delivery);
            }
        }

        private void Received(ulong sender, FastBufferReader reader)
        {
            // Reads in the same order that Send writes: player, character, value.
            reader.ReadValueSafe(out ulong player);
            reader.ReadValueSafe(out byte c);
            reader.ReadValueSafe(out byte value);
            NetworkManager manager = NetworkManager.Singleton;
            if (manager.IsServer)
            {
                // The server looks up the named player among the scene's players; an id with no
                // matching player drops the message.
                PlayerControllerB target = Array.Find(UnityEngine.Object.FindObjectsOfType<PlayerControllerB>(), p => p.playerClientId == player);
                // accept receives both the sender and the player's owner, so a rule can refuse a
                // client that tries to set another player's value.
                if (target == null || !accept(sender, target.OwnerClientId, c, value)) return;
                // Always relayed reliably, whatever delivery the sender used, and never back to
                // the sender, which already holds the value.
                Send(manager, player, c, value, NetworkDelivery.Reliable, sender);
            }
            else if (sender != NetworkManager.ServerClientId) return;
            // Both an accepted server message and a client's message from the server end up stored
            // here.
            values[(player, c)] = value;
        }
    }

    /// <summary>Each player's outfit mask per character, as its owner sent it.</summary>
    public static class MythOutfitNetwork
    {
        public const string Message = "MythSuit.Outfit";
        /// <summary>
        /// Which outfit messages are accepted is decided by MythOutfitProtocol.Authorized.
        /// </summary>
        private static readonly MythNetworkChannel channel = new MythNetworkChannel(Message, MythOutfitProtocol.Authorized);

        public static byte Mask(ulong player, string character, byte fallback)
        {
            byte mask;
            // Returns fallback until a mask for this player and character has been published
            // locally or received.
            return channel.TryGet(player, character, out mask) ? mask : fallback;
        }

        public static void Publish(PlayerControllerB player, string character, byte mask, bool changed)
        {
            // A toggle must arrive; the once-a-second repeat may be lost, since the next one follows.
            channel.Publish(player, character, mask, changed ? NetworkDelivery.Reliable : NetworkDelivery.Unreliable);
        }

        public static void Tick()
        {
            channel.Tick();
        }

        public static void Clear()
        {
            channel.Clear();
        }
    }

    /// <summary>Each player's face as its owner sent it.</summary>
    public static class MythExpressionNetwork
    {
        public const string Message = "MythSuit.Expression";
        /// <summary>
        /// Accepts a message only from the player's own owner, with a character index below the
        /// character count and a value of at most Dead (4); 255 and any other larger byte is
        /// refused.
        /// </summary>
        private static readonly MythNetworkChannel channel = new MythNetworkChannel(Message, (sender, owner, c, value) =>
            sender == owner && c < MythOutfitProtocol.Characters.Length && value <= (byte)MythExpression.Dead);

        public static void Publish(PlayerControllerB player, string character, MythExpression expression)
        {
            channel.Publish(player, character, (byte)expression, NetworkDelivery.Reliable);
        }

        public static bool TryGet(PlayerControllerB player, string character, out MythExpression expression)
        {
            bool found = channel.TryGet(player.playerClientId, character, out byte value);
            // When nothing is found, value is 0, so expression reads Neutral; callers must go by
            // the returned bool.
            expression = (MythExpression)value;
            return found;
        }

        public static void Tick()
        {
            channel.Tick();
        }
    }
}
