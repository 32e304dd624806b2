// Stand-in for the game: the quick-ping manager with its own search and rpcs, the cursor
// service, and the arena scene with its frame loop. The rpcs print where the ping went.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;
using Unity.Netcode;
using UnityEngine;

public class SmartPingManager : MonoBehaviour
{
    private const ulong LocalClientId = 0;

    // The runtime's method infos, pointing at the compiled code in libGameAssembly.so.
    private static readonly IntPtr NativeMethodInfoPtr_SmartPing_Public_Void_0 = Compiled("SmartPing");
    private static readonly IntPtr NativeMethodInfoPtr_PingLocationRpc_Public_Void_UInt64_Vector3_0 = Compiled("PingLocationRpc");

    /// <summary>How far around the wizard a quick ping looks for something to ping.</summary>
    public float range;
    public GameObject? localPlayer;

    public GameObject? GetLocalPlayer() => localPlayer;

    /// <summary>The quick ping: the nearest pingable thing in range around the wizard, else the
    /// wizard's own spot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SmartPing()
    {
        var wizard = GetLocalPlayer();
        if (wizard == null) return;
        Vector3 at = wizard.transform.position;
        NetworkObject? best = null;
        float bestDistance = float.MaxValue;
        foreach (Collider c in Physics.OverlapSphere(at, range, ~0, QueryTriggerInteraction.Collide))
        {
            if (!__c.__9._SmartPing_b__19_0(c) || !__c.__9._SmartPing_b__19_1(c) || !__c.__9._SmartPing_b__19_2(c)) continue;
            NetworkObject? target = __c.__9._SmartPing_b__19_3(c);
            if (target == null || !__c.__9._SmartPing_b__19_4(target)) continue;
            float distance = Vector3.Distance(c.ClosestPointOnBounds(at), at);
            if (distance < bestDistance) { best = target; bestDistance = distance; }
        }
        if (best != null) PingRpc(LocalClientId, new NetworkObjectReference(best));
        else PingLocationRpc(LocalClientId, at);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PingRpc(ulong clientId, NetworkObjectReference target)
    {
        if (target.TryGet(out NetworkObject o)) Console.WriteLine($"ping on {o.name}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PingLocationRpc(ulong clientId, Vector3 position) =>
        Console.WriteLine($"ping at ({position.x:0.0}, {position.y:0.0}, {position.z:0.0})");

    private static IntPtr Compiled(string name) =>
        Il2CppMethodInfo.Make(NativeLibrary.GetExport(NativeLibrary.Load("GameAssembly", typeof(SmartPingManager).Assembly, null), name), 0);

    /// <summary>The compiler's class for SmartPing's lambdas: the filters of its search.</summary>
    public sealed class __c
    {
        public static __c __9 = new __c();

        public bool _SmartPing_b__19_0(Collider c) => c.enabled;
        public bool _SmartPing_b__19_1(Collider c) => c.gameObject.activeSelf;
        public bool _SmartPing_b__19_2(Collider c) => c.GetComponent<NetworkObject>() != null;
        public NetworkObject? _SmartPing_b__19_3(Collider c) => c.GetComponent<NetworkObject>();
        public bool _SmartPing_b__19_4(NetworkObject o) => o.enabled;
    }
}

public class InputActivityDetector
{
    /// <summary>Set while the player uses the mouse, cleared when they turn to the keyboard.</summary>
    public bool mouseUsedLast;

    public bool IsMouseInputActive() => mouseUsedLast;
}

/// <summary>Shows the OS cursor while the mouse is the active input.</summary>
public class CursorService : MonoBehaviour
{
    public InputActivityDetector inputActivityDetector = new InputActivityDetector();

    public void Update() => UnityEngine.Cursor.visible = inputActivityDetector.IsMouseInputActive();
}

/// <summary>The arena scene: a camera looking down at the wizard, the ping manager and the cursor
/// service; and the frame loop.</summary>
public static class Arena
{
    public static SmartPingManager Manager { get; private set; } = null!;
    public static CursorService CursorService { get; private set; } = null!;

    /// <summary>Loads the scene anew: every object but those kept on load is dropped.</summary>
    public static void Load()
    {
        GameObject.Live.RemoveAll(g => !g.KeptOnLoad);
        new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 15f, -15f);
        var wizard = new GameObject("Wizard");
        Manager = new GameObject("SmartPingManager").AddComponent<SmartPingManager>();
        Manager.range = 5f;
        Manager.localPlayer = wizard;
        CursorService = new GameObject("CursorService").AddComponent<CursorService>();
    }

    /// <summary>A 1x1x1 box standing on the ground at (x, z); pingable ones have a NetworkObject.</summary>
    public static void Box(string name, float x, float z, bool pingable)
    {
        var box = new GameObject(name);
        box.transform.position = new Vector3(x, 0.5f, z);
        box.AddComponent<Collider>();
        if (pingable) box.AddComponent<NetworkObject>();
    }

    /// <summary>One frame: time moves on 1/60 s and every live MonoBehaviour updates.</summary>
    public static void Frame()
    {
        Time.unscaledTime += 1f / 60f;
        Send("Update");
    }

    public static void Quit() => Send("OnApplicationQuit");

    private static void Send(string message)
    {
        foreach (var b in GameObject.LiveComponents.OfType<MonoBehaviour>())
            b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
    }
}
