/*
 * Callback signature whose last parameter hands a handle back through out IntPtr.
 */
using System;

namespace fenriFen.iRNet
{
    public delegate void MessageCallBack(IntPtr hHandle, int wParam, int lParam, IntPtr context, DeviceCfg dev, out IntPtr handle);
}
