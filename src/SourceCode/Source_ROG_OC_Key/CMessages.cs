using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EP_USB_TEST
{
    public class CMessages
    {
        static string[] m_strMessages = new string[]
        {
            " ",
            "ROG OC Key USB connected",
            "ROG OC Key USB not connected"
        };

        public static string Get(int index)
        {
            return m_strMessages[index];
        }

        public static string GetLastWin32ErrorToString()
        {
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }
    }
}
