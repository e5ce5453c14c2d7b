/*
 * Five integer orientation priority constants numbered 1 to 5, declared as struct const members.
 */
namespace ArcSoftFace.SDKModels
{
    public struct ASF_OrientPriority
    {
        public const int ASF_OP_0_ONLY = 1;
        public const int ASF_OP_90_ONLY = 2;
        public const int ASF_OP_270_ONLY = 3;
        public const int ASF_OP_180_ONLY = 4;
        public const int ASF_OP_0_HIGHER_EXT = 5;
    }
}
