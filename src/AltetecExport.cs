/*
 * Keeps labyrinth counters in static fields, stores the lifetime ones per world in a tab-separated
 * file, and regularly writes a JSON snapshot of everything. Each Record method bumps a per-maze
 * counter and a lifetime counter and marks the data dirty. WriteExport first resets the per-maze
 * counters if the labyrinth instance found by AvalorMobDirector has changed, then builds the JSON
 * by hand and moves it into place through a .tmp sibling. Load clears the lifetime data before
 * reading, so it has to run before anything is recorded for a world. AvalorStatsDriver calls Load
 * once per server session, then WriteExport and Save every WriteInterval seconds, and Save again
 * when the world closes or the process quits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using Jotunn;
using Jotunn.Managers;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Lifetime and per-maze counters for the labyrinth, kept per world in a
    /// small store file and exported as JSON for AlteTec's dashboard.
    /// </summary>
    internal static class AvalorStats
    {
        // Every file this module writes lives in config/MistsofAvalor/.
        private const string FolderName = "MistsofAvalor";
        /// <summary>
        /// Combined with Dir(), so the export sits next to the per-world store files.
        /// </summary>
        private const string ExportFileName = "altetec_avalor_labyrinth.json";
        // The old export name in the config root, removed once on first write
        // so the server is not left with two export files.
        private const string LegacyExportFileName = "altetec_maze.json";

        /// <summary>
        /// Exported as intervals.write_seconds, and WriteForever waits this long between writes.
        /// </summary>
        internal const float WriteInterval = 60f;

        // ---- lifetime totals ---------------------------------------------
        private static int s_totalMazesCleared;      // altetec: mazes_cleared
        private static int s_totalDeathsInMaze;      // altetec: deaths_in_maze
        private static int s_totalWardensKilled;     // altetec: wardens_killed

        // Which maze the per-maze numbers below describe, and since when.
        private static string s_mazeStartedAt;       // altetec: started_at
        /// <summary>
        /// These are never persisted, so they start from zero on every restart. RollIfMazeChanged
        /// zeroes them again whenever a different exit id is seen.
        /// </summary>
        private static int s_mazeDeaths;             // altetec: deaths_in_maze
        private static int s_mazeCleared;            // altetec: times_cleared
        private static int s_mazeWardensKilled;      // altetec: wardens_killed_here

        /// <summary>
        /// Set by each Record method and cleared only after Save has moved its file into place.
        /// </summary>
        private static bool s_dirty;
        /// <summary>
        /// Set on the first failed Save and never cleared here, so every later Save returns early.
        /// </summary>
        private static bool s_storeFailed;
        private static string _dir;
        /// <summary>
        /// The last world name StorePath saw, reused once ZNet.instance is gone.
        /// </summary>
        private static string s_worldName;
        /// <summary>
        /// Set on the first RemoveLegacyExport call whether or not the delete worked, so the check
        /// runs once per process.
        /// </summary>
        private static bool s_legacyChecked;

        /// <summary>
        /// Reads false while the config entry is still unbound (null), so logging before the plugin
        /// has set it up does not throw.
        /// </summary>
        private static bool Dbg
        {
            get
            {
                return MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value;
            }
        }

        // Per-player, lifetime. Keyed by uid on export.
        private static readonly Dictionary<long, PlayerRow> s_players = new Dictionary<long, PlayerRow>();
        /// <summary>
        /// Rows are changed in place through Row(), so nothing needs to be written back to the
        /// dictionary.
        /// </summary>
        private sealed class PlayerRow
        {
            public string Name = "";
            public int MazesCleared;
            public int DeathsInMaze;
        }

        // Deaths counted by what killed the player, exported as "defeated_players".
        private static readonly Dictionary<string, int> s_defeatedPlayers = new Dictionary<string, int>();

        // Which labyrinth instance the per-maze counters above are
        // attributed to. When it changes the per-maze counters reset -
        // the lifetime totals do not.
        private static ZDOID s_mazeId = ZDOID.None;

        /// <summary>
        /// Bumps the per-maze, lifetime and per-player death counts plus the tally for this killer.
        /// A null or empty killer is counted under a fixed fallback label.
        /// </summary>
        internal static void RecordMazeDeath(long playerId, string playerName, string killerName)
        {
            s_mazeDeaths++;
            s_totalDeathsInMaze++;
            Row(playerId, playerName).DeathsInMaze++;
            string killer = string.IsNullOrEmpty(killerName) ? "the labyrinth itself" : killerName;
            int have;
            // With an unseen killer, TryGetValue leaves have at 0, so the first death stores 1 and
            // a second death to the same killer stores 2.
            s_defeatedPlayers.TryGetValue(killer, out have);
            s_defeatedPlayers[killer] = have + 1;
            s_dirty = true;
            Jotunn.Logger.LogInfo("[Avalor][stats] " + playerName + " died in the labyrinth (killed by "
                + killer + "). " + string.Format("This maze: {0}. All time: {1}.", s_mazeDeaths, s_totalDeathsInMaze));
        }

        /// <summary>
        /// Same pattern as RecordMazeDeath, but for clears; no killer tally is kept.
        /// </summary>
        internal static void RecordMazeCleared(long playerId, string playerName)
        {
            s_mazeCleared++;
            s_totalMazesCleared++;
            Row(playerId, playerName).MazesCleared++;
            s_dirty = true;
            Jotunn.Logger.LogInfo("[Avalor][stats] " + playerName + " walked out of the labyrinth. This maze: "
                + string.Format("{0} clear(s). All time: {1}.", s_mazeCleared, s_totalMazesCleared));
        }

        /// <summary>
        /// Not tied to any player, so only the per-maze and lifetime counters change.
        /// </summary>
        internal static void RecordWardenKilled()
        {
            s_mazeWardensKilled++;
            s_totalWardensKilled++;
            s_dirty = true;
            Jotunn.Logger.LogInfo("[Avalor][stats] " + string.Format(
                "the Warden has fallen. All time: {0}.", s_totalWardensKilled));
        }

        /// <summary>
        /// Returns the row for the id and creates it the first time. A non-empty name overwrites
        /// the stored one, so the latest name wins; an empty name keeps the old one.
        /// </summary>
        private static PlayerRow Row(long playerId, string playerName)
        {
            PlayerRow r;
            if (!s_players.TryGetValue(playerId, out r))
            {
                r = new PlayerRow();
                s_players[playerId] = r;
            }
            if (!string.IsNullOrEmpty(playerName))
            {
                r.Name = playerName;
            }
            return r;
        }

        // ---- maze identity -----------------------------------------------

        private static void RollIfMazeChanged(ZDOID exitId)
        {
            // The same id means the same maze, so the counters are kept.
            if (exitId == s_mazeId)
            {
                return;
            }
            s_mazeId = exitId;
            s_mazeDeaths = 0;
            s_mazeCleared = 0;
            s_mazeWardensKilled = 0;
            // With no maze, started_at stays null. It is only exported while a maze exists, and by
            // then a real id has set a time.
            s_mazeStartedAt = exitId.IsNone() ? null : Now();
            if (Dbg)
            {
                Jotunn.Logger.LogInfo("[Avalor][stats] now tracking labyrinth " + Describe(exitId)
                    + " - per-maze counters reset.");
            }
        }

        // ---- export ------------------------------------------------------

        /// <summary>
        /// Writes altetec_avalor_labyrinth.json under BepInEx/config/MistsofAvalor/.
        ///
        /// Atomic: stage to a .tmp sibling first, then move - readers never
        /// see a half-written file.
        /// </summary>
        internal static void WriteExport()
        {
            try
            {
                ZDOID exitId;
                Vector3 exitAt;
                // The exit's ZDOID serves as the identity of the current labyrinth instance.
                bool hasMaze = AvalorMobDirector.TryFindExit(out exitAt, out exitId);
                // Passing None when no maze is found resets the per-maze counters when the maze
                // goes away, and they reset again when a new one appears.
                RollIfMazeChanged(hasMaze ? exitId : ZDOID.None);

                // One timestamp for the whole file, taken once.
                string now = Now();

                StringBuilder sb = new StringBuilder(4096);
                sb.Append("{\n");
                sb.Append("  \"generated_at\": ").Append(Str(now)).Append(",\n");
                sb.Append("  \"source\": ").Append(Str("MistsOfAvalor 1.0.5")).Append(",\n");
                sb.Append("  \"schema_version\": 1,\n");
                string worldName = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
                // A missing or empty world name is written as the JSON literal null, not as an
                // empty string.
                sb.Append("  \"world\": ").Append(string.IsNullOrEmpty(worldName) ? "null" : Str(worldName)).Append(",\n");
                // The cast prints a whole number: 60f becomes "60" rather than a decimal.
                sb.Append("  \"intervals\": { \"write_seconds\": ").Append(Num((long)WriteInterval)).Append(" },\n");

                // This maze, not the server. Null when no maze exists yet.
                sb.Append("  \"current_maze\": ");
                if (!hasMaze)
                {
                    sb.Append("null,\n");
                }
                else
                {
                    int mazeMobs, mazePlayers;
                    // This counts every character inside the sky maze region, independent of
                    // exitId.
                    CountSkyRegion(out mazeMobs, out mazePlayers);
                    sb.Append("{\n");
                    sb.Append("    \"generated_at\": ").Append(Str(now)).Append(",\n");
                    sb.Append("    \"instance_id\": ").Append(Str(Describe(exitId))).Append(",\n");
                    sb.Append("    \"started_at\": ").Append(s_mazeStartedAt == null ? "null" : Str(s_mazeStartedAt)).Append(",\n");
                    sb.Append("    \"mobs_alive\": ").Append(Num(mazeMobs)).Append(",\n");
                    sb.Append("    \"players_inside\": ").Append(Num(mazePlayers)).Append(",\n");
                    sb.Append("    \"deaths_in_maze\": ").Append(Num(s_mazeDeaths)).Append(",\n");
                    sb.Append("    \"times_cleared\": ").Append(Num(s_mazeCleared)).Append(",\n");
                    sb.Append("    \"warden_alive\": ").Append(AvalorMobDirector.WardenAlive(exitId) ? "true" : "false").Append(",\n");
                    // This is the last property of the object, so there is no trailing comma.
                    sb.Append("    \"wardens_killed_here\": ").Append(Num(s_mazeWardensKilled)).Append("\n");
                    sb.Append("  },\n");
                }

                sb.Append("  \"totals\": {\n");
                sb.Append("    \"mazes_cleared\": ").Append(Num(s_totalMazesCleared)).Append(",\n");
                sb.Append("    \"deaths_in_maze\": ").Append(Num(s_totalDeathsInMaze)).Append(",\n");
                sb.Append("    \"wardens_killed\": ").Append(Num(s_totalWardensKilled)).Append("\n");
                sb.Append("  },\n");

                sb.Append("  \"players\": ");
                // Writes either {} or an object that closes at the two-space indent, so the caller
                // only adds the separator.
                AppendPlayers(sb);
                sb.Append(",\n");

                sb.Append("  \"defeated_players\": ");
                AppendCounts(sb, s_defeatedPlayers);
                sb.Append("\n}\n");

                string path = Path.Combine(Dir(), ExportFileName);
                // Runs before the write but does anything only on the first call of the process.
                RemoveLegacyExport();
                string tmp = path + ".tmp";
                // UTF8Encoding(false) leaves out the byte order mark, so the file starts directly
                // with '{'.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                // File.Move throws when the target exists, so the previous export is deleted
                // first.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tmp, path);

                if (Dbg)
                {
                    Jotunn.Logger.LogInfo("[Avalor][stats] wrote " + path);
                }
            }
            catch (Exception ex)
            {
                // The next run re-attempts, so a transient failure self-heals.
                Jotunn.Logger.LogWarning("[Avalor][FAIL] could not write the AlteTec export - "
                    + "the bot will report this server's data as stale until it succeeds. "
                    + "Nothing in the game is affected. Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the export under its old name in the config root, at most once per process.
        /// </summary>
        private static void RemoveLegacyExport()
        {
            if (s_legacyChecked)
            {
                return;
            }
            // The flag is set before the attempt, so a delete that throws is not retried on later
            // writes.
            s_legacyChecked = true;
            try
            {
                string legacy = Path.Combine(BepInEx.Paths.ConfigPath, LegacyExportFileName);
                if (!File.Exists(legacy))
                {
                    return;
                }
                File.Delete(legacy);
                Jotunn.Logger.LogInfo("[Avalor][stats] removed the old export at " + legacy
                    + " - it has been renamed to " + ExportFileName + ", and leaving both would "
                    + "have given AlteTec a second copy of this server that never updates again.");
            }
            catch
            {
                // Cosmetic: a failed delete is not worth logging.
            }
        }

        /// <summary>
        /// Splits the characters inside the sky maze region into players and everything else. Any
        /// non-player character, whatever its kind, counts as a mob.
        /// </summary>
        private static void CountSkyRegion(out int mobs, out int players)
        {
            mobs = 0;
            players = 0;
            if (ZNet.instance == null)
            {
                return;
            }
            // The hash of the prefab name is compared with each ZDO's prefab hash to recognise
            // player characters.
            int playerPrefab = StringExtensionMethods.GetStableHashCode("Player");
            foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
            {
                if (zdo == null || !AvalorRegion.InSkyMaze(zdo.GetPosition()))
                {
                    continue;
                }
                if (zdo.GetPrefab() == playerPrefab)
                {
                    players++;
                }
                else
                {
                    mobs++;
                }
            }
        }

        // ---- persistence -------------------------------------------------
        //
        // These counters survive restarts, one file per world. Deleting the
        // file resets them.

        internal static void Load()
        {
            // Replaces the lifetime totals, player rows and killer tallies with the current
            // world's store. One unreadable line is skipped instead of failing the whole load.
            try
            {
                string path = StorePath();
                // Cleared before the file is looked for, so the file (or, with none, a fresh ledger)
                // replaces the in-memory lifetime data of an earlier world instead of merging with it.
                // The per-maze counters are left untouched.
                s_players.Clear();
                s_defeatedPlayers.Clear();
                s_totalMazesCleared = s_totalDeathsInMaze = s_totalWardensKilled = 0;
                if (!File.Exists(path))
                {
                    Jotunn.Logger.LogInfo("[Avalor][stats] no stats store yet - starting a fresh "
                        + "ledger. This is normal on a server that has not run 0.2.0 before.");
                    return;
                }

                // Counts only lines that threw while parsing. Lines with an unknown tag or too few
                // fields are passed over without being counted.
                int skipped = 0;
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    // Skips blank lines and the '#' header line that Save writes.
                    if (string.IsNullOrEmpty(raw) || raw[0] == '#')
                    {
                        continue;
                    }
                    // Records are a tag followed by tab-separated fields: "T name value", "P id
                    // name cleared deaths", or "K killer count".
                    string[] f = raw.Split('\t');
                    try
                    {
                        // f[0] always exists because Split returns at least one element; the
                        // length check guards the fields that follow.
                        if (f[0] == "T" && f.Length >= 3)
                        {
                            int v = int.Parse(f[2], CultureInfo.InvariantCulture);
                            if (f[1] == "mazes_cleared")
                            {
                                s_totalMazesCleared = v;
                            }
                            else if (f[1] == "deaths_in_maze")
                            {
                                s_totalDeathsInMaze = v;
                            }
                            else if (f[1] == "wardens_killed")
                            {
                                s_totalWardensKilled = v;
                            }
                        }
                        else if (f[0] == "P" && f.Length >= 5)
                        {
                            // If an id appears on two lines, the later line wins. The same holds
                            // for K lines.
                            s_players[long.Parse(f[1], CultureInfo.InvariantCulture)] = new PlayerRow
                            {
                                Name = f[2],
                                MazesCleared = int.Parse(f[3], CultureInfo.InvariantCulture),
                                DeathsInMaze = int.Parse(f[4], CultureInfo.InvariantCulture)
                            };
                        }
                        else if (f[0] == "K" && f.Length >= 3)
                        {
                            s_defeatedPlayers[f[1]] = int.Parse(f[2], CultureInfo.InvariantCulture);
                        }
                    }
                    catch
                    {
                        skipped++;
                        // One bad line must not cost the other counters.
                    }
                }
                if (skipped > 0)
                {
                    Jotunn.Logger.LogWarning("[Avalor][FAIL] the stats store had " + skipped
                        + " unreadable line(s) - they " + "were skipped and everything else was kept. "
                        + "The affected counters may read low.");
                }
                Jotunn.Logger.LogInfo("[Avalor][stats] ledger loaded: " + string.Format(
                    "{0} maze clear(s), ", s_totalMazesCleared)
                    + string.Format("{0} death(s) in the labyrinth, {1} ",
                        s_totalDeathsInMaze, s_totalWardensKilled)
                    + string.Format("Warden(s) killed, {0} player(s) on record.", s_players.Count));
            }
            catch (Exception ex)
            {
                // An error here comes after the Clear calls, so the session runs on zeroed
                // lifetime totals.
                Jotunn.Logger.LogWarning("[Avalor][FAIL] could not read the stats store - lifetime "
                    + "totals start from zero this session and will be overwritten on the next "
                    + "save. Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the lifetime data only when something was recorded since the last successful
        /// save. Load itself does not mark the data dirty.
        /// </summary>
        internal static void Save()
        {
            if (!s_dirty)
            {
                return;
            }
            // First failure stops further attempts: a save that cannot land
            // should cost one log line, not one per minute.
            if (s_storeFailed)
            {
                return;
            }
            try
            {
                StringBuilder sb = new StringBuilder(2048);
                sb.Append("# Mists of Avalor stats store v1 - lifetime counters. Deleting this resets them.\n");
                sb.Append("T\tmazes_cleared\t").Append(Num(s_totalMazesCleared)).Append('\n');
                sb.Append("T\tdeaths_in_maze\t").Append(Num(s_totalDeathsInMaze)).Append('\n');
                sb.Append("T\twardens_killed\t").Append(Num(s_totalWardensKilled)).Append('\n');
                foreach (KeyValuePair<long, PlayerRow> kv in s_players)
                {
                    // Names pass through Tsv so the record keeps exactly five fields: a name
                    // "a\tb" is stored as "a b".
                    sb.Append("P\t").Append(Num(kv.Key)).Append('\t').Append(Tsv(kv.Value.Name)).Append('\t')
                      .Append(Num(kv.Value.MazesCleared)).Append('\t').Append(Num(kv.Value.DeathsInMaze)).Append('\n');
                }
                foreach (KeyValuePair<string, int> kv in s_defeatedPlayers)
                {
                    sb.Append("K\t").Append(Tsv(kv.Key)).Append('\t').Append(Num(kv.Value)).Append('\n');
                }
                string path = StorePath();
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tmp, path);
                // Cleared only after the move succeeds, so a failed write leaves the data dirty.
                s_dirty = false;
            }
            catch (Exception ex)
            {
                s_storeFailed = true;
                Jotunn.Logger.LogWarning("[Avalor][FAIL] could not save the stats store - lifetime "
                    + "totals will reset when this server restarts. Counting continues normally "
                    + "for this session, and no further attempts will be made. Reason: " + ex.Message);
            }
        }

        // One file per world; with no world name the store falls back to an
        // unnamed file. The last world name seen is kept for the final save, which runs after the
        // network instance is gone.
        private static string StorePath()
        {
            // The assignment inside the conditional refreshes the cached world name whenever the
            // network instance exists.
            string name = ZNet.instance != null ? (s_worldName = ZNet.instance.GetWorldName()) : s_worldName;
            if (string.IsNullOrEmpty(name))
            {
                return Path.Combine(Dir(), "avalor_stats_store.tsv");
            }
            StringBuilder safe = new StringBuilder(name.Length);
            foreach (char ch in name)
            {
                // Characters the platform forbids in file names become '_', so a world "a/b" is
                // stored as avalor_stats_store_a_b.tsv.
                safe.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0 ? '_' : ch);
            }
            return Path.Combine(Dir(), "avalor_stats_store_" + safe + ".tsv");
        }

        /// <summary>
        /// Builds the folder path once and caches it. CreateDirectory does nothing if the folder
        /// already exists.
        /// </summary>
        private static string Dir()
        {
            if (_dir != null)
            {
                return _dir;
            }
            _dir = Path.Combine(BepInEx.Paths.ConfigPath, FolderName);
            Directory.CreateDirectory(_dir);
            return _dir;
        }

        // ---- formatting helpers ------------------------------------------
        // Hand-rolled rather than pulled from a JSON library: the shape is
        // fixed and only a few fields deep.

        private static string Now()
        {
            // UTC in ISO 8601 form with a literal Z, and with the invariant culture so the digits
            // and separators do not depend on the host locale.
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        // long: player ids are 64-bit and must keep their sign.
        private static string Num(long n)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }

        private static string Describe(ZDOID id)
        {
            // Formats the id as "user:id", for example "12:345"; ZDOID.None gives "none".
            return id.IsNone() ? "none" : id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
        }

        // TSV-safe: tabs and line breaks inside a value would split the
        // record.
        private static string Tsv(string s)
        {
            // A null or empty value becomes an empty field.
            return string.IsNullOrEmpty(s) ? "" : s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        // Minimal JSON string escaping - quotes, backslashes and control
        // characters.
        private static string Str(string s)
        {
            // A null string becomes the unquoted JSON literal null.
            if (s == null)
            {
                return "null";
            }
            StringBuilder b = new StringBuilder(s.Length + 8);
            b.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    // Every remaining control character leaves here as \uXXXX.
                    default:
                        if (c < ' ')
                        {
                            b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            b.Append(c);
                        }
                        break;
                }
            }
            b.Append('"');
            return b.ToString();
        }

        /// <summary>
        /// Player ids become JSON object keys, which must be strings, so -42 is written as "-42".
        /// </summary>
        private static void AppendPlayers(StringBuilder sb)
        {
            if (s_players.Count == 0)
            {
                sb.Append("{}");
                return;
            }
            sb.Append("{\n");
            int n = 0;
            foreach (KeyValuePair<long, PlayerRow> kv in s_players)
            {
                sb.Append("    ").Append(Str(Num(kv.Key)))
                  .Append(": { \"name\": ").Append(Str(kv.Value.Name))
                  .Append(", \"mazes_cleared\": ").Append(Num(kv.Value.MazesCleared))
                  .Append(", \"deaths_in_maze\": ").Append(Num(kv.Value.DeathsInMaze))
                  .Append(" }");
                // The pre-increment puts commas between entries only: with three players, the
                // first two lines end in a comma and the third does not.
                sb.Append(++n < s_players.Count ? ",\n" : "\n");
            }
            sb.Append("  }");
        }

        /// <summary>
        /// Writes each count under its escaped key, using the same comma rule as AppendPlayers.
        /// </summary>
        private static void AppendCounts(StringBuilder sb, Dictionary<string, int> counts)
        {
            if (counts.Count == 0)
            {
                sb.Append("{}");
                return;
            }
            sb.Append("{\n");
            int n = 0;
            foreach (KeyValuePair<string, int> kv in counts)
            {
                sb.Append("    ").Append(Str(kv.Key)).Append(": ").Append(Num(kv.Value));
                sb.Append(++n < counts.Count ? ",\n" : "\n");
            }
            sb.Append("  }");
        }
    }

    /// <summary>
    /// Drives AvalorStats' periodic export and save. Server only.
    /// </summary>
    internal class AvalorStatsDriver : MonoBehaviour
    {
        /// <summary>
        /// Marks that this session has loaded and started writing. It returns to false when the
        /// world closes, so the next world runs Load again.
        /// </summary>
        private bool m_started;

        /// <summary>
        /// Polls each frame until a server world is running, then starts the session once, and
        /// winds it down when the world goes away.
        /// </summary>
        private void Update()
        {
            // Game left or world closed: allow a clean re-start next time one
            // is entered, and flush whatever this session accumulated.
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                // Only a session that actually started flushes, so a client leaving a game never
                // calls Save.
                if (m_started)
                {
                    m_started = false;
                    // Stops WriteForever so no export runs against a world that no longer exists.
                    StopAllCoroutines();
                    AvalorStats.Save();
                }
                return;
            }

            if (m_started)
            {
                return;
            }

            // Once per game session, and only on the server.
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            m_started = true;

            // Loaded before the coroutine starts, so the first export already includes the stored
            // lifetime totals.
            AvalorStats.Load();

            StartCoroutine(WriteForever());
        }

        /// <summary>
        /// Exports straight away, then exports and saves every WriteInterval seconds until
        /// StopAllCoroutines ends it.
        /// </summary>
        private System.Collections.IEnumerator WriteForever()
        {
            // One write as soon as the coroutine runs.
            AvalorStats.WriteExport();

            while (true)
            {
                yield return new WaitForSeconds(AvalorStats.WriteInterval);

                AvalorStats.WriteExport();
                // Save runs after the export and writes only when something was recorded since the
                // last save.
                AvalorStats.Save();
            }
        }

        // Checkpoint before the host process goes.
        private void OnApplicationQuit()
        {
            // Handles a quit that skips the Update path, which would otherwise flush when ZNet
            // goes away. When nothing is dirty, or an earlier save failed, this does nothing.
            AvalorStats.Save();
        }
    }
}
