/*
 * Combines an MRECT rectangle with an integer orientation value, faceOrient.
 */
namespace ArcSoftFace.SDKModels
{
    public struct ASF_SingleFaceInfo
    {
        public MRECT faceRect;
        public int faceOrient;
    }
}
