using System.Collections.Generic;

namespace SpellBrigadeMousePing.Core;

/// <summary>
/// Which pingable object to point at: the nearest one, flat on the ground, within the radius.
/// </summary>
internal static class NearestPick
{
    /// <summary>
    /// Index of the nearest candidate within the radius, or -1. Ground distance only, ties go
    /// to the first one.
    /// </summary>
    public static int Pick(Vec3 center, IReadOnlyList<Vec3> candidates, float radius)
    {
        int best = -1;
        // Starting at radius squared means nothing farther than the radius can ever win.
        float bestSquared = radius * radius;
        for (int i = 0; i < candidates.Count; i++)
        {
            float dx = candidates[i].X - center.X;
            float dz = candidates[i].Z - center.Z;
            // Height is ignored, so objects above or below the ground plane compare by ground
            // distance only.
            float squared = dx * dx + dz * dz;
            // Compared squared to avoid a square root. With radius 2.5 the limit is 6.25, and dx
            // 2, dz 1.5 gives 6.25, which is still in.
            if (squared > radius * radius) continue;
            // `squared <= bestSquared` would hand a tie to the later object.
            if (best < 0 || squared < bestSquared)
            {
                best = i;
                bestSquared = squared;
            }
        }
        return best;
    }
}
