// The host: BepInEx creates and loads the plug-in, the game loads its arena, and the player
// types one command a line. The game's folder is the current directory.
using System.Globalization;
using SpellBrigadeMousePing;
using UnityEngine;
using UnityEngine.InputSystem;

new Plugin().Load();
Arena.Load();
for (string? line; (line = Console.ReadLine()) != null;)
{
    if (line.Trim() == "quit") { Arena.Quit(); return 0; }
    Player.Do(line);
}
// Input ended without quit: the process ends as a crash would, with no OnApplicationQuit.
return 1;

/// <summary>The player's commands, each taking one frame (wait: 60 a second).</summary>
public static class Player
{
    public static void Do(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int frames = 1;
        switch (w.FirstOrDefault())
        {
            case "spawn":
            case "scenery":
                Arena.Box(w[1], Number(w[2]), Number(w[3]), pingable: w[0] == "spawn");
                break;
            case "mouse":
                Mouse.current!.WarpCursorPosition(new Vector2(Number(w[1]), Number(w[2])));
                Arena.CursorService.inputActivityDetector.mouseUsedLast = true;
                break;
            case "keys":
                Arena.CursorService.inputActivityDetector.mouseUsedLast = false;
                break;
            case "wait":
                frames = (int)MathF.Round(Number(w[1]) * 60f);
                break;
            case "ping":
                Arena.Manager.SmartPing();
                break;
            case null:
                return;
            default:
                Console.WriteLine("Commands: spawn NAME X Z, scenery NAME X Z, mouse X Y, keys, wait SECONDS, ping, quit");
                return;
        }
        for (int i = 0; i < frames; i++) Arena.Frame();
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}
