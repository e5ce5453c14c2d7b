/*
 * Engine mask constants; every nonzero value is a distinct single bit, so several can be combined
 * with bitwise OR without overlapping.
 */
namespace ArcSoftFace.SDKModels
{
    public struct FaceEngineMask
    {
        public const int ASF_NONE = 0;
        public const int ASF_FACE_DETECT = 1;
        public const int ASF_FACERECOGNITION = 4;
        public const int ASF_AGE = 8;
        public const int ASF_GENDER = 16;
        public const int ASF_FACE3DANGLE = 32;
        public const int ASF_LIVENESS = 128;
        public const int ASF_IR_LIVENESS = 1024;
    }
}
