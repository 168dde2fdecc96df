using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EP_USB_TEST.Tests
{
    /// <summary>
    /// A working folder for the images and a stand-in key folder (ROG_OC_KEY) inside it.
    /// </summary>
    public class KeyFolder : IDisposable
    {
        protected readonly string m_strFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        protected readonly string m_strKey;
        readonly string m_strPrevious = Environment.CurrentDirectory;

        public KeyFolder()
        {
            m_strKey = Path.Combine(m_strFolder, "key");
            Directory.CreateDirectory(m_strKey);
            Environment.CurrentDirectory = m_strFolder;
            Environment.SetEnvironmentVariable("ROG_OC_KEY", m_strKey);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = m_strPrevious;
            Directory.Delete(m_strFolder, true);
        }

        /// <summary>
        /// Writes an Intel HEX image holding data at address, 16 bytes a record.
        /// </summary>
        protected void WriteHex(string name, int address, byte[] data)
        {
            using (StreamWriter sw = new StreamWriter(Path.Combine(m_strFolder, name)))
            {
                for (int idx = 0; idx < data.Length; idx += 16)
                {
                    int iAddress = address + idx;
                    byte[] rec = new byte[] { (byte)Math.Min(16, data.Length - idx), (byte)(iAddress >> 8), (byte)iAddress, 0 }
                        .Concat(data.Skip(idx).Take(16)).ToArray();
                    sw.WriteLine(":" + BitConverter.ToString(rec).Replace("-", "") + string.Format("{0:X2}", (byte)-rec.Sum(b => b)));
                }
                sw.WriteLine(":00000001FF");
            }
        }

        protected static string Text(Control form, string name)
        {
            return form.Controls.Find(name, true)[0].Text;
        }

        /// <summary>
        /// Runs the form's messages until its update has ended, or a minute has passed; returns the message line.
        /// </summary>
        protected static string WaitForUpdate(Form form)
        {
            Thread thread = (Thread)typeof(MainForm).GetField("m_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            DateTime until = DateTime.Now.AddMinutes(1);
            while (thread != null && thread.IsAlive && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return Text(form, "label_Update_msg");
        }
    }
}
