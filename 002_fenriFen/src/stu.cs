/*
 * Overlays a 16-bit sum with its two bytes: on little-endian hardware, sum 0x1234 gives a 0x34 and
 * b 0x12.
 */
using System.Runtime.InteropServices;

namespace fenriFen
{
    [StructLayout(LayoutKind.Explicit)]
    internal struct stu
    {
        [FieldOffset(0)]
        public ushort sum;
        [FieldOffset(0)]
        public byte a;
        [FieldOffset(1)]
        public byte b;
    }
}
