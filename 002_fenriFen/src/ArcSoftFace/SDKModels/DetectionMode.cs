/*
 * Two detection mode values: VIDEO is 0 and IMAGE has all 32 bits set.
 */
namespace ArcSoftFace.SDKModels
{
    public struct DetectionMode
    {
        public const uint ASF_DETECT_MODE_VIDEO = 0u;
        public const uint ASF_DETECT_MODE_IMAGE = 0xFFFFFFFFu;
    }
}
