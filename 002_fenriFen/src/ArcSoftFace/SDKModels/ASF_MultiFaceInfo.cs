/*
 * Holds three native pointers and the integer faceNum; field order fixes the layout.
 */
using System;

namespace ArcSoftFace.SDKModels
{
    public struct ASF_MultiFaceInfo
    {
        public IntPtr faceRects;
        public IntPtr faceOrients;
        public int faceNum;
        public IntPtr faceID;
    }
}
