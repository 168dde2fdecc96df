using System;
using System.Runtime.InteropServices;

namespace EP_USB_TEST
{
    public class HID
    {
        [DllImport("hid.dll")]
        public static extern void HidD_GetHidGuid(ref Guid HidGuid);
    }
}
