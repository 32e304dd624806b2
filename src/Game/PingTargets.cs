using UnityEngine;
using Unity.Netcode;
using SpellBrigadeMousePing.Core;

using CoreVec3 = SpellBrigadeMousePing.Core.Vec3;

namespace SpellBrigadeMousePing.Game;

/// <summary>
/// The objects a quick ping can point at: the same colliders and filters the game's own
/// SmartPing uses, within the configured radius of the cursor.
/// </summary>
internal static class PingTargets
{
    /// <summary>Colliders written to the log with the cursor facts.</summary>
    private const int MaxLogged = 12;

    /// <summary>
    /// Runs the game's own SmartPing filters over every collider within
    /// <paramref name="radius"/> of <paramref name="center"/>.
    /// </summary>
    /// <returns>The nearest thing pingable within reach, or null.</returns>
    public static NetworkObject? Nearest(Vector3 center, float radius, List<string>? seen)
    {
        ModLog.StepOnce("overlap", "first cursor OverlapSphere + game ping filters");
        // The instance whose methods are the game's SmartPing filters. A new one is made if the
        // shared __9 is still null.
        var filters = SmartPingManager.__c.__9 ?? new SmartPingManager.__c();
        // ~0 tests every layer and Collide includes triggers, so trigger-only zones can match too.
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider>? colliders =
            Physics.OverlapSphere(center, radius, ~0, QueryTriggerInteraction.Collide);

        // A failing filter never cancels the scan.
        var pingable = new List<NetworkObject>();
        var points = new List<CoreVec3>();
        if (colliders != null) foreach (var c in colliders)
        {
            if (c == null) continue;
            NetworkObject? candidate = null;
            bool isCandidate;
            try
            {
                // The && chain stops at the first filter that rejects. _b__19_3 maps the collider
                // to the NetworkObject that is then checked and pinged.
                isCandidate = filters._SmartPing_b__19_0(c) &&
                              filters._SmartPing_b__19_1(c) && filters._SmartPing_b__19_2(c);
                if (isCandidate)
                {
                    candidate = filters._SmartPing_b__19_3(c);
                    isCandidate = candidate != null && filters._SmartPing_b__19_4(candidate);
                }
            }
            catch (Exception e)
            {
                // Keyed by exception type, so each kind of failure is warned once, not once per
                // collider.
                ModLog.WarnOnce("filter-" + e.GetType().Name, $"A game ping filter threw on {c.name}: {e.Message}");
                isCandidate = false;
            }
            // Only the first 12 colliders are logged, whether accepted or not.
            if (seen != null && seen.Count < MaxLogged)
                seen.Add(isCandidate ? $"{c.name} -> {candidate!.name}" : c.name);
            if (!isCandidate) continue;
            // Measured to the collider's bounds, not its centre, so a large object counts once its
            // edge is in reach.
            Vector3 point = c.ClosestPointOnBounds(center);
            // Both lists grow together, so Pick's index into points is also an index into
            // pingable.
            pingable.Add(candidate!);
            points.Add(new CoreVec3(point.x, point.y, point.z));
        }

        int pick = NearestPick.Pick(new CoreVec3(center.x, center.y, center.z), points, radius);
        return pick < 0 ? null : pingable[pick];
    }
}
