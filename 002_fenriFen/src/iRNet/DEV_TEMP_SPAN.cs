/*
 * Holds a float maximum, a float minimum and an int flag named auto.
 */
namespace fenriFen.iRNet
{
    public struct DEV_TEMP_SPAN
    {
        public float maxtemp;
        public float mintemp;
        public int auto;
    }
}
