/*
 * Runs the plug-in against a simulated arena and checks what reaches the console, the mod's log or
 * the config file. The constructor resets the static Arena and ModConfig state and captures
 * Console output for each test. Other tests run RunExample in a folder from NewGameFolder to check
 * loading, config rewriting and crash recovery, or call NativeCode, PingPatches and ModLog
 * directly.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;
using SpellBrigadeMousePing;
using SpellBrigadeMousePing.Game;
using Xunit;
using static Tests.PluginFixture;

namespace Tests;

/// <summary>
/// xUnit runs tests in one collection one after another with one shared PluginFixture, which
/// matters because config, arena and Console.Out are process-wide.
/// </summary>
[Collection("Plugin")]
public sealed class JobTests
{
    private readonly StringWriter _console = new StringWriter();

    /// <summary>
    /// Every value is set back because earlier tests change these static settings, such as a radius
    /// of 50 or Enabled off.
    /// </summary>
    public JobTests(PluginFixture _)
    {
        Arena.Load();
        ModConfig.Enabled.Value = true;
        ModConfig.SnapToObjects.Value = true;
        ModConfig.SnapRadius.Value = 2.5f;
        ModConfig.LogPings.Value = false;
        Console.SetOut(_console);
    }

    /// <summary>Plays the commands and returns the pings the game sent.</summary>
    private string[] Play(params string[] commands)
    {
        foreach (string command in commands) Player.Do(command);
        // Reads the whole capture since the constructor, so a later call in the same test also
        // returns the earlier pings, which the snapping and self-ping tests list.
        return _console.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("ping ")).ToArray();
    }

    [Fact]
    public void Load_writes_log_and_config_and_patches_both_methods_unless_disabled()
    {
        string game = NewGameFolder();
        string output = RunExample(game, "quit");
        Assert.Contains("Patched SmartPingManager.PingLocationRpc [native 0x", output);
        Assert.Contains("Patched SmartPingManager.SmartPing [native 0x", output);
        Assert.Contains("SpellBrigadeMousePing 0.2.1 loaded.", output);
        Assert.Contains("STEP  Load: done", File.ReadAllText(Path.Combine(game, "BepInEx", "SpellBrigadeMousePing.log")));
        string configPath = Path.Combine(game, "BepInEx", "config", Plugin.Guid + ".cfg");
        string config = File.ReadAllText(configPath);
        foreach (string line in new[] { "[General]", "Enabled = true", "SnapToObjects = true", "SnapRadius = 2.5", "[Debug]", "LogPings = false" })
            Assert.Contains(line, config);

        // Editing the file and starting again checks that saved values are read back: with Enabled
        // off nothing is patched, and 50 is written back as 10.
        File.WriteAllText(configPath, config.Replace("Enabled = true", "Enabled = false").Replace("SnapRadius = 2.5", "SnapRadius = 50"));
        output = RunExample(game, "quit");
        Assert.Contains("General.Enabled is off", output);
        Assert.DoesNotContain("Patched", output);
        Assert.Contains("SnapRadius = 10", File.ReadAllText(configPath));
    }

    [Fact]
    public void Quick_ping_lands_where_the_cursor_meets_the_ground()
    {
        Assert.Equal(new[] { "ping at (0.0, 0.0, 11.6)", "ping at (12.2, 0.0, 0.0)" },
            Play("mouse 960 800", "ping", "mouse 1500 540", "ping"));
    }

    [Fact]
    public void Ping_snaps_to_the_nearest_pingable_object_within_the_clamped_radius()
    {
        ModConfig.SnapRadius.Value = 50f;
        // The radius of 50 is held at 10: from the cursor point at x 12.2, far at 23 is 10.8 away
        // and misses, while near at 21.5 is 9.3 away and is picked.
        Play("spawn far 23 0", "mouse 1500 540", "ping", "spawn near 21.5 0", "ping");
        Arena.Load();
        ModConfig.SnapRadius.Value = 2.5f;
        // With a radius of 2.5 the potion about 1.02 away is expected even though the scenery rock
        // is just as close, and the magnet is 1.8 away; with snapping off the cursor gives a plain
        // location again.
        Play("spawn potion 12 1", "scenery rock 12 -1", "spawn magnet 14 0", "mouse 1500 540", "ping");
        ModConfig.SnapToObjects.Value = false;
        Assert.Equal(new[] { "ping at (12.2, 0.0, 0.0)", "ping on near", "ping on potion", "ping at (12.2, 0.0, 0.0)" },
            Play("ping"));
    }

    [Fact]
    public void Game_pings_itself_once_the_cursor_is_hidden_past_the_grace_or_the_mod_is_switched_off()
    {
        // In the expected list, the first ping still uses the cursor, the one after wait 1 is the
        // game's own at the origin, the next is on the spawned potion, and with the mod off the
        // potion is pinged despite the moved cursor.
        Play("mouse 1500 540", "keys", "ping", "wait 1", "ping", "spawn potion 3 0", "ping", "mouse 1500 540");
        ModConfig.Enabled.Value = false;
        Assert.Equal(new[] { "ping at (12.2, 0.0, 0.0)", "ping at (0.0, 0.0, 0.0)", "ping on potion", "ping on potion" },
            Play("ping"));
    }

    [Fact]
    public void LogPings_writes_one_line_per_ping_with_what_was_near_the_cursor()
    {
        ModConfig.LogPings.Value = true;
        Play("scenery rock 12 -1", "spawn potion 12 1", "mouse 1500 540", "ping");
        // The line must appear exactly once on the console and also in the mod's log, listing each
        // object near the cursor before the chosen one.
        const string line = @"Ping \d+: object 'potion' near the cursor \(12\.2, 0\.0, 0\.0\).*near cursor: rock, potion -> potion";
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(_console.ToString(), line));
        Assert.Matches(line, File.ReadAllText(ModLog.FilePath));
    }

    [Fact]
    public void Next_frame_restores_the_range_when_SmartPings_postfix_did_not_run()
    {
        Play("mouse 1500 540");
        // The prefix is private, so reflection calls it alone; it drops the range to 0.001, and
        // with no postfix the next frame must put back 5.
        typeof(PingPatches).GetMethod("SmartPingPrefix", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, new object[] { Arena.Manager });
        Assert.Equal(0.001f, Arena.Manager.range);
        Arena.Frame();
        Assert.Equal(5f, Arena.Manager.range);
    }

    [Fact]
    public void A_start_after_a_crash_reports_the_last_step_and_keeps_the_old_log()
    {
        string game = NewGameFolder();
        string log = Path.Combine(game, "BepInEx", "SpellBrigadeMousePing.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        File.WriteAllText(log, "a log with no steps\n");
        // This run ends without quit, so the next start must report its last step and keep that
        // log as the .prev.log.
        RunExample(game, "mouse 1500 540", "ping");
        Assert.DoesNotContain("did not exit cleanly", File.ReadAllText(log));

        RunExample(game, "quit");
        Assert.Contains("Previous session did not exit cleanly; its last step was: first cursor OverlapSphere + game ping filters",
            File.ReadAllText(log));
        Assert.Contains("STEP  first PingLocationRpc redirect", File.ReadAllText(Path.Combine(game, "BepInEx", "SpellBrigadeMousePing.prev.log")));
        Assert.EndsWith("STEP  clean exit", File.ReadAllText(log).TrimEnd());

        RunExample(game, "quit");
        Assert.DoesNotContain("did not exit cleanly", File.ReadAllText(log));
    }

    /// <summary>Methods with native method infos made the way the game makes its own.</summary>
    private static class Generated
    {
        /// <summary>
        /// Each NativeMethodInfoPtr_Name_0 field pairs with the method of that name, as in
        /// Il2CppInterop's generated classes: Abstract is flagged abstract, Inside starts 4 bytes
        /// into SmartPing's code, Leaf points at newly allocated memory, Twin shares SmartPing's
        /// address, and NotGenerated has none.
        /// </summary>
        private static readonly IntPtr SmartPingCode = NativeCode.Pointer(typeof(SmartPingManager).GetMethod("SmartPing")!);
        private static readonly IntPtr NativeMethodInfoPtr_Abstract_0 = Il2CppMethodInfo.Make(SmartPingCode, Il2CppMethodFlags.METHOD_ATTRIBUTE_ABSTRACT);
        private static readonly IntPtr NativeMethodInfoPtr_Inside_0 = Il2CppMethodInfo.Make(SmartPingCode + 4, 0);
        private static readonly IntPtr NativeMethodInfoPtr_Leaf_0 = Il2CppMethodInfo.Make(Marshal.AllocHGlobal(32), 0);
        private static readonly IntPtr NativeMethodInfoPtr_Twin_0 = Il2CppMethodInfo.Make(SmartPingCode, 0);

        public static void Abstract() { }
        public static void Inside() { }
        public static void Leaf() { }
        public static void Twin() { }
        public static void NotGenerated() { }
    }

    [Fact]
    public void NativeCode_refuses_unsafe_methods_and_Install_then_patches_nothing()
    {
        foreach (var (name, why) in new[] { ("NotGenerated", "not a generated interop method"), ("Abstract", "abstract"),
                     ("Inside", "is not the start of a function"), ("Leaf", "leaf function"),
                     ("Twin", "is shared with SmartPingManager.SmartPing") })
        {
            Assert.False(NativeCode.CanPatch(typeof(Generated).GetMethod(name)!, name, out string refusal));
            Assert.Contains(why, refusal);
        }

        PingPatches.Install();
        Assert.Contains("Refusing to patch SmartPingManager.SmartPing (native code 0x", _console.ToString());
        Assert.DoesNotContain("Patched", _console.ToString());
    }

    [Fact]
    public void ErrorThrottled_skips_within_its_window_and_logs_again_after_it()
    {
        var boom = new InvalidOperationException("boom");
        // Times 3.0, 12.9 and 13.0 should log twice: a gap of 9.9 is skipped and a gap of exactly
        // 10.0 logs again.
        ModLog.ErrorThrottled("test", boom, 3.0f);
        ModLog.ErrorThrottled("test", boom, 12.9f);
        ModLog.ErrorThrottled("test", boom, 13.0f);
        Assert.Equal(2, _console.ToString().Split("[test] InvalidOperationException: boom").Length - 1);
    }
}
