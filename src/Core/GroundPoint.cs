using System;

namespace SpellBrigadeMousePing.Core;

/// <summary>
/// A plain struct so Core needs no Unity types.
/// </summary>
internal struct Vec3
{
    public float X, Y, Z;

    public Vec3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public override string ToString() =>
        $"({X:0.0}, {Y:0.0}, {Z:0.0})";
}

/// <summary>
/// Where a ray meets the horizontal plane at a given height.
/// </summary>
internal static class GroundPoint
{
    public static bool TryHit(Vec3 origin, Vec3 direction, float groundY, out Vec3 hit)
    {
        hit = default;
        if (Math.Abs(direction.Y) < 0.0001f) return false;   // ray parallel to the plane
        // t counts direction lengths along the ray. Origin y 10, direction y -0.5 and ground 0
        // give t 20.
        float t = (groundY - origin.Y) / direction.Y;
        if (t <= 0f) return false;                           // the plane is behind the ray
        // Y is set to groundY exactly, not computed, so the hit lies on the plane without float
        // drift.
        hit = new Vec3(origin.X + direction.X * t, groundY, origin.Z + direction.Z * t);
        return true;
    }
}
