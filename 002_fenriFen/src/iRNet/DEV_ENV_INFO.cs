/*
 * Twelve float settings followed by one int, osdena; with the default sequential layout, field
 * order defines the memory layout used in marshalling.
 */
namespace fenriFen.iRNet
{
    public struct DEV_ENV_INFO
    {
        public float fEmissivity;
        public float fWinTrans;
        public float fWinTemp;
        public float fWinRefl;
        public float fReflTemp;
        public float fAtmTrans;
        public float fAtmTemp;
        public float fBkgTemp;
        public float fDistance;
        public float fHumidity;
        public float fRadRate;
        public float fEnvTemp;
        public int osdena;
    }
}
