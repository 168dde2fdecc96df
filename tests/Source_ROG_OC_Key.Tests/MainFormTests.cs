using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace EP_USB_TEST.Tests
{
    public class MainFormTests : KeyFolder
    {
        [Fact]
        public void StartShowsWhetherTheKeyIsPluggedIn()
        {
            using (MainForm form = new MainForm())
            {
                Assert.Equal(CMessages.Get(1), Text(form, "m_labelMsg"));
                Assert.Equal("ROG OC Key ready", Text(form, "label_Update_msg").Trim());
            }
            Directory.Delete(m_strKey);
            using (MainForm form = new MainForm())
            {
                Assert.Equal(CMessages.Get(2), Text(form, "m_labelMsg"));
            }
        }

        [Fact]
        public void TitleShowsTheVersionOfTheImage()
        {
            using (MainForm form = new MainForm())
            {
                Assert.Equal("ROG OC Key Firmware update", Text(form, "groupBox1"));
            }
            WriteHex("BRIVERIA_OSD.H00", 0x2000, new byte[] { 42, 0, 0 });
            using (MainForm form = new MainForm())
            {
                Assert.Equal("ROG OC Key Firmware update: V1.0.0.42", Text(form, "groupBox1"));
            }
        }

        [Fact]
        public void UpdateWritesAndVerifiesEveryImage()
        {
            Random rnd = new Random(1);
            int[] starts = { 0x1000, 0x8000, 0x8000 };
            byte[][] images = { new byte[0x7100], new byte[0x1234], new byte[0x900], new byte[3000] };
            foreach (byte[] image in images)
                rnd.NextBytes(image);
            for (int bank = 0; bank < 3; bank++)
            {
                WriteHex("BRIVERIA_OSD.H0" + bank, starts[bank], images[bank]);
                File.WriteAllBytes(Path.Combine(m_strKey, "bank" + bank), Enumerable.Repeat((byte)0x5A, 0x10000).ToArray());
            }
            File.WriteAllBytes("BRIVERIA_OSD.H03", images[3]);

            using (MainForm form = new MainForm())
            {
                form.Show();
                ((Button)form.Controls.Find("BTN_Update_Start", true)[0]).PerformClick();
                Assert.Equal("ROG OC Key update finish, please remove USB", WaitForUpdate(form));
            }

            for (int bank = 0; bank < 3; bank++)
            {
                byte[] key = File.ReadAllBytes(Path.Combine(m_strKey, "bank" + bank));
                for (int idx = 0; idx < images[bank].Length; idx++)
                {
                    int address = starts[bank] + idx;
                    Assert.Equal(address >= 0x7000 && address < 0x8000 ? (byte)0x5A : images[bank][idx], key[address]);
                }
                Assert.Equal((byte)0x5A, key[((starts[bank] + images[bank].Length - 1) / 512 + 1) * 512]);
            }
            Assert.Equal(images[3], File.ReadAllBytes(Path.Combine(m_strKey, "spi")).Take(images[3].Length));
            Assert.Equal(new byte[] { 0xEC }, File.ReadAllBytes(Path.Combine(m_strKey, "mode")));
        }

        [Theory]
        [InlineData(false, "none", 0xEC, "ROG OC Key USB is not exist")]
        [InlineData(true, "BRIVERIA_OSD.H03", 0xEC, "Error : .\\BRIVERIA_OSD.H03 is not exist")]
        [InlineData(true, "none", 0x00, "ROG OC Key has already been damaged, it is unable to update")]
        public void UpdateStopsAtItsError(bool plugged, string missing, byte mode, string expected)
        {
            for (int idx = 0; idx < 3; idx++)
                WriteHex("BRIVERIA_OSD.H0" + idx, 0x8000, new byte[] { 1, 2, 3 });
            File.WriteAllBytes("BRIVERIA_OSD.H03", new byte[] { 4, 5, 6 });
            File.Delete(missing);
            File.WriteAllBytes(Path.Combine(m_strKey, "mode"), new byte[] { mode });
            if (!plugged)
                Directory.Delete(m_strKey, true);

            using (MainForm form = new MainForm())
            {
                form.Show();
                ((Button)form.Controls.Find("BTN_Update_Start", true)[0]).PerformClick();
                Assert.Equal(expected, WaitForUpdate(form));
            }
            Assert.False(File.Exists(Path.Combine(m_strKey, "bank0")));
        }

        [Fact]
        public void DeviceChangeFollowsTheKey()
        {
            using (MainForm form = new MainForm())
            {
                Directory.Delete(m_strKey);
                DeviceChange(form, DEVICE_DEF.DBT_DEVICEREMOVECOMPLETE);
                Assert.Equal(CMessages.Get(2), Text(form, "m_labelMsg"));

                Directory.CreateDirectory(m_strKey);
                DeviceChange(form, DEVICE_DEF.DBT_DEVICEARRIVAL);
                Assert.Equal(CMessages.Get(1), Text(form, "m_labelMsg"));
            }
        }

        [Fact]
        public void WindowMovesMinimisesAndCloses()
        {
            MainForm form = new MainForm();
            Point location = Point.Empty;
            FormWindowState state = FormWindowState.Normal;
            form.Shown += delegate
            {
                Cursor.Position = new Point(100, 100);
                Raise(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 20, 0));
                Cursor.Position = new Point(200, 150);
                Raise(form, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 110, 70, 0));
                Raise(form, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 110, 70, 0));
                location = form.Location;

                Raise(form.Controls.Find("pictureBox_mini", true)[0], "OnClick", EventArgs.Empty);
                state = form.WindowState;
                Raise(form.Controls.Find("pictureBox_Close", true)[0], "OnClick", EventArgs.Empty);
            };
            Application.Run(form);

            Assert.Equal(new Point(190, 130), location);
            Assert.Equal(FormWindowState.Minimized, state);
            Assert.True(form.IsDisposed);
        }

        /// <summary>
        /// Passes WM_DEVICECHANGE through the form's WndProc with the structure that Windows writes.
        /// </summary>
        static void DeviceChange(Form form, DEVICE_DEF wParam)
        {
            DM.DEV_BROADCAST_DEVICEINTERFACE_1 inter = new DM.DEV_BROADCAST_DEVICEINTERFACE_1();
            inter.dbcc_size = Marshal.SizeOf(inter);
            inter.dbcc_devicetype = (int)DEVICE_DEF.DBT_DEVTYP_DEVICEINTERFACE;
            HID.HidD_GetHidGuid(ref inter.dbcc_classguid);
            inter.dbcc_name = "\\\\?\\hid#vid_0b05&pid_1867";
            IntPtr lParam = Marshal.AllocHGlobal(inter.dbcc_size);
            Marshal.StructureToPtr(inter, lParam, false);

            object[] args = { Message.Create(form.Handle, (int)DEVICE_DEF.WM_DEVICECHANGE, new IntPtr((int)wParam), lParam) };
            typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
            Marshal.FreeHGlobal(lParam);
        }

        static void Raise(Control control, string name, EventArgs e)
        {
            typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
        }
    }
}
