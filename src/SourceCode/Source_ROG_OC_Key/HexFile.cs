using System;
using System.IO;

namespace EP_USB_TEST
{
    /// <summary>
    /// Intel HEX image: ":LLAAAATT" + data + checksum on each line.
    /// </summary>
    public class HexFile : IFilePaser
    {
        const byte REC_DATA = 0x00;
        const byte REC_EOF = 0x01;
        const byte REC_EXT_SEGMENT = 0x02;
        const byte REC_EXT_LINEAR = 0x04;

        public void read(string path, byte[] buf, ref ushort start, ref ushort end)
        {
            string[] lines = File.ReadAllLines(path);
            int offset = 0;

            start = 0xFFFF;
            end = 0;
            for (int line = 0; line < lines.Length; line++)
            {
                string rec = lines[line].Trim();
                if (rec.Length == 0)
                    continue;

                byte[] data = new byte[(rec.Length - 1) / 2];
                byte sum = 0;
                for (int idx = 0; idx < data.Length; idx++)
                {
                    data[idx] = Convert.ToByte(rec.Substring(1 + (idx * 2), 2), 16);
                    sum += data[idx];
                }
                if (rec[0] != ':' || data.Length < 5 || data.Length != data[0] + 5 || sum != 0)
                {
                    throw new InvalidDataException(string.Format("{0} line {1:D} is not a correct record", path, line + 1));
                }

                int address = offset + ((data[1] << 8) | data[2]);
                switch (data[3])
                {
                    case REC_DATA:
                        for (int idx = 0; idx < data[0]; idx++)
                        {
                            buf[address + idx] = data[4 + idx];
                            start = (ushort)Math.Min(start, address + idx);
                            end = (ushort)Math.Max(end, address + idx);
                        }
                        break;
                    case REC_EOF:
                        return;
                    case REC_EXT_SEGMENT:
                        offset = ((data[4] << 8) | data[5]) << 4;
                        break;
                    case REC_EXT_LINEAR:
                        offset = ((data[4] << 8) | data[5]) << 16;
                        break;
                }
            }
        }
    }
}
