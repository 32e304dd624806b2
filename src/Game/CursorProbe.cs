using Il2CppInterop.Runtime;
using UnityEngine;
using SpellBrigadeMousePing.Core;

using CoreVec3 = SpellBrigadeMousePing.Core.Vec3;
using UnityMouse = UnityEngine.InputSystem.Mouse;

namespace SpellBrigadeMousePing.Game;

/// <summary>
/// The mouse: where it is on screen and on the ground, and whether the OS cursor is on screen
/// now or was only a moment ago.
/// </summary>
internal static class CursorProbe
{
    /// <summary>How long after it was last on screen the OS cursor still counts as usable.</summary>
    private const float VisibleGraceSeconds = 0.25f;

    /// <summary>Remembers when the OS cursor was last on screen.</summary>
    private static readonly CursorRecency Recency = new CursorRecency(VisibleGraceSeconds);

    /// <summary>Note whether the OS cursor is on screen; call every frame.</summary>
    public static void Track(float now) => Recency.Observe(VisibleNow(), now);

    /// <summary>
    /// Whether the OS cursor is on screen now or was within the grace period.
    /// </summary>
    public static bool Usable(float now) => Recency.Usable(VisibleNow(), now);

    /// <summary>
    /// Whether the OS cursor is on screen right now. The game hides it when it decides the player
    /// is not using the mouse.
    /// </summary>
    public static bool VisibleNow()
    {
        // Any exception from the property counts as hidden, which leaves the game's own ping.
        try { return UnityEngine.Cursor.visible; }
        catch { return false; }
    }

    /// <summary>
    /// Debug: the game's own answer to whether the mouse is active, or "?" if it has none.
    /// </summary>
    public static string MouseActiveText()
    {
        try
        {
            // Only used for log lines. FindAnyObjectByType searches the scene on every call.
            var cursor = UnityEngine.Object.FindAnyObjectByType(Il2CppType.Of<CursorService>());
            // Either a missing CursorService or a missing detector gives "?".
            var detector = cursor?.TryCast<CursorService>()?.inputActivityDetector;
            return detector != null ? detector.IsMouseInputActive().ToString() : "?";
        }
        catch (Exception e) { return "error " + e.GetType().Name; }
    }

    /// <summary>
    /// The pointer position in screen pixels, or null if neither input API can tell.
    /// The Unity Input System mouse first, Input.mousePosition as a fallback.
    /// </summary>
    public static Vector2? ScreenPosition()
    {
        try
        {
            // Each API's failure is warned once, not on every ping.
            if (UnityMouse.current is { } mouse) return mouse.position.ReadValue();
        }
        catch (Exception e) { ModLog.WarnOnce("mouse-inputsystem", $"Mouse.current.position failed ({e.Message}); trying Input.mousePosition."); }
        try
        {
            // Input.mousePosition is a Vector3. Only x and y are kept.
            var p = Input.mousePosition;
            return new Vector2(p.x, p.y);
        }
        catch (Exception e) { ModLog.WarnOnce("mouse-legacy", $"Input.mousePosition failed too ({e.Message}): cursor pings can't work."); return null; }
    }

    /// <summary>
    /// Where the cursor's ray meets the horizontal plane at <paramref name="groundY"/>.
    /// Null if there is no position or camera, or the ray never comes down to it.
    /// </summary>
    public static Vector3? GroundUnderCursor(float groundY)
    {
        var position = ScreenPosition();
        var camera = Camera.main;
        // Without a main camera or a position there is no cursor ping, and the game pings as
        // usual.
        if (!position.HasValue || camera == null) return null;

        var ray = camera.ScreenPointToRay(new Vector3(position.Value.x, position.Value.y, 0f));
        // Converted to Core's Vec3 so the plane math needs no Unity types.
        CoreVec3 origin = new CoreVec3(ray.origin.x, ray.origin.y, ray.origin.z);
        CoreVec3 direction = new CoreVec3(ray.direction.x, ray.direction.y, ray.direction.z);
        if (!GroundPoint.TryHit(origin, direction, groundY, out CoreVec3 hitVec))
            return null;
        return new Vector3(hitVec.X, hitVec.Y, hitVec.Z);
    }

}
