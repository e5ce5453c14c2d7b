/*
 * Holds a native pointer, ageArray, together with an integer count.
 */
using System;

namespace ArcSoftFace.SDKModels
{
    public struct ASF_AgeInfo
    {
        public IntPtr ageArray;
        public int num;
    }
}
