/*
 * Holds a native pointer, isLive, together with an integer count.
 */
using System;

namespace ArcSoftFace.SDKModels
{
    public struct ASF_LivenessInfo
    {
        public IntPtr isLive;
        public int num;
    }
}
