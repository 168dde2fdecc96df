namespace EP_USB_TEST
{
    public interface IFilePaser
    {
        /// <summary>
        /// Loads the image at path into buf at its addresses; start and end are the lowest and
        /// highest address written (start above end when nothing was written).
        /// </summary>
        void read(string path, byte[] buf, ref ushort start, ref ushort end);
    }
}
