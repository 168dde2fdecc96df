using System.Drawing;

namespace EP_USB_TEST
{
    public delegate void UpBlockMsgDelegate(string message, Color txt_color);

    public delegate void UpBlockProgressDelegate(int present);
}
