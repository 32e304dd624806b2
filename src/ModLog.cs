using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace SpellBrigadeMousePing;

/// <summary>Logging helpers. A GUI crash kills the console window too and the BepInEx log is
/// rewritten at the next launch, so anything that must survive a crash also goes to its own file,
/// flushed after every line.</summary>
internal static class ModLog
{
    private static ManualLogSource? _log;
    private static StreamWriter? _file;

    /// <summary>
    /// Keys for the *Once helpers are never removed, so each key logs at most once per session.
    /// StepOnce adds "step:" so its keys cannot collide with InfoOnce or WarnOnce keys.
    /// </summary>
    private static readonly HashSet<string> Once = new HashSet<string>();
    /// <summary>
    /// Maps each key to the time of its last logged exception, for ErrorThrottled.
    /// </summary>
    private static readonly Dictionary<string, float> Throttle = new Dictionary<string, float>();

    /// <summary>
    /// The step written on quit. A previous log whose last STEP line says anything else counts as a
    /// crash.
    /// </summary>
    public const string CleanExit = "clean exit";

    /// <summary>BepInEx/SpellBrigadeMousePing.log: rewritten at every launch. STEP lines and
    /// exceptions are flushed, so after a crash its tail shows how far the mod got.</summary>
    public static string FilePath => Path.Combine(Paths.BepInExRootPath, "SpellBrigadeMousePing.log");

    /// <summary>A copy of the previous session's log.</summary>
    public static string PreviousFilePath => Path.Combine(Paths.BepInExRootPath, "SpellBrigadeMousePing.prev.log");

    /// <summary>Last step of the previous session if it crashed, otherwise null.</summary>
    public static string? PreviousCrashStep { get; private set; }

    public static void Init(ManualLogSource log)
    {
        _log = log;

        // Look at the previous session before overwriting its file.
        try
        {
            // This has to run before the FileStream below is opened with FileMode.Create, which
            // empties the old log.
            if (File.Exists(FilePath))
            {
                File.Copy(FilePath, PreviousFilePath, overwrite: true);
                string? last = null;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    // ToFile writes "HH:mm:ss.fff STEP  msg": the level "STEP " plus the separator
                    // gives the 7-character marker " STEP  ". The last matching line wins.
                    int i = line.IndexOf(" STEP  ", StringComparison.Ordinal);
                    if (i >= 0) last = line[(i + 7)..].Trim();
                }
                // A log with no STEP lines at all reports no crash.
                if (last != null && last != CleanExit) PreviousCrashStep = last;
            }
        }
        catch (Exception ex) { log.LogWarning($"Could not read the previous {FilePath}: {ex.Message}"); }

        try
        {
            // FileShare.ReadWrite lets others open the file while the game runs. AutoFlush pushes
            // out every line so it survives a crash.
            _file = new StreamWriter(new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            { AutoFlush = true };
            _file.WriteLine($"{Plugin.Name} {Plugin.Version} log, started {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            if (PreviousCrashStep != null)
                _file.WriteLine($"Previous session did not exit cleanly; its last step was: {PreviousCrashStep} " +
                                $"(log kept as {Path.GetFileName(PreviousFilePath)})");
        }
        catch (Exception ex) { log.LogWarning($"Could not open {FilePath}: {ex.Message}"); }
    }

    public static void Info(string msg) { _log?.LogInfo(msg); ToFile("INFO ", msg); }
    public static void Warn(string msg) { _log?.LogWarning(msg); ToFile("WARN ", msg); }
    public static void Error(string msg) { _log?.LogError(msg); ToFile("ERROR", msg); }
    public static void Debug(string msg) { _log?.LogDebug(msg); ToFile("DEBUG", msg); }

    /// <summary>A milestone of what the mod does, written only to the file, so after a crash
    /// its tail shows how far the mod got.</summary>
    public static void Step(string msg) => ToFile("STEP ", msg);

    /// <summary>Like <see cref="Step"/>, once per key.</summary>
    public static void StepOnce(string key, string msg) { if (Once.Add("step:" + key)) Step(msg); }

    /// <summary>Like <see cref="Info"/>, once per key.</summary>
    public static void InfoOnce(string key, string msg) { if (Once.Add(key)) Info(msg); }

    /// <summary>Like <see cref="Warn"/>, once per key.</summary>
    public static void WarnOnce(string key, string msg) { if (Once.Add(key)) Warn(msg); }

    /// <summary>Logs at most one exception per key every <paramref name="seconds"/> seconds.</summary>
    public static void ErrorThrottled(string key, Exception ex, float now, float seconds = 10f)
    {
        // A key with no entry always logs. With 10 s: logged at 3.0, skipped at 12.9, logged again
        // at 13.0.
        if (Throttle.TryGetValue(key, out float last) && now - last < seconds) return;
        Throttle[key] = now;
        Error($"[{key}] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
    }

    private static void ToFile(string level, string msg)
    {
        // Before Init, or if the file could not be opened, Info/Warn/Error/Debug go only to
        // BepInEx and Step lines go nowhere.
        if (_file == null) return;
        try
        {
            // The lock serializes writes to the one StreamWriter. Failures are swallowed so
            // logging never throws into its caller.
            lock (_file) _file.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {msg}");
        }
        catch { }
    }
}
