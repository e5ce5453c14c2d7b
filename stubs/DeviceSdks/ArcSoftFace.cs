// Stand-in for the ArcSoft face SDK wrapper (ASFFunctions) and its sample utilities: activation is always refused, so every engine call fails.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using ArcSoftFace.SDKModels;

namespace ArcSoftFace.SDKUtil
{
    public static class ASFFunctions
    {
        // Error codes of this stand-in.
        const int ActivationRefused = 1;
        const int NotActivated = 2;
        const int NoEngine = 3;

        /// <summary>Licence activation. Always refused: there is no SDK behind this stand-in.</summary>
        public static int ASFActivation(string appId, string sdkKey) => ActivationRefused;

        /// <summary>Fails because the SDK is not activated; the engine handle stays zero.</summary>
        public static int ASFInitEngine(uint detectMode, int detectFaceOrientPriority, int detectFaceMaxNum, int combinedMask, int detectFaceScaleVal, ref IntPtr pEngine)
        {
            pEngine = IntPtr.Zero;
            return NotActivated;
        }

        public static int ASFFaceFeatureCompare(IntPtr pEngine, IntPtr faceFeature1, IntPtr faceFeature2, ref float similarity) => NoEngine;

        public static string GetErrorInfo(int code)
        {
            switch (code)
            {
                case 0: return "成功";
                case ActivationRefused: return "激活失败";
                case NotActivated: return "引擎未激活";
                case NoEngine: return "引擎未初始化";
            }
            return "未知错误 0x" + code.ToString("X");
        }
    }
}

namespace ArcSoftFace.Utils
{
    public static class FaceUtil
    {
        /// <summary>Finds no face: the engine is never initialised.</summary>
        public static ASF_MultiFaceInfo DetectFace(IntPtr pEngine, Image image) => new ASF_MultiFaceInfo();

        /// <summary>Extracts nothing: returns IntPtr.Zero and an empty face rectangle.</summary>
        public static IntPtr ExtractFeature(IntPtr pEngine, Image image, out ASF_SingleFaceInfo singleFaceInfo)
        {
            singleFaceInfo = new ASF_SingleFaceInfo();
            return IntPtr.Zero;
        }
    }

    public static class ImageUtil
    {
        /// <summary>Loads an image, or returns null if the file cannot be read.</summary>
        public static Image readFromFile(string path)
        {
            try { return Image.FromFile(path); }
            catch { return null; }
        }

        /// <summary>Scales to fit inside dstWidth x dstHeight, keeping the aspect ratio.</summary>
        public static Image ScaleImage(Image image, int dstWidth, int dstHeight)
        {
            double scale = Math.Min((double)dstWidth / image.Width, (double)dstHeight / image.Height);
            int width = (int)Math.Round(image.Width * scale);
            int height = (int)Math.Round(image.Height * scale);
            Bitmap result = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.DrawImage(image, 0, 0, width, height);
            }
            return result;
        }

        /// <summary>Cuts out the rectangle from (left, top) to (right, bottom).</summary>
        public static Image CutImage(Image image, int left, int top, int right, int bottom)
        {
            Bitmap result = new Bitmap(right - left, bottom - top);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.DrawImage(image, new Rectangle(0, 0, result.Width, result.Height), new Rectangle(left, top, result.Width, result.Height), GraphicsUnit.Pixel);
            }
            return result;
        }
    }

    public static class MemoryUtil
    {
        public static T PtrToStructure<T>(IntPtr ptr) => Marshal.PtrToStructure<T>(ptr);
    }
}
