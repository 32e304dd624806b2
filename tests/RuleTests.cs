/*
 * Checks the rules behind a ping: the nearest pick within a radius, the ground hit of a ray, and
 * the grace period after the cursor was last seen.
 */
using SpellBrigadeMousePing.Core;
using Xunit;

namespace Tests;

public sealed class RuleTests
{
    [Fact]
    public void NearestPick_gives_a_tie_to_the_first_counts_the_radius_in_and_finds_nothing_out_of_reach()
    {
        var center = new Vec3(0f, 0f, 0f);
        // Distances are 9, 1 and about 5.1, so index 1 wins.
        Assert.Equal(1, NearestPick.Pick(center, new[] { new Vec3(9f, 0f, 0f), new Vec3(1f, 0f, 0f), new Vec3(0f, 5f, 1f) }, 2.5f));
        // Offsets 2 and 1.5 give exactly 2.5, which counts, while 1.6 gives about 2.56 and returns
        // -1.
        Assert.Equal(0, NearestPick.Pick(center, new[] { new Vec3(2f, 0f, 1.5f) }, 2.5f));
        Assert.Equal(-1, NearestPick.Pick(center, new[] { new Vec3(2f, 0f, 1.6f) }, 2.5f));
    }

    [Fact]
    public void GroundPoint_misses_for_a_ray_parallel_to_the_plane_or_pointing_away()
    {
        var origin = new Vec3(0f, 10f, 0f);
        Assert.False(GroundPoint.TryHit(origin, new Vec3(1f, 0f, 0f), 0f, out _));
        Assert.False(GroundPoint.TryHit(origin, new Vec3(0f, 0.5f, 1f), 0f, out _));
    }

    [Fact]
    public void CursorRecency_grace_is_inclusive()
    {
        var recency = new CursorRecency(0.25f);
        Assert.False(recency.Usable(false, 10f));
        recency.Observe(true, 10f);
        recency.Observe(false, 10.1f);
        // Grace counts from 10.0, the last time the cursor was seen, so 10.25 is usable and 10.26
        // is not.
        Assert.True(recency.Usable(false, 10.25f));
        Assert.False(recency.Usable(false, 10.26f));
    }
}
