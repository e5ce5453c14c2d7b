/*
 * Twelve integer orientation codes numbered 1 to 12. The values do not follow the angle order of
 * the names: the 270 constant is 3 and the 180 constant is 4.
 */
namespace ArcSoftFace.SDKModels
{
    public struct ASF_OrientCode
    {
        public const int ASF_OC_0 = 1;
        public const int ASF_OC_90 = 2;
        public const int ASF_OC_270 = 3;
        public const int ASF_OC_180 = 4;
        public const int ASF_OC_30 = 5;
        public const int ASF_OC_60 = 6;
        public const int ASF_OC_120 = 7;
        public const int ASF_OC_150 = 8;
        public const int ASF_OC_210 = 9;
        public const int ASF_OC_240 = 10;
        public const int ASF_OC_300 = 11;
        public const int ASF_OC_330 = 12;
    }
}
