/*
 * Pairs a native pointer named feature with its integer size.
 */
using System;

namespace ArcSoftFace.SDKModels
{
    public struct ASF_FaceFeature
    {
        public IntPtr feature;
        public int featureSize;
    }
}
