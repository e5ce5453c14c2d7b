namespace ArcSoftFace.SDKModels
{
    public struct ASF_VERSION
    {
        /// <summary>
        /// Version fields are exposed as managed strings.
        /// </summary>
        public string version;
        public string buildDate;
        public string copyRight;
    }
}
