/*
 * Rectangle given by its left, top, right and bottom integer edges.
 */
namespace ArcSoftFace.SDKModels
{
    public struct MRECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
