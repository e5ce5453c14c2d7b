/*
 * Two integer pixel format constants, declared as const members of a struct.
 */
namespace ArcSoftFace.SDKModels
{
    public struct ASF_ImagePixelFormat
    {
        public const int ASVL_PAF_RGB24_B8G8R8 = 513;
        public const int ASVL_PAF_GRAY = 1793;
    }
}
