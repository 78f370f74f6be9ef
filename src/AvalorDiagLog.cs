using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace MistsofAvalor
{
    // The same Avalor lines the game writes to LogOutput.log, into a file of their own that a relaunch does not
    // overwrite. Append-only UTF-8, locked per line, with one backup once the file passes 8 MiB at startup.
    // Falls back to the BepInEx root when the config folder cannot be created.
    internal static class AvalorDiagLog
    {
        private const string FolderName = "MistsofAvalor";
        private const string FileName = "Avalor_diag.log";
        /// <summary>
        /// 8 MiB is 8,388,608 bytes. The size is checked only at Init, so one session can grow the
        /// file past it.
        /// </summary>
        private const long MaxBytes = 8L * 1024 * 1024;

        private static readonly object _gate = new object();
        private static string _path;
        private static bool _failed;

        public static void Init(string pluginVersion)
        {
            try
            {
                _path = ResolvePath();
                FileInfo existing = new FileInfo(_path);
                if (existing.Exists && existing.Length > MaxBytes)
                {
                    // Only one backup is kept. The old .1 is deleted first because File.Move
                    // throws when the destination exists.
                    string older = _path + ".1";
                    if (File.Exists(older)) { File.Delete(older); }
                    File.Move(_path, older);
                }
                File.AppendAllText(_path,
                    Environment.NewLine +
                    "================================================================" + Environment.NewLine +
                    "  Mists of Avalor v" + pluginVersion + "  -  session started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
                    "  profile: " + ProfileName() + Environment.NewLine +
                    "================================================================" + Environment.NewLine,
                    System.Text.Encoding.UTF8);

                // The sink is added only after the header was written, so a failed Init never has
                // a listener.
                Logger.Listeners.Add(new Sink());
                Jotunn.Logger.LogInfo("[Avalor] diagnostics are also being appended to " + _path +
                     " - that file survives a relaunch, unlike LogOutput.log.");
            }
            catch (Exception e)
            {
                _failed = true;
                Jotunn.Logger.LogWarning("[Avalor][FAIL] could not open the persistent diagnostic log, so this " +
                                "session will only be recorded in LogOutput.log (which the next launch will overwrite): " + e.Message);
            }
        }

        // <config>/MistsofAvalor/Avalor_diag.log, or the BepInEx root when that folder cannot be created.
        private static string ResolvePath()
        {
            try
            {
                string folder = Path.Combine(Paths.ConfigPath, FolderName);
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, FileName);
            }
            catch
            {
                return Path.Combine(Paths.BepInExRootPath, FileName);
            }
        }

        // The folder that holds the BepInEx root, for the header.
        private static string ProfileName()
        {
            try
            {
                DirectoryInfo profile = Directory.GetParent(Paths.BepInExRootPath);
                return profile != null ? profile.Name + "  (" + profile.FullName + ")" : Paths.BepInExRootPath;
            }
            catch { return "unknown"; }
        }

        private static void Write(string line)
        {
            // After the first failed write the file is dropped for the rest of the session.
            // Nothing is logged about it, since that line would come back through this sink.
            if (_failed || _path == null) { return; }
            try
            {
                // Log events can arrive from more than one thread. The lock keeps each line whole
                // and lines in order.
                lock (_gate)
                {
                    // The file is opened and closed for every line, so no handle is held and each
                    // line is on disk once written.
                    File.AppendAllText(_path, string.Format("{0:HH:mm:ss}  {1}{2}", DateTime.Now, line, Environment.NewLine),
                                       System.Text.Encoding.UTF8);
                }
            }
            catch { _failed = true; /* disk went away: library calls are guarded, never crash them */ }
        }

        // Only log events whose text mentions Avalor are written.
        private sealed class Sink : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs args)
            {
                if (args == null || args.Data == null) { return; }
                string body = args.Data.ToString();
                // The match ignores case and looks anywhere in the text, so any line mentioning
                // Avalor is copied, not only "[Avalor]" lines.
                if (body.IndexOf("Avalor", StringComparison.OrdinalIgnoreCase) < 0) { return; }
                Write(string.Format("[{0}] {1}", args.Level, body));
            }

            /// <summary>
            /// Nothing to release: no file handle is held between writes.
            /// </summary>
            public void Dispose() { }
        }
    }
}
