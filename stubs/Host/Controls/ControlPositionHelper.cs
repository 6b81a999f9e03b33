// Part of the stand-in of the environment's controls library: packing of a text selection
// (start, length) of an in-place edit control into one long.
namespace PELTELOR.ElreVia.Controls
{
    public static class ControlPositionHelper
    {
        // The start goes into the high 32 bits, the length into the low 32 bits.
        public static long CombinePosition(int nOffset, int nLength)
        {
            return ((long)nOffset << 32) | (uint)nLength;
        }

        public static void SplitPosition(long lPosition, out int nOffset, out int nLength)
        {
            nOffset = (int)(lPosition >> 32);
            nLength = (int)(lPosition & 0xFFFFFFFF);
        }
    }
}
