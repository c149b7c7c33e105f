/*
 * Unboxing helpers that cast an object to one numeric type. Each cast needs exactly that boxed
 * type, so a boxed int passed to ToInt64 throws InvalidCastException rather than widening.
 */
using System.Runtime.CompilerServices;

internal class Module
{
    [FixedAddressValueType]
    internal static int fixedValue;

    internal static short ToInt16(object o) { return (short)o; }
    internal static ushort ToUInt16(object o) { return (ushort)o; }
    internal static int ToInt32(object o) { return (int)o; }
    internal static uint ToUInt32(object o) { return (uint)o; }
    internal static long ToInt64(object o) { return (long)o; }
    internal static ulong ToUInt64(object o) { return (ulong)o; }
    internal static double ToDouble(object o) { return (double)o; }
    internal static float ToSingle(object o) { return (float)o; }
}
