/*
 * Binds four BepInEx config entries and keeps them in static fields that the patches read at each
 * ping. The fields stay null until Init runs, which Plugin.Load does right after the log starts.
 */
using BepInEx.Configuration;

namespace SpellBrigadeMousePing;

/// <summary>Things you can change without recompiling. All read at call time, so editing the
/// config file takes effect the next time you ping.</summary>
internal static class ModConfig
{
    public static ConfigEntry<bool> Enabled = null!;
    public static ConfigEntry<bool> SnapToObjects = null!;
    public static ConfigEntry<float> SnapRadius = null!;
    public static ConfigEntry<bool> LogPings = null!;

    public static void Init(ConfigFile cfg)
    {
        // Load reads this once to decide whether to patch, and SmartPingPrefix reads it at each
        // ping, so switching it on mid-session does nothing without patches.
        Enabled = cfg.Bind("General", "Enabled", true,
            "Quick pings (middle mouse / V) land at the mouse cursor instead of around your wizard. " +
            "Read at every ping; if it is off when the game starts, the mod doesn't patch anything.");
        SnapToObjects = cfg.Bind("General", "SnapToObjects", true,
            "Ping the nearest pingable thing (potion, magnet, objective, revive zone...) near the cursor instead of the bare spot.");
        // The range keeps the OverlapSphere radius small. NearestPick compares squared ground
        // distances, so 2.5 becomes 6.25.
        SnapRadius = cfg.Bind("General", "SnapRadius", 2.5f,
            new ConfigDescription("How close to the cursor (game units) something must be to snap the ping to it.",
                new AcceptableValueRange<float>(0.1f, 10f)));
        LogPings = cfg.Bind("Debug", "LogPings", false,
            "Write one line per ping (cursor state, chosen target, what was near the cursor) to BepInEx/SpellBrigadeMousePing.log.");
    }
}
