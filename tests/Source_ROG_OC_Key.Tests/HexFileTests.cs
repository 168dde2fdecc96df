using System.IO;
using Xunit;

namespace EP_USB_TEST.Tests
{
    public class HexFileTests : KeyFolder
    {
        [Fact]
        public void ReadPlacesRecordsAtTheirAddresses()
        {
            byte[] buf = new byte[0x10000];
            ushort start = 0;
            ushort end = 0;
            File.WriteAllText("a.hex", ":020000040000FA\n:0380100001020367\n:0180000080FF\n:00000001FF\n:01900000AAC5\n");
            new HexFile().read("a.hex", buf, ref start, ref end);

            Assert.Equal(new byte[] { 0x80 }, new byte[] { buf[0x8000] });
            Assert.Equal(new byte[] { 1, 2, 3 }, new byte[] { buf[0x8010], buf[0x8011], buf[0x8012] });
            Assert.Equal(0, buf[0x9000]);
            Assert.Equal(0x8000, start);
            Assert.Equal(0x8012, end);

            File.WriteAllText("empty.hex", ":00000001FF\n");
            new HexFile().read("empty.hex", buf, ref start, ref end);
            Assert.True(start > end);
        }

        [Fact]
        public void ReadRefusesALineWhoseChecksumDoesNotAddUp()
        {
            File.WriteAllText("bad.hex", ":0180000080FF\n:0180010081FF\n:00000001FF\n");
            InvalidDataException ex = Assert.Throws<InvalidDataException>(() =>
            {
                ushort start = 0;
                ushort end = 0;
                new HexFile().read("bad.hex", new byte[0x10000], ref start, ref end);
            });
            Assert.Equal("bad.hex line 2 is not a correct record", ex.Message);
        }
    }
}
