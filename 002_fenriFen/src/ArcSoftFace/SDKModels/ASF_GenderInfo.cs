/*
 * Holds a native pointer, genderArray, together with an integer count.
 */
using System;

namespace ArcSoftFace.SDKModels
{
    public struct ASF_GenderInfo
    {
        public IntPtr genderArray;
        public int num;
    }
}
