/*
 * Syncs the game over Netcode's custom named messages. The host sends a JSON state string to every
 * other client, clients send an int vote to the host, and a reroll message is acted on only when
 * it comes from the host itself. Register must run after the NetworkManager exists, because
 * nothing is registered while it is null. Parse turns received JSON into an object and returns
 * null when it cannot be read.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CalvoTec
{
    // Host-authoritative sync over named messages. Clients receive state and send their votes to the host.
    internal static class Net
    {
        private const string StateMessage = "CalvoTec.State";
        private const string VoteMessage = "CalvoTec.Vote";
        private const string RerollMessage = "CalvoTec.Reroll";

        internal static void Register()
        {
            var manager = NetworkManager.Singleton != null ? NetworkManager.Singleton.CustomMessagingManager : null;
            // Any peer that receives a state string applies it.
            manager?.RegisterNamedMessageHandler(StateMessage, (sender, reader) =>
            {
                reader.ReadValueSafe(out string json);
                Client.OnState(json);
            });
            // A vote counts only on the server, credited to the sender's client id.
            manager?.RegisterNamedMessageHandler(VoteMessage, (sender, reader) =>
            {
                reader.ReadValueSafe(out int card);
                if (NetworkManager.Singleton.IsServer) Host.Vote(sender, card);
            });
            if (manager == null) return;
            manager.RegisterNamedMessageHandler(RerollMessage, (sender, reader) =>
            {
                // Needs both a server receiver and the host's own id as sender, so a reroll sent
                // by a client is ignored.
                if (NetworkManager.Singleton.IsServer && sender == NetworkManager.ServerClientId) Host.Reroll();
            });
        }

        // Host → every connected client but itself.
        internal static void State(string json)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            var targets = new List<ulong>();
            // The host is left out because it already holds this state.
            foreach (ulong id in nm.ConnectedClientsIds) if (id != NetworkManager.ServerClientId) targets.Add(id);
            if (targets.Count == 0) return; // solo
            // The buffer starts at 1 KB and may grow to 1 MB. Fragmented sequenced delivery lets a
            // state larger than one packet arrive whole and in order.
            using (var writer = new FastBufferWriter(1024, Allocator.Temp, 1048576))
            {
                writer.WriteValueSafe(json);
                nm.CustomMessagingManager.SendNamedMessage(StateMessage, targets, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        // Client → host.
        internal static void SendVote(int card)
        {
            var nm = NetworkManager.Singleton;
            // Does nothing when no session is running.
            if (nm == null || !nm.IsListening) return;
            // The host records its own vote directly under the server id rather than messaging
            // itself.
            if (nm.IsServer) { Host.Vote(NetworkManager.ServerClientId, card); return; }
            using (var writer = new FastBufferWriter(4, Allocator.Temp))
            {
                writer.WriteValueSafe(card);
                nm.CustomMessagingManager.SendNamedMessage(VoteMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Only the host can reroll. On a client this does nothing.
        /// </summary>
        internal static void SendReroll()
        {
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsServer) Host.Reroll();
        }

        // Tolerant parse: a peer on a slightly different build may be missing fields, and that shouldn't break the round.
        internal static T Parse<T>(string json) where T : class
        {
            // Returns null when the text can't be parsed, so callers must check for null before
            // using the result.
            try { return JsonUtility.FromJson<T>(json); }
            catch (Exception e) { Plugin.Log.LogWarning("Net: a " + typeof(T).Name + " message couldn't be read: " + e.Message); return null; }
        }
    }
}
