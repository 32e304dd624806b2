using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SpellBrigadeMousePing.Game;

/// <summary>
/// Quick pings go through SmartPingManager.SmartPing. Its prefix shrinks the manager's search
/// range so the game finds nothing around the wizard and sends a location ping; the prefix on
/// PingLocationRpc then moves that ping to the cursor, or pings the nearest pingable object near
/// the cursor instead.
/// </summary>
internal static class PingPatches
{
    /// <summary>
    /// Search radius while a cursor ping is pending, so the game's own search finds nothing.
    /// </summary>
    private const float NoSearchRange = 0.001f;

    /// <summary>Instance methods of any visibility.</summary>
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>The cursor's ground point, consumed by the rpc prefix.</summary>
    private static Vector3? _pendingCursorPoint;
    /// <summary>Search range to put back once the ping has gone through.</summary>
    private static float? _savedRange;
    /// <summary>The manager whose range was shrunk.</summary>
    private static SmartPingManager? _rangeOwner;
    /// <summary>Pings handled, for the log.</summary>
    private static int _pingCount;

    public static void Install()
    {
        // A name that is not found gives null and turns the feature off below.
        MethodInfo? smartPing = typeof(SmartPingManager).GetMethod("SmartPing", AnyInstance);
        MethodInfo? pingLocation = typeof(SmartPingManager).GetMethod("PingLocationRpc", AnyInstance);
        if (smartPing == null || pingLocation == null)
        {
            ModLog.Error("SmartPingManager.SmartPing or PingLocationRpc not found: mouse pings are off.");
            return;
        }
        // Inspecting both first puts each native address in Owners before the other method is
        // checked for shared code.
        NativeCode.Inspect(smartPing, "SmartPingManager.SmartPing");
        NativeCode.Inspect(pingLocation, "SmartPingManager.PingLocationRpc");

        // Check both before writing a byte, so a method that turns out to be unusable is never
        // left half patched.
        if (!NativeCode.CanPatch(pingLocation, "SmartPingManager.PingLocationRpc", out string howRpc))
        {
            ModLog.Error($"Refusing to patch SmartPingManager.PingLocationRpc ({howRpc}): mouse pings are off.");
            return;
        }
        if (!NativeCode.CanPatch(smartPing, "SmartPingManager.SmartPing", out string howPing))
        {
            ModLog.Error($"Refusing to patch SmartPingManager.SmartPing ({howPing}): mouse pings are off.");
            return;
        }

        // Rpc first: SmartPing's range is never shrunk unless the rpc redirect is in place.
        if (!Patch(pingLocation, $"SmartPingManager.PingLocationRpc [{howRpc}]",
            nameof(PingLocationPrefix), null)) return;
        // If this patch fails, the rpc prefix stays installed but passes every call through, since
        // only SmartPingPrefix sets the pending point.
        Patch(smartPing, $"SmartPingManager.SmartPing [{howPing}]",
            nameof(SmartPingPrefix), nameof(SmartPingPostfix));
    }

    /// <summary>
    /// Widens the search range back if a frame ran while it was still shrunk:
    /// SmartPingPostfix normally restores it on the same call, so this only happens when
    /// SmartPingPostfix did not run.
    /// </summary>
    public static void RestoreRangeIfLeftOver()
    {
        // Only SmartPingPrefix sets _savedRange and RestoreRange clears it, so a value here means
        // the postfix never ran.
        if (!_savedRange.HasValue) return;
        ModLog.WarnOnce("range-leftover", "SmartPing's range was still shrunk a frame later (its postfix didn't run); restored.");
        // The stale point is dropped too, so a later location ping from the game's own button is
        // not redirected.
        _pendingCursorPoint = null;
        RestoreRange();
    }

    /// <summary>Aims the search at nothing and remembers where the cursor points.</summary>
    private static void SmartPingPrefix(SmartPingManager __instance)
    {
        try
        {
            // Cleared first, so an early return never leaves an earlier ping's point for the rpc
            // prefix.
            _pendingCursorPoint = null;
            // Read on every ping, so turning Enabled off takes effect without a restart.
            if (!ModConfig.Enabled.Value) return;
            ModLog.StepOnce("smartping-prefix", "first SmartPing prefix");

            // While the game hides the cursor, the wizard-centred ping is kept. The grace period
            // still accepts a cursor hidden within the last 0.25 s.
            if (!CursorProbe.Usable(Time.unscaledTime))
            { LogPing("cursor hidden: the game's own ping"); return; }

            var local = __instance.GetLocalPlayer();
            if (local == null) { LogPing("no local player: the game's own ping"); return; }

            // The plane sits at the wizard's height, so the point is where the cursor's ray
            // crosses the wizard's level.
            Vector3? cursor = CursorProbe.GroundUnderCursor(local.transform.position.y);
            if (cursor == null) { LogPing("no ground under the cursor: the game's own ping"); return; }

            // The range is saved before it is overwritten, so RestoreRange always has the value to
            // put back.
            _pendingCursorPoint = cursor;
            _savedRange = __instance.range;
            _rangeOwner = __instance;
            // With this range the game's search around the wizard finds nothing, so it falls
            // through to PingLocationRpc.
            __instance.range = NoSearchRange;
        }
        catch (Exception e)
        {
            _pendingCursorPoint = null;
            RestoreRange();   // aiming was set up before whatever failed: undo it
            ModLog.ErrorThrottled("smartping-prefix", e, Time.unscaledTime);
        }
    }

    /// <summary>Puts the search range back.</summary>
    private static void SmartPingPostfix()
    {
        try
        {
            // Restored after every SmartPing, whether or not a ping was sent.
            RestoreRange();
            // PingLocationPrefix clears the point when it uses it, so a point still here means no
            // location ping went out.
            if (_pendingCursorPoint != null)
                // Nothing went through: cooldown, or the game pinged something at the wizard.
                LogPing("the game sent no location ping (cooldown, or it pinged something at the wizard)");
            _pendingCursorPoint = null;
        }
        catch (Exception e) { ModLog.ErrorThrottled("smartping-postfix", e, Time.unscaledTime); }
    }

    /// <summary>
    /// Redirects the location ping SmartPing sends to the cursor's ground point, or pings the
    /// nearest pingable object near the cursor instead.
    /// </summary>
    private static bool PingLocationPrefix(SmartPingManager __instance, ulong __0, ref Vector3 __1)
    {
        // __0 and __1 are Harmony's by-index names for the rpc's first two arguments. __1 is ref
        // so the original sends whatever is written to it.
        if (_pendingCursorPoint == null) return true;   // the game's button, or the mod is off
        Vector3 cursor = _pendingCursorPoint.Value;
        // Consumed before anything can throw, so one cursor point redirects at most one rpc.
        _pendingCursorPoint = null;
        try
        {
            ModLog.StepOnce("pinglocation-prefix", "first PingLocationRpc redirect");
            if (ModConfig.SnapToObjects.Value)
            {
                // A failure while looking for an object falls back to the bare spot.
                var seen = ModConfig.LogPings.Value ? new List<string>() : null;
                // The candidate list is built only when LogPings is on, so the search costs no
                // strings otherwise.
                Unity.Netcode.NetworkObject? target = null;
                try { target = PingTargets.Nearest(cursor, ModConfig.SnapRadius.Value, seen); }
                catch (Exception e) { ModLog.ErrorThrottled("ping-targets", e, Time.unscaledTime); }
                if (target != null)
                {
                    LogPing($"object '{target.name}' near the cursor {Fmt(cursor)} (wizard at {Fmt(__1)}); near cursor: {Join(seen)}");
                    ModLog.StepOnce("pingrpc", "first PingRpc for an object near the cursor");
                    // Ping the object instead, and skip the location ping.
                    __instance.PingRpc(__0, new Unity.Netcode.NetworkObjectReference(target));
                    // Returning false skips the original rpc, so only the object ping is sent.
                    return false;
                }
                LogPing($"spot {Fmt(cursor)} (wizard at {Fmt(__1)}); near cursor: {Join(seen)}");
            }
            else LogPing($"spot {Fmt(cursor)} (wizard at {Fmt(__1)})");

            // The original rpc then sends the cursor point instead of the wizard's position.
            __1 = cursor;
            return true;
        }
        catch (Exception e)
        {
            ModLog.ErrorThrottled("pinglocation-prefix", e, Time.unscaledTime);
            return true;   // whatever the cursor point was, send the ping at the wizard
        }
    }

    /// <summary>Puts back the range SmartPingPrefix shrank, if it is still pending.</summary>
    private static void RestoreRange()
    {
        if (_savedRange == null) return;
        // The finally clears the saved state even if the write throws, so a failing restore is not
        // retried every frame.
        try { if (_rangeOwner != null) _rangeOwner.range = _savedRange.Value; }
        finally { _savedRange = null; _rangeOwner = null; }
    }

    /// <summary>Applies one patch and says what it is.</summary>
    private static bool Patch(MethodInfo target, string label, string? prefix, string? postfix)
    {
        try
        {
            ModLog.Step("patch " + label);
            // Prefix and postfix are looked up among this class's static non-public methods. The
            // names come from nameof at the call sites.
            Plugin.Harmony.Patch(target,
                prefix == null ? null : new HarmonyMethod(typeof(PingPatches).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic)),
                postfix == null ? null : new HarmonyMethod(typeof(PingPatches).GetMethod(postfix, BindingFlags.Static | BindingFlags.NonPublic)));
            ModLog.Step("patch ok: " + label);
            ModLog.Info($"Patched {label}.");
            return true;
        }
        catch (Exception e)
        {
            ModLog.Error($"Could not patch {label}: {e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    // ---- Logging ------------------------------------------------------------

    /// <summary>Writes one line per ping, the facts needed to see what it did (Config LogPings).</summary>
    private static void LogPing(string what)
    {
        if (!ModConfig.LogPings.Value) return;
        // The counter only advances while LogPings is on, so it numbers logged pings.
        ModLog.Info($"Ping {++_pingCount}: {what} [cursor visible: {CursorProbe.VisibleNow()}, mouse active: {CursorProbe.MouseActiveText()}]");
    }

    /// <summary>
    /// One decimal, e.g. (12.34, 0, -5.06) becomes "(12.3, 0.0, -5.1)".
    /// </summary>
    private static string Fmt(Vector3 v) => $"({v.x:0.0}, {v.y:0.0}, {v.z:0.0})";

    private static string Join(List<string>? seen) =>
        seen == null || seen.Count == 0 ? "nothing" : string.Join(", ", seen);
}
