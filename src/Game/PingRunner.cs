using UnityEngine;

namespace SpellBrigadeMousePing.Game;

/// <summary>
/// Driver behind <see cref="CursorProbe"/>: notes once a frame whether the OS cursor is on screen
/// and puts the search range back if a frame ran while it was still shrunk
/// (<see cref="PingPatches.RestoreRangeIfLeftOver"/>).
/// </summary>
public class PingRunner : MonoBehaviour
{
    /// <summary>
    /// IL2CPP needs this pointer constructor to wrap the native object of an injected
    /// MonoBehaviour.
    /// </summary>
    public PingRunner(IntPtr ptr) : base(ptr) { }

    public void Update()
    {
        try
        {
            CursorProbe.Track(Time.unscaledTime);
            // Runs every frame, so a range left shrunk lasts at most until the next Update.
            PingPatches.RestoreRangeIfLeftOver();
        }
        catch (Exception e) { ModLog.ErrorThrottled("runner", e, Time.unscaledTime); }
    }

    /// <summary>
    /// A session that crashes never writes this, so its last STEP line stays an earlier one.
    /// </summary>
    public void OnApplicationQuit() => ModLog.Step(ModLog.CleanExit);
}
