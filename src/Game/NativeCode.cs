using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;

namespace SpellBrigadeMousePing.Game;

/// <summary>What the runtime knows about one generated interop method's native code.</summary>
internal sealed class NativeInfo
{
    /// <summary>
    /// A null Refusal means Inspect found nothing against patching. ToString gives the refusal, or
    /// the address and size, for the log.
    /// </summary>
    public NativeInfo(string label) => Label = label;
    public string Label { get; }
    public IntPtr Code { get; set; }
    public uint Size { get; set; }
    public string? Refusal { get; set; }

    public override string ToString() =>
        Refusal ?? $"native 0x{Code.ToInt64():X}, {Size} bytes";
}

/// <summary>
/// Asks the runtime where a generated interop method's native code lives and how big it is,
/// and refuses methods whose code cannot be patched safely.
/// </summary>
internal static class NativeCode
{
    /// <summary>Smallest function worth patching.</summary>
    private const uint MinBytes = 16;   // an inline hook writes at least five bytes

    /// <summary>
    /// Keyed by method, so a second Inspect returns the first answer and never adds its label to
    /// Owners again.
    /// </summary>
    private static readonly Dictionary<MethodBase, NativeInfo> Cache = new Dictionary<MethodBase, NativeInfo>();

    /// <summary>Native code pointer -> the generated interop methods it belongs to.</summary>
    private static readonly Dictionary<IntPtr, List<string>> Owners = new Dictionary<IntPtr, List<string>>();

    /// <summary>
    /// Windows x64 unwind-table lookup: it returns the RUNTIME_FUNCTION covering an address, or
    /// null if none does.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr RtlLookupFunctionEntry(ulong controlPc, out ulong imageBase, IntPtr historyTable);

    /// <summary>The generated method's native entry, so a caller can patch it.</summary>
    public static IntPtr Pointer(MethodBase method)
    {
        try
        {
            FieldInfo? field = Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method);
            // Any failure here gives IntPtr.Zero rather than an exception.
            if (field == null) return IntPtr.Zero;
            IntPtr il2cppMethod = (IntPtr)field.GetValue(null)!;
            return il2cppMethod == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(il2cppMethod);
        }
        catch { return IntPtr.Zero; }
    }

    /// <summary>Asks the runtime for a generated interop method's code and caches the answer.</summary>
    public static NativeInfo Inspect(MethodBase method, string label)
    {
        // Refused answers are cached too, so a method is examined only once.
        if (Cache.TryGetValue(method, out NativeInfo? cached)) return cached;
        var info = new NativeInfo(label);
        // Stored before the checks, so every early return below still leaves the answer cached.
        Cache[method] = info;

        bool isAbstract;
        try { info.Code = MethodPointer(method, out isAbstract); }
        catch (Exception e) { info.Refusal = "native code not found: " + e.GetType().Name + ": " + e.Message; return info; }
        if (info.Code == IntPtr.Zero)
        { info.Refusal = "no native code"; return info; }

        if (isAbstract)
        {
            // The runtime hands an abstract method a stub shared by every abstract method of
            // its signature, so its "code" is not its own.
            info.Refusal = $"abstract or interface method: 0x{info.Code.ToInt64():X} is a " +
                           "stub shared by all abstract methods with this signature";
            return info;
        }

        // Record every method seen at this code, so code shared between methods can be spotted.
        if (!Owners.TryGetValue(info.Code, out List<string>? owners)) Owners[info.Code] = owners = new List<string>();
        if (!owners.Contains(label)) owners.Add(label);

        ulong address = (ulong)info.Code.ToInt64();
        IntPtr entry = RtlLookupFunctionEntry(address, out ulong imageBase, IntPtr.Zero);
        if (entry == IntPtr.Zero)
        {
            // A leaf function: code that never calls anything needs no unwind data, so there is
            // no RUNTIME_FUNCTION for it.
            info.Refusal = $"leaf function at 0x{address:X} [{FirstBytes(info.Code)}]: empty or " +
                           "trivial, the compiler shares such code between methods";
            return info;
        }
        // RUNTIME_FUNCTION holds begin and end as 32-bit offsets from imageBase, with end
        // exclusive. For example, begin 0x1000 and end 0x1040 give Size 64.
        ulong start = imageBase + (uint)Marshal.ReadInt32(entry);
        ulong end = imageBase + (uint)Marshal.ReadInt32(entry + 4);
        info.Size = (uint)(end - start);

        // Only a pointer at the very start of its function's range is accepted.
        if (start != address)
            info.Refusal = $"0x{address:X} is not the start of a function (it starts at 0x{start:X})";
        else if (info.Size < MinBytes)
            info.Refusal = $"tiny function at 0x{address:X} ({info.Size} bytes [{FirstBytes(info.Code)}])";

        return info;
    }

    /// <summary>The native code pointer of a generated method, and whether the method is abstract.</summary>
    private static unsafe IntPtr MethodPointer(MethodBase method, out bool isAbstract)
    {
        isAbstract = false;
        FieldInfo? field = Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method);
        if (field == null) throw new InvalidOperationException("not a generated interop method");
        var il2cppMethod = (IntPtr)field.GetValue(null)!;
        if (il2cppMethod == IntPtr.Zero) return IntPtr.Zero;
        Il2CppMethodInfo* native = (Il2CppMethodInfo*)il2cppMethod;
        // Flags and MethodPointer are read through UnityVersionHandler because the MethodInfo
        // layout differs between Unity versions.
        var info = UnityVersionHandler.Wrap(native);
        isAbstract = (info.Flags & Il2CppMethodFlags.METHOD_ATTRIBUTE_ABSTRACT) != 0;
        return info.MethodPointer;
    }

    /// <summary>The first bytes of a method's native code, to show what a refused method starts with.</summary>
    private static string FirstBytes(IntPtr code)
    {
        try
        {
            // Eight bytes, shown as space-separated hex pairs, only for the refusal message.
            byte[] bytes = new byte[8];
            Marshal.Copy(code, bytes, 0, bytes.Length);
            return BitConverter.ToString(bytes).Replace('-', ' ');
        }
        catch { return "?"; }
    }

    /// <summary>
    /// False if <see cref="Inspect"/> refused <paramref name="method"/>, or if its native code is
    /// the same as that of another method inspected here: the compiler folds identical method
    /// bodies together, and patching one would patch the others too.
    /// </summary>
    public static bool CanPatch(MethodBase method, string label, out string why)
    {
        NativeInfo info = Inspect(method, label);
        // Owners holds only methods inspected so far, which is why Install inspects both before
        // calling CanPatch. A refused method is not checked for sharing.
        if (info.Refusal == null && Owners.TryGetValue(info.Code, out List<string>? owners) && owners.Count > 1)
        {
            why = $"native code 0x{info.Code.ToInt64():X} is shared with " +
                  string.Join(", ", owners.Where(o => o != label));
            return false;
        }
        why = info.ToString();
        return info.Refusal == null;
    }
}
