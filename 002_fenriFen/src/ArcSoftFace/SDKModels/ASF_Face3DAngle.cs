/*
 * Holds four native pointers, roll, yaw, pitch and status, plus an integer count.
 */
using System;

namespace ArcSoftFace.SDKModels
{
    public struct ASF_Face3DAngle
    {
        public IntPtr roll;
        public IntPtr yaw;
        public IntPtr pitch;
        public IntPtr status;
        public int num;
    }
}
