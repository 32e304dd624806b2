using System.Diagnostics;
using BepInEx;
using SpellBrigadeMousePing;
using Xunit;

namespace Tests;

/// <summary>Loads the plug-in once: its Harmony patches hold for the whole process.</summary>
public sealed class PluginFixture
{
    public PluginFixture()
    {
        Paths.BepInExRootPath = Path.Combine(NewGameFolder(), "BepInEx");
        new Plugin().Load();
    }

    public static string NewGameFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mouseping-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Starts the example in a game folder, types the lines, and returns what it printed.</summary>
    public static string RunExample(string gameFolder, params string[] lines)
    {
        var start = new ProcessStartInfo("dotnet", typeof(Player).Assembly.Location)
        { WorkingDirectory = gameFolder, RedirectStandardInput = true, RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        foreach (string line in lines) process.StandardInput.WriteLine(line);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }
