using System;
using System.Collections.Generic;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Dedicated-server / multiplayer glue.
    ///
    /// In Valheim the simulation (creatures, tombstones, gravestone removal) lives on the server.
    /// A vanilla dedicated server has no local player and only keeps areas loaded for connected peers.
    /// This class makes the mod run correctly in every topology:
    /// explicit client/server roles, explicit RPC routing, maze-presence helpers plus zdo traversal.
    /// </summary>
    public static class AvalorNet
    {
        // --------------------------------------------------------------- role / topology
        private static NetRole _role = NetRole.Unknown;
        /// <summary>
        /// Null means not yet computed.
        /// </summary>
        private static bool? _headless;

        public enum NetRole
        {
            Unknown,
            DedicatedServer,    // -batchmode: sim + persistence only
            PlayerHost,         // listen server with a local player
            Client              // remote client of a dedicated or listen server
        }

        /// <summary>
        /// Real headless test - never the IsServer() assumption, which is also true on a
        /// single-player world and on a listen server (both of which DO have a local player).
        /// </summary>
        public static bool IsHeadless
        {
            get
            {
                // Computed once and cached; a Null graphics device means the process runs without
                // rendering.
                if (!_headless.HasValue)
                {
                    _headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
                }
                return _headless.Value;
            }
        }

        /// <summary>Console output under its own tag.</summary>
        public static void Print(string msg)
        {
            (Console.instance)?.Print(msg);
            Jotunn.Logger.LogInfo("[Avalor][cmd] " + msg);
        }

        public static NetRole Role
        {
            get
            {
                // Stays Unknown until ZNet exists. A read before that returns Unknown, which makes
                // IsServerRole false, and the next read tries again.
                if (_role == NetRole.Unknown && ZNet.instance != null)
                {
                    _role = !ZNet.instance.IsServer()
                        ? NetRole.Client
                        : (IsHeadless ? NetRole.DedicatedServer : NetRole.PlayerHost);
                }
                return _role;
            }
        }

        /// <summary>True for the machine that owns the world & is allowed to spawn / mutate ZDOs.</summary>
        public static bool IsServerRole => Role == NetRole.DedicatedServer || Role == NetRole.PlayerHost;

        // ---------------------------------------------------------------- RPC names
        private const string Ns = "weldevex.mistsofavalor.";
        public const string EnsureMazeRPC = Ns + "EnsureMaze";   // client -> server: build the maze now
        public const string EvacuateRPC = Ns + "Evacuate";       // server -> owning client: get out
        public const string RelocateGraveRPC = Ns + "RelocateGrave"; // client -> server: spawn graveyard copy (strict mode)
        public const string QueryRPC = Ns + "Query";             // client -> server: where is X?
        public const string AnswerRPC = Ns + "Answer";           // server -> client: answer to QueryRPC
        public const string RequestPortalSiteRPC = Ns + "ReqPortalSite";  // client -> server: about to stand this world up
        public const string GrantPortalSiteRPC = Ns + "GrantPortalSite";  // server -> client: yes
        public const string PortalSitedRPC = Ns + "PortalSited";          // client -> server: finished, claim over
        public const string RecoverGravesRPC = Ns + "RecoverGraves";        // local player -> server: recover NOW
        public const string GatherGravesRPC = Ns + "GatherGraves";        // local player -> server: denied graves to the graveyard NOW
        public const string ResetMazeRPC = Ns + "ResetMaze";              // admin client -> server: perform the reset
        public const string WipeMazeRPC = Ns + "WipeMaze";                // admin client -> server: remove every sky-zone ZDO
        public const string StatsDeathRPC = Ns + "StatsDeath";            // client -> server: record a labyrinth death
        public const string StatsClearRPC = Ns + "StatsClear";            // client -> server: record a labyrinth clear
        /// <summary>
        /// Query kinds shared by client and server. Any other value is answered as "not found".
        /// </summary>
        public const int QueryExit = 1;
        public const int QueryNearestGrave = 2;

        // ------------------------------------------------- RPC registration guard
        // ZRoutedRpc is recreated for every server/client session. Re-register only when the instance changes,
        // so the same names are never registered twice on one instance.
        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Registers each routed RPC ON ITS OWN, so one name colliding with another mod or Valheim
        /// can no longer throw the whole lot away.
        /// </summary>
        public static void EnsureRegistered()
        {
            var rpc = ZRoutedRpc.instance;
            // Returns when there is no RPC instance yet, or when this one already has the
            // handlers. Registering the same name twice on one instance is avoided this way.
            if (rpc == null || rpc == _registeredOn)
            {
                return;
            }
            _registeredOn = rpc;
            // A new session can have a different topology, so the cached role is dropped here. It
            // is re-read from the new ZNet on the next line.
            _role = NetRole.Unknown;        // re-evaluate each (re)registration
            // Answers/throttles and the portal claim are per-server-connection state;
            // never carry them into a new rpc instance.
            _answers.Clear();
            _lastQuerySent.Clear();
            _portalClaimHolder = 0;
            PortalGrantAnswered = false;
            PortalSiteGranted = false;

            var role = Role;
            var server = IsServerRole;

            // These three handlers are registered on every machine, host included. A listen host
            // also has a local player and can receive an Evacuate, an Answer or a Grant aimed at
            // itself.
            RegisterSafe(rpc, EvacuateRPC, r => r.Register(EvacuateRPC, new Action<long>(RPC_Evacuate)));
            RegisterSafe(rpc, AnswerRPC, r => r.Register<int, bool, Vector3>(AnswerRPC, RPC_Answer));
            RegisterSafe(rpc, GrantPortalSiteRPC, r => r.Register<bool>(GrantPortalSiteRPC, RPC_GrantPortalSite));

            if (server)
            {
                RegisterSafe(rpc, EnsureMazeRPC, r => r.Register(EnsureMazeRPC, new Action<long>(RPC_EnsureMaze)));
                RegisterSafe(rpc, RelocateGraveRPC, r => r.Register<ZDOID>(RelocateGraveRPC, Avalor_TombstoneToGraveyard_Patch.ServerRelocateGrave));
                RegisterSafe(rpc, QueryRPC, r => r.Register<int>(QueryRPC, RPC_Query));
                RegisterSafe(rpc, RequestPortalSiteRPC, r => r.Register(RequestPortalSiteRPC, new Action<long>(RPC_RequestPortalSite)));
                RegisterSafe(rpc, PortalSitedRPC, r => r.Register(PortalSitedRPC, new Action<long>(RPC_PortalSited)));
                RegisterSafe(rpc, RecoverGravesRPC, r => r.Register(RecoverGravesRPC, new Action<long>(RPC_RecoverGraves)));
                RegisterSafe(rpc, GatherGravesRPC, r => r.Register(GatherGravesRPC, new Action<long>(RPC_GatherGraves)));
                RegisterSafe(rpc, ResetMazeRPC, r => r.Register<bool>(ResetMazeRPC, RPC_ResetMaze));
                RegisterSafe(rpc, WipeMazeRPC, r => r.Register(WipeMazeRPC, new Action<long>(RPC_WipeMaze)));
                RegisterSafe(rpc, StatsDeathRPC, r => r.Register<long, string, string>(StatsDeathRPC, RPC_StatsDeath));
                RegisterSafe(rpc, StatsClearRPC, r => r.Register<long, string>(StatsClearRPC, RPC_StatsClear));
            }

            // simDistance logs -1 when there is no ZNet instance.
            Jotunn.Logger.LogInfo($"[Avalor][net] topology={role} - RPCs registered ({(server ? "SERVER+client" : "client")} handlers) " +
                                  $"headless={IsHeadless} simDistance={(ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : -1)}");
        }

        /// <summary>
        /// Each name is wrapped on its own. A throw leaves the names already registered in place,
        /// and later names are still tried.
        /// </summary>
        private static void RegisterSafe(ZRoutedRpc rpc, string name, Action<ZRoutedRpc> register)
        {
            try
            {
                register(rpc);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError(
                    $"[Avalor][FAIL] could not register routed RPC '{name}' - most likely a name collision " +
                    $"with another mod. The feature behind it will not work this session. Reason: {ex.Message}");
            }
        }

        // ---------------------------------------------------------------- peer / maze presence

        public struct PlayerPresence
        {
            public Vector3 pos;
            public Quaternion rot;
            public long ownerUid;
        }

        /// <summary>Every character ZDO inside the maze airspace within <paramref name="radius"/> of the maze center.</summary>
        public static List<PlayerPresence> GetMazePlayers(float radius = 300)
        {
            // Without ZNet this returns an empty list, never null.
            var list = new List<PlayerPresence>();
            if (ZNet.instance == null)
            {
                return list;
            }
            var center = AvalorMazeGenerator.MazeCenter;

            // Authoritative: every logged-in character ZDO.
            foreach (var zdo in ZNet.instance.GetAllCharacterZDOS())
            {
                if (zdo == null)
                {
                    continue;
                }
                var p = zdo.GetPosition();
                if (InMazeAirspace(p, center, radius))
                {
                    // ownerUid is the ZDO's current owner.
                    list.Add(new PlayerPresence { pos = p, rot = zdo.GetRotation(), ownerUid = zdo.GetOwner() });
                }
            }
            return list;
        }

        /// <summary>
        /// The default radius is 400, wider than the 300 used by GetMazePlayers. This check can say
        /// someone is inside when the presence list is empty.
        /// </summary>
        public static bool AnyPlayersInMaze(float radius = 400)
        {
            var center = AvalorMazeGenerator.MazeCenter;
            if (ZNet.instance != null)
            {
                foreach (var zdo in ZNet.instance.GetAllCharacterZDOS())
                {
                    if (zdo != null && InMazeAirspace(zdo.GetPosition(), center, radius))
                    {
                        return true;
                    }
                }
                // Peer reference positions are checked as well as character ZDOs. Either one
                // inside the airspace counts the peer as present.
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    if (peer != null && InMazeAirspace(peer.m_refPos, center, radius))
                    {
                        return true;
                    }
                }
            }
            // The local player is checked even without ZNet, so a local character in the maze
            // always counts.
            if (Player.m_localPlayer != null && InMazeAirspace(Player.m_localPlayer.transform.position, center, radius))
            {
                return true;
            }
            return false;
        }

        // In the sky maze AND within the XZ radius of the maze center.
        private static bool InMazeAirspace(Vector3 p, Vector3 center, float radius)
        {
            if (!AvalorRegion.InSkyMaze(p))
            {
                return false;
            }
            var dx = p.x - center.x;
            var dz = p.z - center.z;
            // Compares squared XZ distance, so height is ignored beyond the sky-maze test. With
            // radius 300, dx = 200 and dz = 250 give 102500 against 90000, which counts as
            // outside. A point exactly on the radius is outside.
            return (dx * dx) + (dz * dz) < radius * radius;
        }

        // --------------------------------------------------------------- recover graves (server-only net layer)

        // Server: recover the stranded graves NOW instead of on the next watch tick.
        // The server replies only by logging.
        private static void RPC_RecoverGraves(long sender)
        {
            // On any machine that is not the server this returns without touching a grave; only
            // the log records the request.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Jotunn.Logger.LogWarning($"[Avalor][FAIL] grave recovery: RecoverGraves arrived on a machine that is " +
                                         $"not the server (asked by {sender}) - ignoring. No grave was changed.");
                return;
            }
            int moved = AvalorGraveGuard.Sweep($"avalor_recover_graves from {sender}", verbose: true);
            Jotunn.Logger.LogInfo($"[Avalor] grave recovery requested by {sender}: {moved} grave(s) recovered.");
        }

        /// <summary>Player chat command -> ask the server to recover now. False if the RPC layer is down.</summary>
        public static bool RequestGraveRecovery()
        {
            if (ZRoutedRpc.instance == null)
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] grave recovery: no routed RPC channel - cannot reach the " +
                                         "server. Nothing was changed; graves are still where they are.");
                return false;
            }
            // Fire-and-forget: true only means the request was sent, not that the server acted on
            // it.
            ZRoutedRpc.instance.InvokeRoutedRPC(RecoverGravesRPC);
            return true;
        }

        // Server: record a labyrinth death.
        private static void RPC_StatsDeath(long sender, long playerId, string playerName, string killerName)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            AvalorStats.RecordMazeDeath(playerId, playerName, killerName);
        }

        // Server: record a labyrinth clear.
        private static void RPC_StatsClear(long sender, long playerId, string playerName)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            AvalorStats.RecordMazeCleared(playerId, playerName);
        }

        private static void RPC_GatherGraves(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Jotunn.Logger.LogWarning($"[Avalor][FAIL] grave gather: GatherGraves arrived on a machine that is not " +
                                         $"the server (asked by {sender}) - ignoring. No grave was changed.");
                return;
            }
            int moved = AvalorGraveGuard.GatherAll($"avalor_gather_graves from {sender}");
            Jotunn.Logger.LogInfo($"[Avalor] grave gather requested by {sender}: {moved} grave(s) moved to the graveyard.");
        }

        /// <summary>Player chat command -> gather denied graves now. False if the RPC layer is down.</summary>
        public static bool RequestGraveGather()
        {
            if (ZRoutedRpc.instance == null)
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] grave gather: no routed RPC channel - cannot reach the " +
                                         "server. Nothing was changed; graves are still where they are.");
                return false;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(GatherGravesRPC);
            return true;
        }

        /// <summary>
        /// Server side of the admin reset. Only the SERVER owns the world ZDOs, so only it may remove them;
        /// routing keeps all the destructive work on the owner.
        /// </summary>
        private static void RPC_ResetMaze(long sender, bool remote)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Jotunn.Logger.LogWarning($"[Avalor][FAIL] maze reset: ResetMaze arrived on a machine that is not the " +
                                         $"server (asked by {sender}) - ignoring. The labyrinth is unchanged.");
                return;
            }
            // The admin check comes after the server check, because the peer list it reads is the
            // server's.
            if (!FromAdmin(sender))
            {
                Jotunn.Logger.LogWarning($"[Avalor][FAIL] maze reset: {sender} is not an admin of this server - " +
                                         "ignoring. The labyrinth is unchanged.");
                return;
            }
            if (AvalorResetManager.Instance == null)
            {
                Jotunn.Logger.LogWarning($"[Avalor][FAIL] maze reset requested by {sender}, but there is no reset " +
                                         "manager on this server - nothing was done. The labyrinth is unchanged.");
                return;
            }
            Jotunn.Logger.LogInfo($"[Avalor] maze reset requested by {sender} (remote={remote}) - running it on the " +
                                  "SERVER, where the ZDOs are owned.");
            // The remote flag is passed through to the reset manager unchanged.
            AvalorResetManager.Instance.ForceResetMaze(remote);
        }

        // The server's own request passes; a peer's only when its host is on the server's admin list.
        private static bool FromAdmin(long sender)
        {
            // A request from the server's own session passes with no admin lookup, so a host's own
            // command is never refused here.
            if (sender == ZDOMan.GetSessionID()) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // Callers have already checked ZNet.instance before this point. An unknown sender has
            // no peer and is refused.
            return peer != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        /// <summary>Issue the reset from the client (routed to the server).</summary>
        public static bool RequestMazeReset(bool remote)
        {
            if (ZRoutedRpc.instance == null)
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] maze reset: no routed RPC channel - cannot reach the " +
                                         "server. The labyrinth is unchanged.");
                return false;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ResetMazeRPC, remote);
            return true;
        }

        // Server: remove all sky-zone ZDOs - the server is the sole ZDO owner.
        private static void RPC_WipeMaze(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Jotunn.Logger.LogWarning($"[Avalor][FAIL] maze wipe: WipeMaze arrived on a machine that is not the " +
                                         $"server (asked by {sender}) - ignoring. The labyrinth is unchanged.");
                return;
            }
            if (!FromAdmin(sender))
            {
                Jotunn.Logger.LogWarning($"[Avalor][FAIL] maze wipe: {sender} is not an admin of this server - " +
                                         "ignoring. The labyrinth is unchanged.");
                return;
            }
            if (AvalorResetManager.Instance == null)
            {
                Jotunn.Logger.LogWarning($"[Avalor][FAIL] maze wipe requested by {sender}, but there is no reset " +
                                         "manager on this server - nothing was done. The labyrinth is unchanged.");
                return;
            }
            Jotunn.Logger.LogInfo($"[Avalor] maze wipe requested by {sender} - running it on the SERVER, where the " +
                                  "ZDOs are owned and where 'is anyone still inside' has a true answer.");
            AvalorResetManager.Instance.WipeSkyZoneAfterEvacuation($"avalor_remove_all (asked by {sender})");
        }

        /// <summary>Issue the sky-zone wipe from the client (routed to the server).</summary>
        public static bool RequestMazeWipe()
        {
            if (ZRoutedRpc.instance == null)
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] maze wipe: no routed RPC channel - cannot reach the server. " +
                                         "The labyrinth is unchanged.");
                return false;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(WipeMazeRPC);
            return true;
        }

        // Server: build the maze where simulation + persistence run, or recover the one already standing.
        private static void RPC_EnsureMaze(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            var generator = AvalorMazeGenerator.Instance;
            // A run already in progress is not restarted; this request is dropped instead.
            if (generator == null || generator.IsGenerating)
            {
                return;
            }
            // An existing maze is never rebuilt here; only its spawned ZDOs are recovered.
            if (AvalorMazeGenerator.MazeExistsInWorld())
            {
                generator.RecoverSpawnedZDOs();
                return;
            }
            Jotunn.Logger.LogInfo($"[Avalor] no labyrinth standing - forging it server-side (requested by {sender}).");
            // The generation coroutine runs on the generator's own component.
            generator.StartCoroutine(generator.GenerateMaze(null));
        }

        // Client: get out of the labyrinth - only the owning client can actually move its character.
        // The target is the start temple, or a fallback point above the world origin.
        private static void RPC_Evacuate(long _)
        {
            var player = Player.m_localPlayer;
            // A player outside the sky maze is left alone. An Evacuate therefore only moves
            // characters that are inside.
            if (player == null || !AvalorRegion.InSkyMaze(player.transform.position))
            {
                return;
            }
            player.Message(MessageHud.MessageType.Center,
                "The mists tear you free - the labyrinth is being reforged!");
            AvalorPortalWalkTrigger.Suppress();
            // Lands 1.5 m above the start temple icon. When no temple location is known, it lands
            // at (0, 50, 0).
            var home = ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out var temple)
                ? temple + new Vector3(0f, 1.5f, 0f)
                : new Vector3(0f, 50f, 0f);
            var ok = player.TeleportTo(home, player.transform.rotation, false);
            // The teleport result is passed on as well as the target, so the watch knows whether
            // the teleport was accepted.
            AvalorArrivalWatch.Begin(player, home, "evacuation home", ok);
            Jotunn.Logger.LogInfo($"[Avalor] evacuated the local player from the labyrinth (maze reset incoming).");
        }

        // ---------------------------------------------------------------- server queries (client -> server -> client)
        // A dedicated server is the only machine that can answer these, so clients ask and cache the answer.

        // Per kind: exit and grave answers must never share one cache.
        private struct CachedAnswer
        {
            public bool found;
            public Vector3 pos;
            public float at;
        }

        private static readonly Dictionary<int, CachedAnswer> _answers = new Dictionary<int, CachedAnswer>();
        private static readonly Dictionary<int, float> _lastQuerySent = new Dictionary<int, float>();

        /// <summary>Send a query unless one of that kind went out recently (Update() is throttled).</summary>
        public static void SendQuery(int kind)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            // Throttles sends per kind to one every 2 s. With one sent at 10.0 s, a call at 11.5 s
            // is dropped and a call at 12.0 s goes out.
            if (_lastQuerySent.TryGetValue(kind, out var last) && Time.realtimeSinceStartup - last < 2f)
            {
                return;
            }
            // The stamp is taken on send, not on answer. A lost reply therefore still blocks a
            // resend of that kind for 2 s.
            _lastQuerySent[kind] = Time.realtimeSinceStartup;
            ZRoutedRpc.instance.InvokeRoutedRPC(QueryRPC, kind);
        }

        /// <summary>
        /// Cached answer for one query kind, if it is fresh enough.
        /// </summary>
        public static bool TryGetFreshAnswer(int kind, float maxAge, out bool found, out Vector3 pos)
        {
            found = false;
            pos = Vector3.zero;
            if (!_answers.TryGetValue(kind, out var answer))
            {
                return false;
            }
            // Strict comparison: an answer stored at 5.0 s with maxAge 3 is still fresh at exactly
            // 8.0 s and stale after it.
            if (Time.realtimeSinceStartup - answer.at > maxAge)
            {
                return false;
            }
            found = answer.found;
            pos = answer.pos;
            return true;
        }

        private static void RPC_Answer(long sender, int kind, bool found, Vector3 pos)
        {
            // The newest answer per kind replaces the old one whatever its sender, and the time
            // used is the local receive time.
            _answers[kind] = new CachedAnswer { found = found, pos = pos, at = Time.realtimeSinceStartup };
        }

        private static void RPC_Query(long sender, int kind)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }
            bool found = false;
            Vector3 pos = Vector3.zero;
            // An unknown kind is still answered, with found false and a zero position, so the
            // asker always gets a reply.
            if (kind == QueryExit)
            {
                found = AvalorMobDirector.TryFindExit(out pos);
            }
            else if (kind == QueryNearestGrave)
            {
                // Nearest player tombstone to the asker.
                found = TryFindNearestTombstone(GetAskerPosition(sender), out pos);
            }

            // The reply is routed to the asker only, not broadcast.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRPC, kind, found, pos);
            if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
            {
                Jotunn.Logger.LogInfo($"[Avalor][net] answered query kind={kind} for {sender}: found={found} pos={pos:F0}");
            }
        }

        private static Vector3 GetAskerPosition(long sender)
        {
            // The server's own request has no peer entry, so the local player's position is used.
            // On a machine without one, the origin is used.
            var peer = ZNet.instance.GetPeer(sender);
            if (peer != null)
            {
                return peer.m_refPos;
            }
            var player = Player.m_localPlayer;
            return player != null ? player.transform.position : Vector3.zero;
        }

        private static bool TryFindNearestTombstone(Vector3 from, out Vector3 pos)
        {
            pos = Vector3.zero;
            var dict = AvalorMazeGenerator.GetZDODictionary();
            if (dict == null)
            {
                return false;
            }
            // Tombstones are matched by prefab hash; any other prefab is skipped.
            int tombHash = "Player_tombstone".GetStableHashCode();
            float best = float.MaxValue;
            bool found = false;
            foreach (var kvp in dict)
            {
                var zdo = kvp.Value;
                if (zdo == null || zdo.GetPrefab() != tombHash)
                {
                    continue;
                }
                // Squared distances keep the ordering without a square root. On a tie the first
                // tombstone met in dictionary order is kept.
                float d = (zdo.GetPosition() - from).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    pos = zdo.GetPosition();
                    found = true;
                }
            }
            return found;
        }

        // ---------------------------------------------------------------- portal siting claim

        /// <summary>Client side: whether the server has answered the last siting request, and whether it granted it.</summary>
        public static bool PortalGrantAnswered { get; private set; }
        public static bool PortalSiteGranted { get; private set; }

        /// <summary>Server side: who holds the right to build this world's overworld portal.</summary>
        private const float PortalClaimTimeout = 120f;
        private static long _portalClaimHolder;
        private static float _portalClaimAt;

        /// <summary>Stamp the overworld gate as THE one Avalor built.</summary>
        public const string GateKey = "AvalorGate";

        /// <summary>Mark one portal as THE Avalor gate, and unmark any other that is marked.</summary>
        public static void DesignateGate(GameObject portal)
        {
            var nv = portal != null ? portal.GetComponent<ZNetView>() : null;
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null)
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] the gate just placed has no valid ZDO, so it could not be " +
                                         "marked as THE gate. It will still work as a portal, but grave relocation " +
                                         "and the automatic siting will keep using whichever gate is nearest the " +
                                         "temple.");
                return;
            }

            // There must never be two designated gates.
            int gateHash = "Avalor_OverworldPortal".GetStableHashCode();
            var dict = AvalorMazeGenerator.GetZDODictionary();
            if (dict != null)
            {
                foreach (var kvp in dict)
                {
                    var other = kvp.Value;
                    // The gate being designated is skipped. Only other Avalor gate prefabs are
                    // considered for unmarking.
                    if (other == null || other == zdo || other.GetPrefab() != gateHash)
                    {
                        continue;
                    }
                    if (other.GetInt(GateKey, 0) == 0)
                    {
                        continue;                       // an ordinary portal - leave it alone
                    }
                    // Take ownership so the mark can be cleared.
                    if (!other.IsOwner())
                    {
                        other.SetOwner(ZDOMan.GetSessionID());
                    }
                    // The mark is set to 0 rather than removed; every lookup treats 0 as "not the
                    // gate".
                    other.Set(GateKey, 0);
                }
            }

            // Old marks are cleared before this one is set. After the call exactly this gate holds
            // GateKey 1 among the ZDOs in the dictionary.
            if (!zdo.IsOwner())
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            zdo.Set(GateKey, 1);
            Jotunn.Logger.LogInfo($"[Avalor] the gate at {zdo.GetPosition():F0} is now the designated Avalor gate.");
        }

        /// <summary>The designated gate, if this world has one.</summary>
        public static bool TryFindDesignatedGate(out Vector3 pos, out ZDO zdo)
        {
            pos = Vector3.zero;
            zdo = null;
            var dict = AvalorMazeGenerator.GetZDODictionary();
            if (dict == null)
            {
                return false;
            }
            int gateHash = "Avalor_OverworldPortal".GetStableHashCode();
            foreach (var kvp in dict)
            {
                var c = kvp.Value;
                // Only a mark of exactly 1 counts as designated.
                if (c == null || c.GetPrefab() != gateHash || c.GetInt(GateKey, 0) != 1)
                {
                    continue;
                }
                var at = c.GetPosition();
                // Positions at or beyond SkyRegionX lie in the sky zone and are never returned,
                // even when marked.
                if (at.x >= AvalorRegion.SkyRegionX)
                {
                    continue;                           // inside the sky zone - never a depot
                }
                pos = at;
                zdo = c;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The world's overworld portal: the DESIGNATED gate if one exists (so re-runs and clients
        /// always agree), else an Avalor gate already standing within 150 m of the start temple.
        /// </summary>
        public static bool TryFindOverworldPortalNearTemple(out Vector3 pos, out ZDO zdo)
        {
            // The designated gate wins so that every machine resolves the same portal.
            if (TryFindDesignatedGate(out pos, out zdo))
            {
                return true;
            }

            pos = Vector3.zero;
            zdo = null;
            var dict = AvalorMazeGenerator.GetZDODictionary();
            if (dict == null)
            {
                return false;
            }

            Vector3 templePos = Vector3.zero;
            bool haveTemple = ZoneSystem.instance != null &&
                              ZoneSystem.instance.GetLocationIcon("StartTemple", out templePos);

            int portalHash = "Avalor_OverworldPortal".GetStableHashCode();
            foreach (var kvp in dict)
            {
                var c = kvp.Value;
                if (c == null || c.GetPrefab() != portalHash)
                {
                    continue;
                }
                var p = c.GetPosition();
                if (p.x >= AvalorRegion.SkyRegionX)
                {
                    continue;                           // inside the sky zone - never an overworld portal
                }
                // With no known temple the distance filter is skipped and any overworld gate
                // qualifies. The first match in dictionary order is returned, not the closest.
                if (haveTemple && Vector3.Distance(p, templePos) > 150f)
                {
                    continue;
                }
                pos = p;
                zdo = c;
                return true;
            }
            return false;
        }

        /// <summary>Client -> server: "may I build the overworld portal here?"</summary>
        public static void RequestPortalSite()
        {
            // Both flags are cleared before sending, so an earlier answer cannot be read as the
            // reply to this request. With no RPC channel nothing is sent and PortalGrantAnswered
            // stays false.
            PortalGrantAnswered = false;
            PortalSiteGranted = false;
            ZRoutedRpc.instance?.InvokeRoutedRPC(RequestPortalSiteRPC);
        }

        /// <summary>Client -> server: siting is finished, release the claim.</summary>
        public static void NotifyPortalSited()
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(PortalSitedRPC);
        }

        /// <summary>Server: the server itself takes the siting claim.</summary>
        public static void ServerMarkPortalSiting()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            // Uses the server's own session id as holder. Remote requests are then denied until
            // that id reports siting finished or the 120 s timeout passes.
            _portalClaimHolder = ZDOMan.GetSessionID();
            _portalClaimAt = Time.realtimeSinceStartup;
        }

        // Server: may THIS client stand up the overworld portal right now?
        private static void RPC_RequestPortalSite(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }

            // A missing config entry is treated as "portal wanted".
            bool wants = MistsofAvalorPlugin.SpawnPortalAtStart == null || MistsofAvalorPlugin.SpawnPortalAtStart.Value;
            bool exists = TryFindOverworldPortalNearTemple(out var existing, out var zdo);

            // Portal not wanted: remove the one that is standing, if any.
            if (!wants)
            {
                if (exists && zdo != null)
                {
                    // The server takes ownership before destroying the ZDO.
                    if (!zdo.IsOwner())
                    {
                        zdo.SetOwner(ZDOMan.GetSessionID());
                    }
                    ZDOMan.instance.DestroyZDO(zdo);
                    Jotunn.Logger.LogInfo("[Avalor] SpawnPortalAtStart is OFF - removed the existing overworld portal.");
                }
                // The request is always denied when the portal is unwanted, whether or not one was
                // removed.
                Grant(sender, false, "config off");
                return;
            }

            if (exists)
            {
                Grant(sender, false, "portal already exists");
                return;
            }

            // Another machine already holds a fresh claim and has not said it is finished.
            float now = Time.realtimeSinceStartup;
            // A claim blocks others only while it is held by a different machine and is younger
            // than PortalClaimTimeout. The holder asking again is re-granted and restarts its
            // clock. For example, a claim taken at 100 s denies another sender at 200 s but is
            // overridden at 221 s.
            if (_portalClaimHolder != 0 && _portalClaimHolder != sender && now - _portalClaimAt < PortalClaimTimeout)
            {
                Grant(sender, false, "another machine is siting it");
                return;
            }

            // Granting also takes the claim and stamps its time, which blocks other senders for up
            // to 120 s.
            _portalClaimHolder = sender;
            _portalClaimAt = now;
            Grant(sender, true, "granted");
        }

        private static void Grant(long sender, bool granted, string why)
        {
            Jotunn.Logger.LogInfo($"[Avalor] portal-siting request from {sender}: {(granted ? "GRANTED" : "denied")} ({why}).");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, GrantPortalSiteRPC, granted);
        }

        // Server: the holder is done - release the claim.
        private static void RPC_PortalSited(long sender)
        {
            // Only the current holder releases the claim; a finish notice from anyone else leaves
            // it in place.
            if (sender == _portalClaimHolder)
            {
                _portalClaimHolder = 0;
            }
            Jotunn.Logger.LogInfo($"[Avalor] portal siting finished by {sender} - claim released.");
        }

        private static void RPC_GrantPortalSite(long sender, bool granted)
        {
            // Any grant arriving here sets the flags, whichever request it answers.
            PortalGrantAnswered = true;
            PortalSiteGranted = granted;
        }
    }
}
