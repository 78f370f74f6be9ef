using System.Collections.Generic;
using HarmonyLib;
using Jotunn;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace MistsofAvalor
{
    /// <summary>
    /// The multiplayer backbone for the labyrinth, in all three shapes a session can take:
    /// dedicated server, player-hosted world, and client of a remote authority.
    ///
    /// The model: **the server decides, the client obeys.** Anything that spawns or destroys
    /// maze geometry or answers a world lookup runs on the server; the client only handles
    /// effects on its own body and the answers it is sent.
    /// </summary>
    public static class AvalorNet
    {
        /// <summary>
        /// Cached after the first read; the graphics device type does not change while the process
        /// runs.
        /// </summary>
        private static bool? _headless;

        /// <summary>
        /// Shared prefix of every RPC name below; each name carries it to avoid colliding with
        /// other mods' routed RPCs.
        /// </summary>
        private const string Ns = "weldevex.mistsofavalor.";

        public const string EnsureMazeRPC = "weldevex.mistsofavalor.EnsureMaze";
        public const string EvacuateRPC = "weldevex.mistsofavalor.Evacuate";
        public const string RelocateGraveRPC = "weldevex.mistsofavalor.RelocateGrave";
        public const string QueryRPC = "weldevex.mistsofavalor.Query";
        public const string AnswerRPC = "weldevex.mistsofavalor.Answer";
        public const string RequestPortalSiteRPC = "weldevex.mistsofavalor.ReqPortalSite";
        public const string GrantPortalSiteRPC = "weldevex.mistsofavalor.GrantPortalSite";
        public const string PortalSitedRPC = "weldevex.mistsofavalor.PortalSited";

        /// <summary>
        /// Query kinds travel as plain ints in QueryRPC and AnswerRPC; a kind that matches neither
        /// is still answered, with found=false and a zero position.
        /// </summary>
        public const int QueryExit = 1;
        public const int QueryNearestGrave = 2;

        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Seconds after which a portal claim that was never reported as sited stops blocking other
        /// machines.
        /// </summary>
        private const float PortalClaimTimeout = 120f;
        /// <summary>
        /// Session id of the machine currently allowed to site the portal; 0 means nobody holds the
        /// claim.
        /// </summary>
        private static long _portalClaimHolder;
        private static float _portalClaimAt;

        /// <summary>The role is only latched once `ZNet.instance` exists; until then it stays
        /// `Unknown` and the next read retries.</summary>
        private static NetRole _role = NetRole.Unknown;

        /// <summary>
        /// Last server answer per query kind, stamped with realtimeSinceStartup so that readers can
        /// judge freshness.
        /// </summary>
        private static readonly Dictionary<int, CachedAnswer> _answers = new Dictionary<int, CachedAnswer>();
        /// <summary>
        /// Send time per query kind, used by SendQuery to throttle repeats.
        /// </summary>
        private static readonly Dictionary<int, float> _lastQuerySent = new Dictionary<int, float>();

        private struct CachedAnswer
        {
            public bool found;
            public Vector3 pos;
            public float at;
        }

        public enum NetRole
        {
            /// <summary>`ZNet.instance` not up when something asked. Holds no verdict - resolves on
            /// the next read that has one.</summary>
            Unknown,
            /// <summary>`IsServer && headless`. Owns the world, runs nothing locally.</summary>
            DedicatedServer,
            /// <summary>`IsServer && !headless`. The player's own machine, and every guard passes.</summary>
            PlayerHost,
            /// <summary>`!IsServer` - a client of a remote authority. Nothing here may mutate the
            /// world.</summary>
            Client,
        }

        public struct PlayerPresence
        {
            public Vector3 pos;
            public Quaternion rot;
            public long ownerUid;
        }

        public static bool IsHeadless
        {
            get
            {
                if (!_headless.HasValue)
                {
                    // A null graphics device means no renderer, which is how a headless dedicated
                    // server is told apart from a host.
                    _headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
                }
                return _headless.Value;
            }
        }

        public static void Print(string msg)
        {
            Console.instance?.Print(msg);
            Logger.LogInfo("[Avalor][cmd] " + msg);
        }

        /// <summary>The topology of this process, or `Unknown` until a read has somewhere to look.</summary>
        public static NetRole Role
        {
            get
            {
                // Latched once resolved; EnsureRegistered resets it to Unknown when a new session
                // begins.
                if (_role == NetRole.Unknown && ZNet.instance != null)
                {
                    _role = ZNet.instance.IsServer()
                        ? (IsHeadless ? NetRole.DedicatedServer : NetRole.PlayerHost)
                        : NetRole.Client;
                }
                return _role;
            }
        }

        /// <summary>Whether *this* machine authors the world. True on a dedicated server AND on a
        /// hosted world's host.</summary>
        public static bool IsServerRole => Role == NetRole.DedicatedServer || Role == NetRole.PlayerHost;

        /// <summary>
        /// Registers the maze's RPC surface on whichever `ZRoutedRpc` instance is currently live.
        /// `ZRoutedRpc.instance` can be replaced between sessions, so this re-registers whenever
        /// the live instance differs from the one registered on last time.
        /// </summary>
        public static void EnsureRegistered()
        {
            var live = ZRoutedRpc.instance;
            // Same instance as last time means nothing changed, so repeated calls are cheap and
            // never register twice.
            if (live == null || live == _registeredOn) return;
            _registeredOn = live;

            // A new `ZRoutedRpc` instance is a new session: forget the latched role, the cached
            // answers, and any portal claim or grant from the previous one.
            _role = NetRole.Unknown;
            _answers.Clear();
            _lastQuerySent.Clear();
            _portalClaimHolder = 0L;
            PortalGrantAnswered = false;
            PortalSiteGranted = false;

            // Read only after the reset above, so the role is resolved afresh for the new session.
            var role = Role;
            bool server = IsServerRole;

            // Client-side effects are registered everywhere; handlers that touch server state
            // are registered only where this machine is the authority. Each registration is
            // isolated so one failure (e.g. a name collision) does not stop the rest.
            {
                // Handlers registered outside the server branch are the ones every machine needs,
                // the host included, because the server also sends evacuations, answers and grants
                // to itself.
                RegisterSafe(live, EvacuateRPC, r => r.Register(EvacuateRPC,
                    new System.Action<long>(RPC_Evacuate)));
                RegisterSafe(live, AnswerRPC, r => r.Register<int, bool, Vector3>(AnswerRPC,
                    new System.Action<long, int, bool, Vector3>(RPC_Answer)));

                RegisterSafe(live, GrantPortalSiteRPC, r =>
                    r.Register(GrantPortalSiteRPC, new System.Action<long, bool>(RPC_GrantPortalSite)));
            }
            // Authority-only handlers; a client never registers them, so a query or siting request
            // it receives goes unhandled.
            if (server)
            {
                RegisterSafe(live, EnsureMazeRPC, r => r.Register(EnsureMazeRPC,
                    new System.Action<long>(RPC_EnsureMaze)));
                RegisterSafe(live, RelocateGraveRPC, r => r.Register<ZDOID>(RelocateGraveRPC,
                    new System.Action<long, ZDOID>(Avalor_TombstoneToGraveyard_Patch.ServerRelocateGrave)));
                RegisterSafe(live, QueryRPC, r => r.Register<int>(QueryRPC,
                    new System.Action<long, int>(RPC_Query)));
                RegisterSafe(live, RequestPortalSiteRPC, r =>
                    r.Register(RequestPortalSiteRPC, new System.Action<long>(RPC_RequestPortalSite)));
                RegisterSafe(live, PortalSitedRPC, r =>
                    r.Register(PortalSitedRPC, new System.Action<long>(RPC_PortalSited)));
            }
            Logger.LogInfo($"[Avalor][net] topology={role} - RPCs registered ({(server ? "SERVER+client" : "client")} handlers) "
                           + $"headless={IsHeadless} "
                           + $"activeArea={(ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : -1)}");
        }

        /// <summary>
        /// Runs one registration and turns any failure into a named error instead of letting it
        /// abort the remaining registrations.
        /// </summary>
        private static void RegisterSafe(ZRoutedRpc rpc, string name, System.Action<ZRoutedRpc> register)
        {
            try
            {
                register(rpc);
            }
            catch (System.Exception e)
            {
                // A collision here usually means another mod shipped the same RPC name. The
                // maze must keep loading, so this is NAMED, never fatal, and never silent.
                Logger.LogError($"[Avalor][FAIL] could not register routed RPC '{name}' - most "
                                + "likely a name collision with another mod. The feature behind "
                                + $"it will not work this session. Reason: {e.Message}");
            }
        }

        /// <summary>
        /// Every character in the labyrinth right now, read from the character ZDOs so that
        /// remote players are included, not only the local one.
        /// </summary>
        public static List<PlayerPresence> GetMazePlayers(float radius = 300f)
        {
            var found = new List<PlayerPresence>();
            if (ZNet.instance == null) return found;

            Vector3 c = AvalorMazeGenerator.MazeCenter;

            foreach (var z in ZNet.instance.GetAllCharacterZDOS())
            {
                if (z == null) continue;
                Vector3 pos = z.GetPosition();
                // Both tests apply: a position must be in the sky region and also within radius of
                // the maze centre.
                if (!AvalorRegion.InSkyMaze(pos) || Vector3.Distance(pos, c) > radius) continue;

                found.Add(new PlayerPresence
                {
                    pos = pos,
                    rot = z.GetRotation(),
                    ownerUid = z.GetOwner()
                });
            }
            return found;
        }

        /// <summary>
        /// True while someone is physically in the labyrinth *right now*, whether we hold their
        /// character body or someone else does. On a dedicated server there is no local player,
        /// so character ZDOs and peer reference positions are checked as well.
        /// </summary>
        public static bool AnyPlayersInMaze(float radius = 400f)
        {
            Vector3 c = AvalorMazeGenerator.MazeCenter;

            if (ZNet.instance != null)
            {
                foreach (var z in ZNet.instance.GetAllCharacterZDOS())
                {
                    // Unlike GetMazePlayers, this checks only distance to the centre and not
                    // InSkyMaze, and it counts every character ZDO in range, not only players.
                    if (z != null && Vector3.Distance(z.GetPosition(), c) < radius) return true;
                }

                // Peers whose character ZDO is not known yet (just joined, or mid-spawn) still
                // report a reference position.
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    if (peer != null && Vector3.Distance(peer.m_refPos, c) < radius) return true;
                }
            }

            // The local player exists on a hosted world's host and in single player.
            if (Player.m_localPlayer != null
                && Vector3.Distance(Player.m_localPlayer.transform.position, c) < radius) return true;

            return false;
        }

        private static void RPC_EnsureMaze(long sender)
        {
            // Checked again inside the handler because ZNet may not be up when the RPC arrives.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            // A client came through a portal; make sure the server has a labyrinth standing.
            AvalorMazeGenerator a = AvalorMazeGenerator.Instance;
            // A generation already running will build the maze; starting a second one would spawn
            // it twice.
            if (a == null || a.IsGenerating) return;

            if (AvalorMazeGenerator.MazeExistsInWorld())
            {
                // The maze already stands, so its ZDOs are only re-collected instead of being
                // regenerated.
                a.RecoverSpawnedZDOs();
                return;
            }

            Logger.LogInfo("[Avalor] a client stepped through with no labyrinth standing - forging it server-side.");
            a.StartCoroutine(a.GenerateMaze(null));
        }

        /// <summary>
        /// Sends the local player back to spawn if inside the labyrinth, telling them why.
        /// Client effect: moves only THIS machine's own body.
        /// </summary>
        private static void RPC_Evacuate(long sender)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !AvalorRegion.InSkyMaze(player.transform.position)) return;

            player.Message(MessageHud.MessageType.Center,
                "The mists tear you free - the labyrinth is being reforged!");

            // Without this the teleport into the start trigger made the player walk straight back
            // into the labyrinth.
            AvalorPortalWalkTrigger.Suppress();

            // Lifted 1.5 units above the temple icon so the player lands on the ground and not
            // inside it; without a temple the fallback is a fixed point above the world origin.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out var start))
                player.TeleportTo(start + new Vector3(0f, 1.5f, 0f), player.transform.rotation, distantTeleport: false);
            else
                player.TeleportTo(new Vector3(0f, 50f, 0f), player.transform.rotation, distantTeleport: false);

            Logger.LogInfo("[Avalor] evacuated the local player from the labyrinth (maze reset incoming).");
        }

        // ---- Shared lookups --------------------------------------------------------------------

        public static void SendQuery(int kind)
        {
            if (ZRoutedRpc.instance == null) return;
            // Throttled per kind: asking again within two seconds would only be wasted traffic.
            if (_lastQuerySent.TryGetValue(kind, out float sentAt)
                && Time.realtimeSinceStartup - sentAt < 2f) return;

            // Stamped before sending, so a lost answer still blocks a resend for two seconds; for
            // example, a send at t=10.0 blocks another until t=12.0.
            _lastQuerySent[kind] = Time.realtimeSinceStartup;
            ZRoutedRpc.instance.InvokeRoutedRPC(QueryRPC, kind);
        }

        /// <summary>True when a server answer this fresh is still held for this kind.</summary>
        public static bool TryGetFreshAnswer(int kind, float maxAge, out bool found, out Vector3 pos)
        {
            // The out values are reset first, so callers get found=false and a zero position
            // whenever this returns false.
            found = false; pos = Vector3.zero;
            if (!_answers.TryGetValue(kind, out CachedAnswer a)) return false;
            // An answer exactly maxAge old still counts as fresh; only one strictly older is
            // rejected.
            if (Time.realtimeSinceStartup - a.at > maxAge) return false;
            found = a.found; pos = a.pos; return true;
        }

        private static void RPC_Answer(long sender, int kind, bool found, Vector3 pos)
        {
            // The last answer wins; an earlier answer for the same kind is overwritten, not
            // queued.
            _answers[kind] = new CachedAnswer
            {
                found = found,
                pos   = pos,
                at    = Time.realtimeSinceStartup,
            };
        }

        private static void RPC_Query(long sender, int kind)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;

            bool found = false;
            Vector3 pos = Vector3.zero;
            if (kind == QueryExit)
            {
                found = AvalorMobDirector.TryFindExit(out pos);
            }
            else if (kind == QueryNearestGrave)
            {
                found = TryFindNearestTombstone(GetAskerPosition(sender), out pos);
            }

            // Sent back to the asker only, and always sent, even when nothing was found, so the
            // client never waits for a reply that will not come.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRPC, kind, found, pos);

            if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
            {
                Logger.LogInfo($"[Avalor][net] answered query kind={kind} for {sender}: found={found} pos={pos:F0}");
            }
        }

        private static Vector3 GetAskerPosition(long sender)
        {
            // The sender has no peer when the host queries itself, so the local player's position
            // stands in for it.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer != null) return peer.m_refPos;
            if (Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
            return Vector3.zero;
        }

        private static bool TryFindNearestTombstone(Vector3 from, out Vector3 pos)
        {
            pos = Vector3.zero;

            var dict = AvalorMazeGenerator.GetZDODictionary();
            if (dict == null) return false;

            int tombstoneHash = "Player_tombstone".GetStableHashCode();
            float bestSqr = float.MaxValue;
            bool found = false;

            foreach (var kv in dict)
            {
                ZDO z = kv.Value;
                if (z == null || z.GetPrefab() != tombstoneHash) continue;

                // Squared distances keep the same order as real distances without a square root;
                // on ties, the first tombstone seen wins.
                float sqr = (z.GetPosition() - from).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    pos = z.GetPosition();
                    found = true;
                }
            }
            return found;
        }

        // ---- Safe-platform ownership ----------------------------------------------------------
        //
        // Only one machine at a time may site the overworld portal; the server hands out the
        // claim and releases it when the siting is reported or the claim times out.

        /// <summary>Set once the server has answered a <see cref="RequestPortalSite"/>.</summary>
        public static bool PortalGrantAnswered { get; private set; }

        /// <summary>The server's verdict - meaningful only once <see cref="PortalGrantAnswered"/>.</summary>
        public static bool PortalSiteGranted { get; private set; }

        /// <summary>Client → server: "may I site the overworld portal?"</summary>
        public static void RequestPortalSite()
        {
            // Both flags are cleared before sending, so a stale verdict from an earlier request
            // cannot be read as the answer to this one.
            PortalGrantAnswered = false;
            PortalSiteGranted = false;
            ZRoutedRpc.instance?.InvokeRoutedRPC(RequestPortalSiteRPC);
        }

        /// <summary>Client → server (routed to the authority): "I finished siting a fresh portal."</summary>
        public static void NotifyPortalSited()
            => ZRoutedRpc.instance?.InvokeRoutedRPC(PortalSitedRPC);

        /// <summary>
        /// Authority-side record of a locally-sited portal, so a concurrent request from another
        /// machine is denied while this one is in progress.
        /// </summary>
        public static void ServerMarkPortalSiting()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Recorded under this machine's own session id; requests from this same id still pass,
            // while other machines are denied for the timeout.
            _portalClaimHolder = ZDOMan.GetSessionID();
            _portalClaimAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// An overworld portal already standing near `StartTemple`, located by ZDO so that
        /// portals not yet instantiated on this machine are found as well.
        /// </summary>
        public static bool TryFindOverworldPortalNearTemple(out Vector3 pos, out ZDO zdo)
        {
            pos = Vector3.zero; zdo = null;

            var dict = AvalorMazeGenerator.GetZDODictionary();
            if (dict == null) return false;

            Vector3 temple = Vector3.zero;
            bool haveTemple = ZoneSystem.instance != null
                              && ZoneSystem.instance.GetLocationIcon("StartTemple", out temple);

            int portalHash = "Avalor_OverworldPortal".GetStableHashCode();

            foreach (var kv in dict)
            {
                ZDO z = kv.Value;
                if (z == null || z.GetPrefab() != portalHash) continue;

                Vector3 p = z.GetPosition();
                // Portals in the sky region are skipped, so only the overworld side counts.
                if (p.x >= AvalorRegion.SkyRegionX) continue;   // overworld only

                // Without a StartTemple icon there is no distance limit, so any overworld portal
                // matches.
                if (haveTemple && Vector3.Distance(p, temple) > 150f) continue;

                // Returns the first match in dictionary order, not the nearest one.
                pos = p; zdo = z;
                return true;
            }
            return false;
        }

        private static void RPC_RequestPortalSite(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;

            // Respect the setting: it lets a server opt OUT of the start portal entirely.
            bool enabled = MistsofAvalorPlugin.SpawnPortalAtStart == null
                           || MistsofAvalorPlugin.SpawnPortalAtStart.Value;

            bool exists = TryFindOverworldPortalNearTemple(out Vector3 fromPos, out ZDO fromZdo);

            if (!enabled)
            {
                // Setting turned off while a portal still stands: remove it.
                if (exists && fromZdo != null)
                {
                    // The ZDO is taken over before destroying it, since only the owner's destroy
                    // is expected to take effect.
                    if (!fromZdo.IsOwner()) fromZdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(fromZdo);
                    Logger.LogInfo("[Avalor] SpawnPortalAtStart is OFF - removed the existing overworld portal.");
                }
                Grant(sender, false, "config off");
                return;
            }

            // An existing portal always denies the request, even when the asker holds the claim.
            if (exists) { Grant(sender, false, "portal already exists"); return; }

            // One holder at a time: two granted answers would produce two portals.
            float now = Time.realtimeSinceStartup;
            // A claim older than PortalClaimTimeout is ignored, and a holder asking again is
            // granted again and restarts its timer.
            if (_portalClaimHolder != 0 && _portalClaimHolder != sender
                && now - _portalClaimAt < PortalClaimTimeout)
            {
                Grant(sender, false, "another machine is siting it");
                return;
            }

            _portalClaimHolder = sender;
            _portalClaimAt = now;
            Grant(sender, true, "granted");
        }

        private static void Grant(long sender, bool granted, string why)
        {
            Logger.LogInfo($"[Avalor] portal-siting request from {sender}: {(granted ? "GRANTED" : "denied")} ({why}).");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, GrantPortalSiteRPC, granted);
        }

        private static void RPC_PortalSited(long sender)
        {
            // Only the holder's report releases the claim; a report from any other machine leaves
            // it in place.
            if (sender == _portalClaimHolder) _portalClaimHolder = 0;   // claim served
            Logger.LogInfo($"[Avalor] portal siting finished by {sender} - claim released.");
        }

        private static void RPC_GrantPortalSite(long sender, bool granted)
        {
            PortalGrantAnswered = true;
            PortalSiteGranted = granted;
        }
    }
}
