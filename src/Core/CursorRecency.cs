namespace SpellBrigadeMousePing.Core;

/// <summary>
/// Remembers when the OS pointer was last on screen, so a pointer that was visible within a
/// short grace period still counts as usable.
/// </summary>
internal sealed class CursorRecency
{
    private readonly float _graceSeconds;
    /// <summary>
    /// Negative infinity makes now minus it infinite, so before the first visible frame only
    /// visibleNow counts.
    /// </summary>
    private float _lastVisible = float.NegativeInfinity;

    public CursorRecency(float graceSeconds)
    {
        _graceSeconds = graceSeconds;
    }

    public void Observe(bool visible, float now)
    {
        if (visible) _lastVisible = now;
    }

    /// <summary>
    /// Inclusive: with 0.25 s grace, a cursor last visible at 10.00 is still usable at 10.25.
    /// </summary>
    public bool Usable(bool visibleNow, float now) =>
        visibleNow || now - _lastVisible <= _graceSeconds;
}
