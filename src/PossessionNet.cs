/*
 * Runs the possession protocol as a polling loop. Tick is called over and over: it compares the
 * live CustomMessagingManager with the one its handlers are on, ends the old session before
 * starting the new one, and on the host clears out stale possessions on every call. A client's
 * ClientRequest or ClientRelease reaches the host's OnRequest or OnRelease, which change the
 * dictionary and then push the whole table to every other peer, so a client only ever replaces its
 * copy and never merges. Answers to the asker, and endings that DropStale finds, go to
 * PossessionController through OnConfirm, OnDeny and OnEnded. Every send goes through the
 * registered session, so nothing may be sent while Ready is false.
 */
using GameNetcodeStuff;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;

namespace PoltergeistPossession
{
    // The host decides who possesses what. Clients ask over named messages; the host checks each request,
    // keeps the possessions (enemy NetworkObjectId -> player index) and sends them, and its settings, to all.
    internal static class PossessionNet
    {
        /// <summary>
        /// Every name starts with Plugin.GUID, and both ends must build the same strings for a
        /// message to find its handler.
        /// </summary>
        private const string MsgRequest = Plugin.GUID + ".request";
        private const string MsgRelease = Plugin.GUID + ".release";
        private const string MsgConfirm = Plugin.GUID + ".confirm";
        private const string MsgDeny = Plugin.GUID + ".deny";
        private const string MsgEnded = Plugin.GUID + ".ended";
        private const string MsgSettings = Plugin.GUID + ".settings";
        private const string MsgPossessions = Plugin.GUID + ".possessions";

        // On the host its own record; on a client the last one the host sent.
        private static readonly Dictionary<ulong, int> possessions = new Dictionary<ulong, int>();
        // The session whose handlers are registered; a new one comes with every start.
        private static CustomMessagingManager session;

        /// <summary>
        /// True from StartSession until EndSession; Send dereferences session, so client calls need
        /// this first.
        /// </summary>
        public static bool Ready { get { return session != null; } }

        /// <summary>
        /// Hands out the live dictionary, not a copy, so an enumeration must end before the next
        /// Tick or handler changes it.
        /// </summary>
        internal static IEnumerable<KeyValuePair<ulong, int>> Possessions { get { return possessions; } }

        public static void Tick()
        {
            NetworkManager net = NetworkManager.Singleton;
            // A manager that is not listening counts as no session, so a shutdown and the gap
            // before a new start look the same.
            CustomMessagingManager current = net != null && net.IsListening ? net.CustomMessagingManager : null;
            // This compares references: a restart brings a new CustomMessagingManager, so the
            // handlers move over even when the role stays the same.
            if (current != session)
            {
                // EndSession must run first, while session still points at the old manager it
                // unregisters from.
                if (session != null) EndSession();
                if (current != null) StartSession(net, current);
            }
            // Here session is set only if it equals the current manager, so net is not null;
            // clients never sweep.
            if (session != null && net.IsServer) DropStale();
        }

        private static void StartSession(NetworkManager net, CustomMessagingManager msgs)
        {
            session = msgs;
            if (net.IsServer)
            {
                // Only the host reads its own config; clients get theirs in OnSettings, sent by
                // the host's OnClientJoined.
                NetSettings.Active = NetSettings.FromConfig();
                msgs.RegisterNamedMessageHandler(MsgRequest, OnRequest);
                msgs.RegisterNamedMessageHandler(MsgRelease, OnRelease);
                net.OnClientConnectedCallback += OnClientJoined;
            }
            else
            {
                // The host keeps its own settings and possessions.
                msgs.RegisterNamedMessageHandler(MsgSettings, OnSettings);
                msgs.RegisterNamedMessageHandler(MsgPossessions, OnPossessions);
            }
            // The host registers these too, because a request from its own player is answered to
            // its own client id.
            msgs.RegisterNamedMessageHandler(MsgConfirm, OnConfirm);
            msgs.RegisterNamedMessageHandler(MsgDeny, OnDeny);
            msgs.RegisterNamedMessageHandler(MsgEnded, OnEnded);
            Plugin.Debug("Possession net ready" + (net.IsServer ? " as host" : ""));
        }

        private static void EndSession()
        {
            // This also runs on clients, which never subscribed; removing a handler that was never
            // added does nothing.
            NetworkManager.Singleton.OnClientConnectedCallback -= OnClientJoined;
            // All seven names are unregistered, whichever role registered them.
            foreach (string name in new[] { MsgRequest, MsgRelease, MsgConfirm, MsgDeny, MsgEnded, MsgSettings, MsgPossessions })
                session.UnregisterNamedMessageHandler(name);
            session = null;
            // Possessions and settings go back to empty defaults, so nothing from the old session
            // carries into the next.
            possessions.Clear();
            NetSettings.Active = new NetSettings();
            // Uses the overload without an enemy id; OnEnded passes one id.
            if (PossessionController.Instance != null) PossessionController.Instance.OnServerEnded();
        }

        // --- client side ---
        public static void ClientRequest(EnemyAI enemy)
        {
            // Only the id travels; the host looks the enemy up again with FindEnemy, so an enemy
            // despawned in the meantime is denied as gone.
            SendEnemyId(MsgRequest, NetworkManager.ServerClientId, enemy.NetworkObjectId);
        }

        public static void ClientRelease()
        {
            // The payload is empty: OnRelease identifies the player by the sender's client id.
            using (FastBufferWriter w = new FastBufferWriter(0, Allocator.Temp))
                Send(MsgRelease, NetworkManager.ServerClientId, w);
        }

        /// <summary>
        /// player stays -1 only for a null or unspawned enemy; on a dictionary miss TryGetValue
        /// sets it to 0, so callers must go by the return value.
        /// </summary>
        public static bool TryGetPossessor(EnemyAI enemy, out int player)
        {
            player = -1;
            return enemy != null && enemy.IsSpawned && possessions.TryGetValue(enemy.NetworkObjectId, out player);
        }

        public static PlayerControllerB GetPlayer(int index)
        {
            StartOfRound round = StartOfRound.Instance;
            // The range check makes the -1 from PlayerIndexOf, or any stale index, give null.
            if (round == null || index < 0 || index >= round.allPlayerScripts.Length) return null;
            return round.allPlayerScripts[index];
        }

        internal static EnemyAI FindEnemy(ulong networkObjectId)
        {
            RoundManager round = RoundManager.Instance;
            if (round == null || round.SpawnedEnemies == null) return null;
            // This is a linear scan; an enemy that is despawned but still listed is skipped, so
            // its id finds nothing.
            foreach (EnemyAI e in round.SpawnedEnemies)
                if (e != null && e.IsSpawned && e.NetworkObjectId == networkObjectId) return e;
            return null;
        }

        private static void OnConfirm(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong enemyId);
            // The controller may get null when the enemy is not known locally.
            if (PossessionController.Instance != null) PossessionController.Instance.OnConfirmed(FindEnemy(enemyId));
        }

        private static void OnDeny(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string reason);
            if (PossessionController.Instance != null) PossessionController.Instance.OnDenied(reason);
        }

        private static void OnEnded(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong enemyId);
            if (PossessionController.Instance != null) PossessionController.Instance.OnServerEnded(enemyId);
        }

        private static void OnSettings(ulong sender, FastBufferReader reader)
        {
            // The int length prefix written by OnClientJoined comes first; ReadBytesSafe then
            // needs that many bytes.
            reader.ReadValueSafe(out int length);
            byte[] data = new byte[length];
            reader.ReadBytesSafe(ref data, length);
            NetSettings.Active = NetSettings.Deserialize(data);
            Plugin.Debug("Took the host's settings");
        }

        private static void OnPossessions(ulong sender, FastBufferReader reader)
        {
            // Each message is a full snapshot, so clearing first makes an entry that is missing
            // from it count as ended.
            possessions.Clear();
            // The layout matches SendPossessions: a count, then per entry an 8-byte enemy id and a
            // 4-byte player index.
            reader.ReadValueSafe(out int count);
            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out ulong enemyId);
                reader.ReadValueSafe(out int player);
                possessions[enemyId] = player;
            }
        }

        // --- host side ---
        private static void OnClientJoined(ulong clientId)
        {
            // The host's own client already holds the active settings and the record.
            if (clientId == NetworkManager.Singleton.LocalClientId) return;
            byte[] data = NetSettings.Active.Serialize();
            // The extra 4 bytes hold the int length prefix; for 20 bytes of settings the writer
            // starts at 24.
            using (FastBufferWriter w = new FastBufferWriter(data.Length + 4, Allocator.Temp))
            {
                w.WriteValueSafe(data.Length);
                w.WriteBytesSafe(data);
                Send(MsgSettings, clientId, w);
            }
            // Sent after the settings, so a late joiner also sees possessions that began before it
            // came.
            SendPossessions(clientId);
        }

        private static void OnRequest(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong enemyId);
            // An unknown sender gives -1; GetPlayer then returns null and CheckRequest denies with
            // the dead-only reason.
            int player = PlayerIndexOf(sender);
            string reason = CheckRequest(FindEnemy(enemyId), player);
            if (reason != null)
            {
                Plugin.Debug("Denied client " + sender + ": " + reason);
                // The writer starts at 256 bytes and may grow to 4096 for a long reason.
                using (FastBufferWriter w = new FastBufferWriter(256, Allocator.Temp, 4096))
                {
                    w.WriteValueSafe(reason);
                    Send(MsgDeny, sender, w);
                }
                return;
            }

            // Any earlier possession by this player ends first, so a player holds one at a time;
            // re-asking for the same enemy simply sets it again.
            DropPlayer(player);
            possessions[enemyId] = player;
            // The asker gets the confirm first, then every peer except the host gets the new
            // table.
            SendEnemyId(MsgConfirm, sender, enemyId);
            SendPossessionsToAll();
        }

        // The checks in order; null when the request stands.
        private static string CheckRequest(EnemyAI enemy, int player)
        {
            // The first failing check gives the reason; for example, a living player asking for a
            // possessed enemy hears "only the dead can possess", not "already possessed".
            if (enemy == null || enemy.isEnemyDead) return "it is gone";
            PlayerControllerB p = GetPlayer(player);
            if (p == null || !p.isPlayerDead) return "only the dead can possess";
            if (NetSettings.Active.IsBlacklisted(enemy)) return "not allowed by the host";
            // The current possessor may ask again for its own enemy.
            if (TryGetPossessor(enemy, out int other) && other != player) return "already possessed";
            // Last comes the enemy's own profile; its null means the request stands.
            return EnemyProfile.For(enemy).CannotPossessReason(enemy);
        }

        private static void OnRelease(ulong sender, FastBufferReader reader)
        {
            // The table is sent only when something was removed; a release with nothing held gets
            // no message and no answer.
            if (DropPlayer(PlayerIndexOf(sender))) SendPossessionsToAll();
        }

        // Possessions whose monster is gone or whose player left or lives again end here, and the player's
        // client is told. The host's own controller sees its monster's end in this same frame and says so;
        // telling it first would end the possession without a word.
        private static void DropStale()
        {
            // Endings are gathered first, because removing from the dictionary inside its foreach
            // would throw.
            List<KeyValuePair<ulong, ulong?>> ended = null;
            foreach (KeyValuePair<ulong, int> kv in possessions)
            {
                PlayerControllerB p = GetPlayer(kv.Value);
                bool monsterGone = !(FindEnemy(kv.Key) is EnemyAI e) || e.isEnemyDead;
                // A player counts as gone when the index has no player or its client id is no
                // longer connected.
                bool left = p == null || !Connected(p.actualClientId);
                // A possession is kept only while the monster exists, the player is connected and
                // the player is still dead; a revived player ends it.
                if (!monsterGone && !left && p.isPlayerDead) continue;
                // Nobody is told when the player left, or when the monster is gone and the
                // possessor is the host. Example: the host's player revived with its monster alive
                // still gets MsgEnded, handled locally.
                ulong? tell = left || (monsterGone && p.actualClientId == NetworkManager.Singleton.LocalClientId)
                    ? (ulong?)null : p.actualClientId;
                (ended ?? (ended = new List<KeyValuePair<ulong, ulong?>>())).Add(new KeyValuePair<ulong, ulong?>(kv.Key, tell));
            }
            if (ended == null) return;

            foreach (KeyValuePair<ulong, ulong?> end in ended)
            {
                possessions.Remove(end.Key);
                // ReliableSequenced keeps this message ahead of the snapshot sent below to the
                // same client.
                if (end.Value.HasValue) SendEnemyId(MsgEnded, end.Value.Value, end.Key);
            }
            // One snapshot covers every ending of this tick.
            SendPossessionsToAll();
        }

        private static bool DropPlayer(int player)
        {
            // Ids are gathered before removal, for the same reason as in DropStale.
            List<ulong> mine = new List<ulong>();
            foreach (KeyValuePair<ulong, int> kv in possessions)
                if (kv.Value == player) mine.Add(kv.Key);
            foreach (ulong enemyId in mine) possessions.Remove(enemyId);
            // True when at least one entry was removed, which tells OnRelease whether to send the
            // table.
            return mine.Count > 0;
        }

        /// <summary>
        /// Maps a client id to its slot in allPlayerScripts, the index the dictionary stores and
        /// the wire carries; gives -1 without a round or a match.
        /// </summary>
        private static int PlayerIndexOf(ulong clientId)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return -1;
            for (int i = 0; i < round.allPlayerScripts.Length; i++)
                if (round.allPlayerScripts[i] != null && round.allPlayerScripts[i].actualClientId == clientId) return i;
            return -1;
        }

        private static bool Connected(ulong clientId)
        {
            foreach (ulong id in NetworkManager.Singleton.ConnectedClientsIds)
                if (id == clientId) return true;
            return false;
        }

        private static void SendPossessionsToAll()
        {
            // The host skips itself, since its dictionary is the record.
            foreach (ulong id in NetworkManager.Singleton.ConnectedClientsIds)
                if (id != NetworkManager.Singleton.LocalClientId) SendPossessions(id);
        }

        private static void SendPossessions(ulong clientId)
        {
            // The capacity is 4 bytes for the count plus 12 per entry (8 for the id, 4 for the
            // index); 3 possessions give 40 bytes.
            using (FastBufferWriter w = new FastBufferWriter(4 + possessions.Count * 12, Allocator.Temp))
            {
                w.WriteValueSafe(possessions.Count);
                foreach (KeyValuePair<ulong, int> kv in possessions)
                {
                    w.WriteValueSafe(kv.Key);
                    w.WriteValueSafe(kv.Value);
                }
                Send(MsgPossessions, clientId, w);
            }
        }

        private static void SendEnemyId(string name, ulong clientId, ulong enemyId)
        {
            // Exactly one ulong, so 8 bytes are enough.
            using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp))
            {
                w.WriteValueSafe(enemyId);
                Send(name, clientId, w);
            }
        }

        private static void Send(string name, ulong clientId, FastBufferWriter w)
        {
            // ReliableSequenced delivers every message, and in the order sent, which the ordering
            // in DropStale and OnRequest relies on.
            session.SendNamedMessage(name, clientId, w, NetworkDelivery.ReliableSequenced);
        }
    }
}
