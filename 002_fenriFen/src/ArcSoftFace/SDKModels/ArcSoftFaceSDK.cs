/*
 * Declares managed copies of the face engine's result structures and constant groups. The result
 * structures each pair a count with IntPtr fields that hold the addresses of arrays in unmanaged
 * memory. The constant groups cover pixel formats, orientation codes, orientation priority,
 * detection mode and engine capability masks.
 */
using System;

namespace ArcSoftFace.SDKModels
{
    public struct ASF_AgeInfo
    {
        /// <summary>
        /// Address of an array whose length is given by num.
        /// </summary>
        public IntPtr ageArray;
        public int num;
    }

    public struct ASF_Face3DAngle
    {
        public IntPtr roll;
        public IntPtr yaw;
        public IntPtr pitch;
        public IntPtr status;
        /// <summary>
        /// num is the count that goes with the four pointer fields above.
        /// </summary>
        public int num;
    }

    public struct ASF_FaceFeature
    {
        public IntPtr feature;
        public int featureSize;
    }

    public struct ASF_GenderInfo
    {
        public IntPtr genderArray;
        public int num;
    }

    public struct ASF_ImagePixelFormat
    {
        public const int ASVL_PAF_RGB24_B8G8R8 = 513;
        public const int ASVL_PAF_GRAY = 1793;
    }

    public struct ASF_LivenessInfo
    {
        public IntPtr isLive;
        public int num;
    }

    public struct ASF_MultiFaceInfo
    {
        public IntPtr faceRects;
        public IntPtr faceOrients;
        public int faceNum;
        public IntPtr faceID;
    }

    public struct ASF_OrientCode
    {
        /// <summary>
        /// Orientation codes start at 1 and are not in angle order: 270 is 3 and 180 is 4.
        /// </summary>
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

    public struct ASF_OrientPriority
    {
        /// <summary>
        /// These are sequential values, not bit flags.
        /// </summary>
        public const int ASF_OP_0_ONLY = 0x1;
        public const int ASF_OP_90_ONLY = 0x2;
        public const int ASF_OP_270_ONLY = 0x3;
        public const int ASF_OP_180_ONLY = 0x4;
        public const int ASF_OP_0_HIGHER_EXT = 0x5;
    }

    public struct ASF_SingleFaceInfo
    {
        public MRECT faceRect;
        public Int32 faceOrient;
    }

    public struct ASF_VERSION
    {
        public string version;
        public string buildDate;
        public string copyRight;
    }

    public struct DetectionMode
    {
        /// <summary>
        /// Image mode is all bits set, 0xFFFFFFFF, which does not fit in int, so both constants are
        /// uint.
        /// </summary>
        public const uint ASF_DETECT_MODE_VIDEO = 0x00000000;
        public const uint ASF_DETECT_MODE_IMAGE = 0xFFFFFFFF;
    }

    public struct FaceEngineMask
    {
        /// <summary>
        /// Each mask is a single bit, so masks combine with bitwise OR; for example,
        /// ASF_FACE_DETECT | ASF_AGE is 0x9.
        /// </summary>
        public const int ASF_NONE = 0x00000000;
        public const int ASF_FACE_DETECT = 0x00000001;
        public const int ASF_FACERECOGNITION = 0x00000004;
        public const int ASF_AGE = 0x00000008;
        public const int ASF_GENDER = 0x00000010;
        public const int ASF_FACE3DANGLE = 0x00000020;
        public const int ASF_LIVENESS = 0x00000080;
        public const int ASF_IR_LIVENESS = 0x00000400;
    }

    public struct MRECT
    {
        /// <summary>
        /// Rectangle edges are integer coordinates, so the width is right - left.
        /// </summary>
        public Int32 left;
        public Int32 top;
        public Int32 right;
        public Int32 bottom;
    }
}
