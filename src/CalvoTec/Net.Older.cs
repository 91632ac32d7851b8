/*
 * Carries run state and card votes over Netcode named messages. The host sends state as JSON to
 * every other connected client, and each client hands it to Client.OnState. A client sends its
 * vote to the server; on the host the vote goes straight to Host.Vote. Register must run after
 * NetworkManager exists, or no handler is attached. Parse turns received JSON into a type, logging
 * and returning null on failure.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CalvoTec
{
    internal static class Net
    {
        private const string StateMessage = "CalvoTec.State";
        private const string VoteMessage = "CalvoTec.Vote";

        internal static void Register()
        {
            CustomMessagingManager messaging = NetworkManager.Singleton != null
                ? NetworkManager.Singleton.CustomMessagingManager : null;
            // The state handler acts on whichever peer receives it; the vote handler below acts
            // only on the server.
            messaging?.RegisterNamedMessageHandler(StateMessage, (sender, reader) =>
            {
                reader.ReadValueSafe(out string json);
                Client.OnState(json);
            });
            if (messaging == null) return;
            messaging.RegisterNamedMessageHandler(VoteMessage, (sender, reader) =>
            {
                reader.ReadValueSafe(out int card);
                // Host.Vote receives Netcode's sender id for the voting client.
                if (NetworkManager.Singleton.IsServer) Host.Vote(sender, card);
            });
        }

        /// <summary>
        /// Runs only on the server. The host's own id is left out of the recipients, and nothing is
        /// sent when no other client is connected. The writer starts at 1024 bytes and can grow to
        /// 1048576, and fragmented sequenced delivery lets large state span several packets in
        /// order.
        /// </summary>
        internal static void State(string json)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer) return;
            System.Collections.Generic.List<ulong> clients = new System.Collections.Generic.List<ulong>();
            foreach (ulong id in network.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId) clients.Add(id);
            if (clients.Count == 0) return;
            using (FastBufferWriter writer = new FastBufferWriter(1024, Allocator.Temp, 1048576))
            {
                writer.WriteValueSafe(json);
                network.CustomMessagingManager.SendNamedMessage(StateMessage, clients, writer,
                    NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        /// <summary>
        /// Does nothing unless networking is listening. On the host the vote goes straight to
        /// Host.Vote under the server's own id; a client sends the 4-byte int to the server.
        /// </summary>
        internal static void SendVote(int card)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening) return;
            if (network.IsServer)
            {
                Host.Vote(NetworkManager.ServerClientId, card);
                return;
            }
            using (FastBufferWriter writer = new FastBufferWriter(4, Allocator.Temp))
            {
                writer.WriteValueSafe(card);
                network.CustomMessagingManager.SendNamedMessage(VoteMessage,
                    NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            }
        }

        /// <summary>
        /// JsonUtility errors are logged with the type name and become null, so callers must check
        /// for null.
        /// </summary>
        internal static T Parse<T>(string json) where T : class
        {
            try { return JsonUtility.FromJson<T>(json); }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning(
                    $"Net: a {typeof(T).Name} message couldn't be read: {e.Message}");
                return null;
            }
        }
    }
}
