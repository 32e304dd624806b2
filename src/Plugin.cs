/*
 * Load starts the log first so every later step is recorded. It then binds the config and creates
 * the Harmony instance that PingPatches.Install patches through, and it installs the patches only
 * when Enabled is on.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using SpellBrigadeMousePing.Game;

namespace SpellBrigadeMousePing;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "com.zalrifen.spellbrigademouseping";
    public const string Name = "SpellBrigadeMousePing";
    public const string Version = "0.2.1";

    internal static Harmony Harmony { get; private set; } = null!;

    public override void Load()
    {
        ModLog.Init(Log);

        ModLog.Step("Load: config");
        ModConfig.Init(Config);

        Harmony = new Harmony(Guid);

        ModLog.Step("Load: registering PingRunner");
        // Added even when pings are off, so the per-frame cursor tracking still runs.
        AddComponent<PingRunner>();

        if (ModConfig.Enabled.Value)
        {
            PingPatches.Install();
        }
        else
        {
            ModLog.Info("General.Enabled is off: no patches, pings stay as the game makes them.");
        }

        ModLog.Step("Load: done");
        ModLog.Info($"{Name} {Version} loaded.");
    }
}
