/*
 * Runs a firmware update for a USB device from a borderless WinForms window. The constructor
 * registers for device-interface notifications, and WndProc re-enumerates ports on every arrival
 * or removal, keeping f_gat_status true while at least one port exists. The update button starts a
 * background worker. The worker checks for the four hex files .H00 to .H03, writes up to three
 * banks of MCU image in verified 512-byte blocks, and switches the device's mode. Update_SPI_Flash
 * then streams .H03 into flash page by page. The worker touches the UI only by Invoke onto
 * UpBlockMsg, UpBlockProgress and UpBlockProgressMax, and f_updaing keeps plug events from
 * overwriting its text.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Drawing;

namespace EP_USB_TEST
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Length of every command frame passed to CmdWrite and CmdRead; each frame built below
        /// sets all six bytes, with unused ones zeroed.
        /// </summary>
        const int MAX_CMD_FRAME = 6;
        /// <summary>
        /// Drag state for the borderless window: set on left-button down, cleared on left-button
        /// up, and read on every mouse move.
        /// </summary>
        private bool isMouseDown = false;
        private Point mouseOffset;

        /// <summary>
        /// Replaced by a fresh CUSB at the start of each update phase and closed between phases;
        /// every phase opens m_strUSBSymbolicLinks[0].
        /// </summary>
        CUSB m_usb = null;
        /// <summary>
        /// Result of the latest port enumeration. An empty array means no device is attached;
        /// otherwise element 0 is the port each update phase opens.
        /// </summary>
        string[] m_strUSBSymbolicLinks = new string[0];

        /// <summary>
        /// Handles from RegisterDeviceNotification; IntPtr.Zero means registration failed.
        /// </summary>
        IntPtr m_HidNotification = new IntPtr(0);
        IntPtr m_ComNotification = new IntPtr(0);

        /// <summary>
        /// Relative base path; the hex files are this path plus ".H00" through ".H03".
        /// </summary>
        string BRIVERIA_OSD_File_Name = ".\\BRIVERIA_OSD";

        Thread m_thread = null;

        /// <summary>
        /// True while the last enumeration found a port. It is written on the UI thread by
        /// OnUSBChanged and polled by the worker while it waits for the device to come back.
        /// </summary>
        public bool f_gat_status = false;
        /// <summary>
        /// Set just before the worker starts. While true, plug events still update f_gat_status but
        /// leave the status and progress text alone.
        /// </summary>
        public bool f_updaing = false;

        /// <summary>
        /// Reading this.Handle in InitializeNotification needs the form to exist, so it follows
        /// InitializeComponent. The first enumeration then sets the ready or absent text as a plug
        /// event would, and Load_Hex_Ver puts the .H00 version in the group title.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            InitializeNotification();

            m_strUSBSymbolicLinks = CUSB._EnumPorts_();
            if (m_strUSBSymbolicLinks.Length == 0)
                OnUSBChanged(false);
            else
                OnUSBChanged(true);

            Load_Hex_Ver();
        }

        /// <summary>
        /// Builds one DEV_BROADCAST_DEVICEINTERFACE filter and registers it twice against this
        /// window: first with the HID class GUID from HidD_GetHidGuid, then with the GUID literal
        /// below. WM_DEVICECHANGE then arrives for both interface classes.
        /// </summary>
        private void InitializeNotification()
        {
            DM.DEV_BROADCAST_DEVICEINTERFACE NotiFilter =
                new DM.DEV_BROADCAST_DEVICEINTERFACE();
            // dbcc_size must carry the marshalled size of the struct, so it is taken from
            // Marshal.SizeOf rather than a constant.
            int iSize = Marshal.SizeOf(NotiFilter);
            NotiFilter.dbcc_size = iSize;
            NotiFilter.dbcc_devicetype =
                (int)DEVICE_DEF.DBT_DEVTYP_DEVICEINTERFACE;
            Guid guidHID = Guid.Empty;
            HID.HidD_GetHidGuid(ref guidHID);
            NotiFilter.dbcc_classguid = guidHID;
            // RegisterDeviceNotification takes a pointer, so the filter is copied into unmanaged
            // memory first.
            IntPtr NotiFilterPtr = Marshal.AllocHGlobal(iSize);
            Marshal.StructureToPtr(NotiFilter, NotiFilterPtr, true);

            m_HidNotification =
                DM.RegisterDeviceNotification(this.Handle, NotiFilterPtr,
                (uint)RDNFLAG.DEVICE_NOTIFY_WINDOW_HANDLE);
            // A failed registration shows the Win32 error text in the status label; the second
            // registration still runs.
            if (m_HidNotification == System.IntPtr.Zero)
            {
                SetStatus(CMessages.GetLastWin32ErrorToString(), Color.Black);
            }
            // The buffer is released once the call returns; the managed struct is then reused for
            // the second filter.
            Marshal.FreeHGlobal(NotiFilterPtr);

            //Com
            Guid _GUID_CLASS_COMPORT =
                new Guid(0x86e0d1e0, 0x8089, 0x11d0, 0x9c, 0xe4, 0x08, 0x00, 0x3e, 0x30, 0x1f, 0x73);
            // Only the class GUID changes; dbcc_size and dbcc_devicetype carry over from the HID
            // filter.
            NotiFilter.dbcc_classguid = _GUID_CLASS_COMPORT;
            NotiFilterPtr = Marshal.AllocHGlobal(iSize);
            Marshal.StructureToPtr(NotiFilter, NotiFilterPtr, true);

            m_ComNotification =
                DM.RegisterDeviceNotification(this.Handle, NotiFilterPtr,
                (uint)RDNFLAG.DEVICE_NOTIFY_WINDOW_HANDLE);
            if (m_ComNotification == System.IntPtr.Zero)
            {
                SetStatus(CMessages.GetLastWin32ErrorToString(), Color.Black);
            }
            Marshal.FreeHGlobal(NotiFilterPtr);
        }

        /// <summary>
        /// Device-change messages are inspected first, and every message, including those, still
        /// goes to base.WndProc for default handling.
        /// </summary>
        protected override void WndProc(ref Message wndMessage)
        {
            if (wndMessage.Msg == (int)DEVICE_DEF.WM_DEVICECHANGE)
            {
                OnDeviceChanged(ref wndMessage);
            }
            base.WndProc(ref wndMessage);
        }

        /// <summary>
        /// Acts only on arrival and remove-complete events whose header reports a device-interface
        /// type; other WParam values and device types pass through untouched. A match triggers a
        /// full re-enumeration instead of using the symbolic link in the broadcast, so the result
        /// reflects whether any port remains, not which one changed.
        /// </summary>
        private void OnDeviceChanged(ref Message wndMessage)
        {
            if ((wndMessage.WParam.ToInt32() == (int)DEVICE_DEF.DBT_DEVICEARRIVAL) ||
                (wndMessage.WParam.ToInt32() == (int)DEVICE_DEF.DBT_DEVICEREMOVECOMPLETE))
            {
                DM.DEV_BROADCAST_HDR hdr = (DM.DEV_BROADCAST_HDR)Marshal.PtrToStructure(wndMessage.LParam, typeof(DM.DEV_BROADCAST_HDR));
                if ((int)DEVICE_DEF.DBT_DEVTYP_DEVICEINTERFACE == hdr.dbch_devicetype)
                {
                    DM.DEV_BROADCAST_DEVICEINTERFACE_1 inter = (DM.DEV_BROADCAST_DEVICEINTERFACE_1)Marshal.PtrToStructure(wndMessage.LParam, typeof(DM.DEV_BROADCAST_DEVICEINTERFACE_1));

                    m_strUSBSymbolicLinks = CUSB._EnumPorts_();
                    if (m_strUSBSymbolicLinks.Length == 0)
                        OnUSBChanged(false);
                    else
                        OnUSBChanged(true);
                }
            }
        }

        /// <summary>
        /// bEnable is true when enumeration returned at least one port. f_gat_status is always
        /// updated, because the worker's wait loops depend on it, while the status and progress
        /// text change only when no update is running.
        /// </summary>
        private void OnUSBChanged(bool bEnable)
        {
            if (!bEnable) // on remove
            {
                f_gat_status = false;
                if (!f_updaing)
                {
                    SetStatus(CMessages.Get(2), Color.Gray);
                    // This runs on the UI thread, where Invoke calls the delegate directly; the
                    // single space blanks the progress message.
                    this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { " ", Color.Gray });
                    this.Update();
                }
            }
            else
            {
                f_gat_status = true;
                if (!f_updaing)
                {
                    SetStatus(CMessages.Get(1), Color.Gray);
                    this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { "ROG OC Key ready                      ", Color.Gray });
                    this.Update();
                }
            }
        }

        /// <summary>
        /// Sets m_labelMsg directly without Invoke; every caller in this class runs on the UI
        /// thread.
        /// </summary>
        public void SetStatus(string message, Color txt_color)
        {
            m_labelMsg.ForeColor = txt_color;
            m_labelMsg.Text = message;
        }

        /// <summary>
        /// Tab_select picks where the error goes. Only 1 is handled, posting "Error : " plus the
        /// message to m_labelMsg through UpBlock_ErrorMsg. Any other value only clears the button's
        /// wait cursor.
        /// </summary>
        void HandleException(string strMsgException, int Tab_select)
        {
            string strMsg = string.Format("Error : " + strMsgException);

            switch (Tab_select)
            {
                case 1:
                    this.Invoke(new UpBlockMsgDelegate(UpBlock_ErrorMsg), new object[] { strMsg, Color.Red });
                    break;
            }
            BTN_Update_Start.UseWaitCursor = false;
        }

        /// <summary>
        /// Refuses to start when no device is present, blanks the progress text, and starts
        /// OSD_File_check on a new background thread. The sleeps and USB transfers therefore run
        /// off the UI thread, and that thread does not keep the process alive after the form
        /// closes.
        /// </summary>
        private void BTN_Update_Start_Click(object sender, EventArgs e)
        {
            try
            {
                BTN_Update_Start.TabStop = false;
                label_Update_msg.Focus();

                if (!f_gat_status)
                {
                    string strMsg = string.Format("ROG OC Key USB is not exist");
                    this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                    this.Update();

                    return;
                }

                string str = string.Format("  ");
                this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { str, Color.Gray });
                this.Update();

                if (m_thread != null)
                {
                    if ((m_thread.ThreadState & System.Threading.ThreadState.Running) == System.Threading.ThreadState.Running)
                    {
                        m_thread.Abort();
                        m_thread = null;
                    }
                }
                // A new worker is created on every click; any previous one has just been handled
                // above.
                m_thread = new Thread(new ThreadStart(OSD_File_check));
                if (m_thread != null)
                {
                    // f_updaing is set before Start so a plug event during the update cannot
                    // overwrite its messages.
                    f_updaing = true;
                    BTN_Update_Start.UseWaitCursor = true;
                    m_thread.IsBackground = true;
                    m_thread.Start();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex.Message, 1);
            }
        }

        /// <summary>
        /// Worker entry point. All four files, .H00 through .H03, must exist before the device is
        /// touched, so a missing file stops the update with nothing written. After a two-second
        /// pause it calls Update_EP_MCU, which chains into Update_SPI_Flash on success. Red text
        /// posted through UpBlockMsg also clears the wait cursor.
        /// </summary>
        public void OSD_File_check()
        {
            try
            {
                string OSD_File_Name = BRIVERIA_OSD_File_Name;
                string file_path;
                byte idx;

                //check file
                {
                    string strMsg = string.Format("ROG OC Key update... don't remove USB");
                    this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Gray });

                    //check files
                    for (idx = 0; idx < (3 + 1); idx++)
                    {
                        // "{0:D02}" pads the index to two digits, so idx 3 gives
                        // ".\BRIVERIA_OSD.H03".
                        file_path = OSD_File_Name + ".H" + string.Format("{0:D02}", idx);
                        if (File.Exists(file_path) == false)
                        {
                            strMsg = string.Format("Error : " + file_path + " is not exist");
                            this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                            return;
                        }
                    }

                    Thread.Sleep(2000);
                }

                //update MCU
                Update_EP_MCU();
            }
            catch (Exception ex)
            {
                HandleException(ex.Message, 1);
            }
        }

        /// <summary>
        /// For each bank file .H00 to .H02, loads the image into a 64 KB buffer and writes its
        /// address range to the device in 512-byte blocks, verifying each by reading it back.
        /// Before bank 0 it checks or switches the device's mode. After all banks it switches the
        /// mode again, and if the status query then returns 0xEC, it hands over to
        /// Update_SPI_Flash. state becomes false on the first failure and ends both loops.
        /// </summary>
        public void Update_EP_MCU()
        {
            try
            {
                // Blocks 0x38 to 0x3F inclusive are skipped in every bank: 0x38 × 512 = 0x7000 and
                // 0x3F × 512 + 511 = 0x7FFF, so addresses 0x7000 to 0x7FFF are never sent.
                ushort EndIndexForSet = 0x3F;
                ushort BeginIndexForSet = 0x38;

                UInt16 u16BlockAddress = 0;
                string strMsg;
                string OSD_File_Name = BRIVERIA_OSD_File_Name;
                string file_path;
                byte BankID;

                // 0x10000 bytes spans the whole 16-bit address range the start and end values can
                // express.
                byte[] xdata = new byte[0x10000];
                // Per-bank start and end addresses, filled by HexFile.read through ref parameters.
                ushort[] m_u16StartAddress = new ushort[3];
                ushort[] m_u16EndAddress = new ushort[3];

                byte ack = 0;
                byte[] powerData = new byte[MAX_CMD_FRAME];
                // rbuf is one byte longer than wbuf because the read-back data is compared from
                // rbuf[1]; rbuf[0] is not part of the data.
                byte[] rbuf = new byte[512 + 1];
                byte[] wbuf = new byte[512];
                bool status, status2;

                bool state = true;
                bool f_bootNewFw = false;

                int idx2 = 0;
                int idx_check = 0;
                int cnt = 0;


                //~ Step 2: Max Value of Progress
                this.Invoke(new UpBlockProgressDelegate(UpBlockProgressMax), new object[] { 300 });

                //check file
                for (BankID = 0; BankID < (2 + 1) && state; BankID++)
                {
                    // For example, BankID 2 gives ".\BRIVERIA_OSD.H02".
                    file_path = OSD_File_Name + ".H" + string.Format("{0:D02}", BankID);

                    if (File.Exists(file_path) == true)
                    {
                        // The image is refilled with 0xFF before each bank, so addresses the file
                        // leaves unset are sent as 0xFF rather than as leftovers from the previous
                        // bank.
                        memset(xdata, 0xFF, xdata.Length);

                        //file load
                        IFilePaser crp = new HexFile();
                        crp.read(file_path, xdata, ref m_u16StartAddress[BankID], ref m_u16EndAddress[BankID]);

                        if (BankID != 0)
                        {
                            // Banks 1 and 2 never start below 0x8000; a reported start of 0x1234
                            // becomes 0x8000.
                            m_u16StartAddress[BankID] = m_u16StartAddress[BankID] < 0x8000 ? (ushort)(0x8000) : m_u16StartAddress[BankID];
                        }

                        if (BankID == 0)
                        {
                            // Bank 0 is rejected if it starts at 0x0000 or its start is above its
                            // end; the message shows both as four-digit hex.
                            if (m_u16StartAddress[0] == 0x0000 || (m_u16StartAddress[BankID] > m_u16EndAddress[BankID]))
                            {
                                strMsg = string.Format("File(" + file_path + ") is not correct [0x{0:X4} - 0x{1:X4}]", m_u16StartAddress[BankID], m_u16EndAddress[BankID]);
                                this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                                state = false;
                                break;
                            }

                            //init progress
                            idx_check = 5;
                            this.Invoke(new UpBlockProgressDelegate(UpBlockProgress), new object[] { idx_check });


                            //check magic key
                            do
                            {
                                // Each pass opens a new handle, sends the 0xBB query frame and
                                // checks byte 1 of the reply. 0xBB sets f_bootNewFw and ends the
                                // loop. 0xEC sends the 0xBB,0xBB frame, waits for the device, and
                                // loops again. Any other value stops the update.
                                m_usb = new CUSB();
                                m_usb.Open(m_strUSBSymbolicLinks[0]);
                                powerData[0] = 0xBB;
                                powerData[1] = 0x00;
                                powerData[2] = 0;
                                powerData[3] = 0;
                                powerData[4] = 0;
                                powerData[5] = 0;
                                m_usb.CmdRead(ref powerData);
                                if (powerData[1] == 0xBB)
                                {
                                    f_bootNewFw = true;
                                }
                                else if (powerData[1] != 0xEC)
                                {
                                    strMsg = string.Format("ROG OC Key has already been damaged, it is unable to update");
                                    this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                                    state = false;
                                    break;
                                }
                                else
                                {
                                    //magic
                                    strMsg = string.Format("ROG OC Key update - [0] ...");
                                    this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Gray });
                                    powerData[0] = 0xBB;
                                    powerData[1] = 0xBB;
                                    powerData[2] = 0;
                                    powerData[3] = 0;
                                    powerData[4] = 0;
                                    powerData[5] = 0;
                                    status2 = m_usb.CmdWrite(powerData, ref ack);
                                    if (status2 == false)
                                    {
                                        strMsg = string.Format("ROG OC Key update - [0] mode entry FAIL");
                                        this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                                        state = false;
                                        break;
                                    }

                                    // Closed before the wait; the next pass opens a new handle on
                                    // m_strUSBSymbolicLinks[0], which the plug handler may have
                                    // refreshed in the meantime.
                                    m_usb.Close();

                                    for (idx2 = 0; idx2 < 4; idx2++)
                                    {
                                        strMsg = string.Format("ROG OC Key update - [0] {00:D03}", idx2);
                                        this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Gray });

                                        // Each tick adds idx2 × 2, so from 5 the bar steps through
                                        // 5, 7, 11, 17 over two seconds.
                                        idx_check = idx_check + (idx2 * 2);

                                        if (idx_check > 99)
                                            idx_check = 99;

                                        this.Invoke(new UpBlockProgressDelegate(UpBlockProgress), new object[] { idx_check });
                                        Thread.Sleep(500);
                                    }

                                    // Polls every 500 ms, at most 40 times (about 20 s), until
                                    // f_gat_status has been true on five polls in a row; one false
                                    // poll resets the count. From 17, five true polls take the bar
                                    // to 19, 23, 29, 37, 47.
                                    cnt = 0;
                                    int iTimeout = 40;
                                    while (cnt < 5 && iTimeout-- > 0)
                                    {
                                        if (f_gat_status)
                                        {
                                            cnt++;
                                            idx_check = idx_check + (cnt * 2);

                                            if (idx_check > 99)
                                                idx_check = 99;

                                            this.Invoke(new UpBlockProgressDelegate(UpBlockProgress), new object[] { idx_check });
                                        }
                                        else
                                        {
                                            cnt = 0;
                                        }

                                        Thread.Sleep(500);
                                    }

                                    // Because && short-circuits, the counter is decremented only
                                    // while cnt < 5. It reaches -1 only after all 40 polls, so a
                                    // success leaves it at 0 or above.
                                    if (iTimeout < 0)
                                    {
                                        strMsg = string.Format("ROG OC Key update - [0] ... Timeout");
                                        this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                                        state = false;
                                        break;
                                    }

                                }
                            } while (f_bootNewFw == false);

                            // A failure inside the do-loop only leaves that loop; this break also
                            // leaves the bank loop.
                            if (state == false)
                            {
                                break;
                            }

                        }
                        else
                        {
                            // For banks 1 and 2, a start above the end ends the bank loop without
                            // clearing state, so the mode switch after the loop still runs. For
                            // example, a file whose data all lies below 0x8000 has its start
                            // raised to 0x8000, past its end.
                            if (m_u16StartAddress[BankID] > m_u16EndAddress[BankID])
                            {
                                break;
                            }
                        }


                        // Start rounds down and end rounds up to a block index. EndIndex only
                        // sizes the progress bar. The write loop runs through end / 512 inclusive,
                        // which already covers the block holding the last byte: an end of 0x9A10
                        // gives 77, the block at 0x9A00.
                        UInt16 StartIndex = (ushort)(m_u16StartAddress[BankID] / 512);
                        UInt16 EndIndex = (ushort)(m_u16EndAddress[BankID] / 512);
                        if (m_u16EndAddress[BankID] % 512 != 0)
                        {
                            EndIndex++;
                        }

                        //Set Bank ID
                        m_usb = new CUSB();
                        m_usb.Open(m_strUSBSymbolicLinks[0]);

                        powerData[0] = 0xAB;
                        powerData[1] = BankID;
                        powerData[2] = 0;
                        powerData[3] = 0;
                        powerData[4] = 0;
                        powerData[5] = 0;
                        status2 = m_usb.CmdWrite(powerData, ref ack);
                        if (status2 == false)
                        {
                            strMsg = string.Format("ROG OC Key update - [0] Set Bank FAIL");
                            this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                            state = false;
                            break;
                        }

                        // The progress maximum is EndIndex + 30, and the value posted below is the
                        // block index, always below that maximum.
                        this.Invoke(new UpBlockProgressDelegate(UpBlockProgressMax), new object[] { EndIndex + 30 });
                        for (idx2 = StartIndex; idx2 <= (m_u16EndAddress[BankID] / 512) && state; idx2++)
                        {
                            if ((idx2 >= BeginIndexForSet) && (idx2 <= EndIndexForSet))
                            {
                                continue;
                            }
                            // Block 0x40 gives 0x8000. The largest index, 0xFFFF / 512 = 127,
                            // gives 0xFE00, so the UInt16 cast keeps the value.
                            u16BlockAddress = (UInt16)(idx2 * 512);

                            Array.Copy(xdata, u16BlockAddress, wbuf, 0, 512);

                            this.Invoke(new UpBlockProgressDelegate(UpBlockProgress), new object[] { idx2 });

                            // Address frame: 0xAA, then the block address high byte and low byte;
                            // 0x8000 is sent as 0x80, 0x00.
                            powerData[0] = 0xAA;
                            powerData[1] = (byte)(u16BlockAddress >> 8);
                            powerData[2] = (byte)u16BlockAddress;
                            powerData[3] = 0;
                            powerData[4] = 0;
                            powerData[5] = 0;
                            status2 = m_usb.CmdWrite(powerData, ref ack);
                            if (status2 == false)
                            {
                                strMsg = string.Format("ROG OC Key update - [{0:D}] Set Addrs FAIL", BankID + 1);
                                this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                                state = false;
                                break;
                            }

                            // The bank shows one-based, so bank 0 block 16 reads "[1] 016".
                            strMsg = string.Format("ROG OC Key update - [{0:D}] {1:D03}", (BankID + 1), u16BlockAddress / 512);
                            this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Gray });

                            status = m_usb.WriteBlock(wbuf, ref powerData, ref ack);
                            if (status == false)
                            {
                                strMsg = string.Format("ROG OC Key update - [{0:D}] WBlock FAIL - B{1:D} Addr 0x{2:X4}", (BankID + 1), BankID, u16BlockAddress);
                                this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                                state = false;
                                break;
                            }

                            status2 = m_usb.ReadBlock(ref rbuf, ref powerData, ref ack);
                            if (status2 == false)
                            {
                                strMsg = string.Format("ROG OC Key update - [{0:D}] RBlock FAIL - B{1:D} Addr 0x{2:X4}", (BankID + 1), BankID, u16BlockAddress);
                                this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                                state = false;
                                break;
                            }

                            // Compares all 512 bytes and reports the first mismatch with its
                            // absolute address u16BlockAddress + idx_check. The break leaves only
                            // this loop; state = false then ends the block and bank loops through
                            // their conditions.
                            for (idx_check = 0; idx_check < (512); idx_check++)
                            {
                                if (wbuf[idx_check] != rbuf[idx_check + 1])
                                {
                                    strMsg = string.Format("ROG OC Key update - [{0:D}] VF FAIL - B{1:D} Addr0x{2:X4},W=0x{3:X2} R=0x{4:X2}", (BankID + 1), BankID, (u16BlockAddress + idx_check), (wbuf[idx_check]), rbuf[idx_check + 1]);
                                    this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                                    state = false;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A missing bank file is only reported; state stays true and the next bank
                        // is tried.
                        strMsg = string.Format("ROG OC Key update - " + file_path + " is not exist");
                        this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                    }
                }//for file check

                //~ Step 4: Action
                m_usb.Close();

                // Runs only when no bank failed. It resets the progress to 60 of 300, sends the
                // 0xBB,0xEC frame, waits for the device as in bank 0, and queries the status
                // again. A reply of 0xEC in byte 1 starts Update_SPI_Flash.
                if (state)
                {
                    strMsg = string.Format("ROG OC Key update - [4] ...");
                    this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Gray });
                    this.Invoke(new UpBlockProgressDelegate(UpBlockProgressMax), new object[] { 300 });
                    idx_check = 60;
                    this.Invoke(new UpBlockProgressDelegate(UpBlockProgress), new object[] { idx_check });

                    m_usb = new CUSB();
                    m_usb.Open(m_strUSBSymbolicLinks[0]);

                    powerData[0] = 0xBB; //BB
                    powerData[1] = 0xEC;
                    powerData[2] = 0;
                    powerData[3] = 0;
                    powerData[4] = 0;
                    powerData[5] = 0;
                    status2 = m_usb.CmdWrite(powerData, ref ack);
                    if (status2 == false)
                    {
                        strMsg = string.Format("ROG OC Key update - [4] mode entry FAIL");
                        this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                    }
                    else
                    {
                        m_usb.Close();

                        //wait 2 second
                        for (idx2 = 0; idx2 < 4; idx2++)
                        {
                            strMsg = string.Format("ROG OC Key update - [4] {00:D03}", idx2);
                            this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Gray });

                            // From 60 the ticks add 0, 2, 4, 6, giving 72. The polls below add 2,
                            // 4, 6, 8, 10 for 74, 78, 84, 92, then 102, which is capped to 95.
                            idx_check = idx_check + (idx2 * 2);

                            if (idx_check > 99)
                                idx_check = 99;

                            this.Invoke(new UpBlockProgressDelegate(UpBlockProgress), new object[] { idx_check });
                            Thread.Sleep(500);
                        }

                        cnt = 0;
                        int timeout = 40;
                        while (cnt < 5 && timeout-- > 0)
                        {
                            if (f_gat_status)
                            {
                                cnt++;
                                idx_check = idx_check + (cnt * 2);

                                if (idx_check > 95)
                                    idx_check = 95;

                                this.Invoke(new UpBlockProgressDelegate(UpBlockProgress), new object[] { idx_check });
                            }
                            else
                            {
                                cnt = 0;
                            }

                            Thread.Sleep(500);
                        }

                        // A timeout here is only reported; the status query below still runs.
                        if (timeout < 0)
                        {
                            strMsg = string.Format("ROG OC Key update - [4] mode entry ... Timeout");
                            this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                        }


                        m_usb = new CUSB();
                        m_usb.Open(m_strUSBSymbolicLinks[0]);

                        powerData[0] = 0xBB;
                        powerData[1] = 0x00;
                        powerData[2] = 0;
                        powerData[3] = 0;
                        powerData[4] = 0;
                        powerData[5] = 0;
                        m_usb.CmdRead(ref powerData);
                        if (powerData[1] == 0xEC)
                        {
                            // The bar is set back to 50 before the flash stage; Update_SPI_Flash
                            // reports its own result.
                            idx_check = 50;
                            this.Invoke(new UpBlockProgressDelegate(UpBlockProgress), new object[] { idx_check });
                            Update_SPI_Flash();
                        }
                        else
                        {
                            strMsg = string.Format("ROG OC Key update - [4] FAIL");
                            this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                        }
                        m_usb.Close();
                    }
                }

                BTN_Update_Start.UseWaitCursor = false;
            }
            catch (Exception ex)
            {
                // On an exception, f_updaing is cleared so plug events can update the text again.
                f_updaing = false;
                HandleException(ex.Message, 1);
            }
        }

        /// <summary>
        /// Confirms the device answers 0xEC to the status query, then reads .H03 whole and sends
        /// 0x0A and 0x0E. For each 512-byte page it sends the page index (0x01), the data
        /// (WriteBlock), 0x02 and 0x03, then reads the page back and compares. A final 0x0B ends
        /// the sequence. Each CmdWrite here must return true and set ack to 0xCE; any failure
        /// reports and returns at once.
        /// </summary>
        public void Update_SPI_Flash()
        {
            try
            {
                int idx5 = 0;
                int idx = 0;
                bool status, status2;
                bool state = true;
                int iTimeout = 0;


                //SPI flash paramater
                int AddrsCnt = 0;
                // Page size of 0x200 = 512 bytes, equal to the length of wbuf.
                int size = 0x200;

                long Flash_Size = 0;


                byte[] xdata = { };
                string file_path = "";
                string strMsg = "";
                byte ack = 0;
                byte[] powerData = new byte[MAX_CMD_FRAME];
                byte[] rbuf = new byte[512 + 1];
                byte[] wbuf = new byte[512];

                string OSD_File_Name_SPI = BRIVERIA_OSD_File_Name;

                //check MCU in SPI flash
                m_usb = new CUSB();
                m_usb.Open(m_strUSBSymbolicLinks[0]);

                powerData[0] = 0xBB;
                powerData[1] = 0x00;
                powerData[2] = 0;
                powerData[3] = 0;
                powerData[4] = 0;
                powerData[5] = 0;
                m_usb.CmdRead(ref powerData);
                if (powerData[1] != 0xEC)
                {
                    strMsg = string.Format("ROG OC Key damaged, please update ROG OC Key again");
                    this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                    return;
                }

                //find SPI flash hex Flie
                file_path = OSD_File_Name_SPI + ".H03";
                if (File.Exists(file_path) == false)
                {
                    strMsg = string.Format("Error : " + file_path + " is not exist");
                    this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                    return;
                }

                FileStream fs = File.OpenRead(file_path);
                Flash_Size = fs.Length;

                // An empty .H03 skips the device commands and shows "File is Not Exist".
                if (Flash_Size != 0)
                {

                    // The array has size spare bytes past the file's end, so the last partial page
                    // can be copied in full; the spare bytes stay zero. A 1000-byte file gives
                    // 1512 bytes, and page 1 copies bytes 512 to 1023, of which bytes 1000 to 1023
                    // are zero.
                    xdata = new byte[Flash_Size + size];
                    long ccc = 0;
                    // Reads byte by byte up to the length taken above, so ReadByte's -1 end marker
                    // is never stored.
                    while (ccc < Flash_Size)
                    {
                        xdata[ccc] = (byte)(fs.ReadByte());
                        ccc++;
                    }

                    fs.Close();

                    strMsg = string.Format("ROG OC Key update - [5] 000");
                    this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Gray });

                    powerData[0] = 0x0A;
                    powerData[1] = 0x01;
                    powerData[2] = 0;
                    powerData[3] = 0;
                    powerData[4] = 0;
                    powerData[5] = 0;
                    status2 = m_usb.CmdWrite(powerData, ref ack);
                    // Success needs both a true return and an ack of 0xCE; the message shows
                    // whatever ack came back.
                    if ((status2 == false) || (ack != 0xCE))
                    {
                        strMsg = string.Format("ROG OC Key update - [5] 000 fail - 0x{0:X2} ", ack);
                        this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                        return;
                    }

                    Thread.Sleep(1000);

                    strMsg = string.Format("ROG OC Key update - [5] 001");
                    this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Gray });

                    powerData[0] = 0x0E;
                    powerData[1] = 0x01;
                    powerData[2] = 0;
                    powerData[3] = 0;
                    powerData[4] = 0;
                    powerData[5] = 0;
                    status2 = m_usb.CmdWrite(powerData, ref ack);
                    if ((status2 == false) || (ack != 0xCE))
                    {
                        // Each known ack value from 0x0E gets its own message; any other value,
                        // including 0xCE with a false return, gets the generic "Fail".
                        if (ack == 0xCA)
                        {
                            strMsg = string.Format("ROG OC Key update - [5] 001 (0x{0:X2}) - ADV Fail", ack);
                        }
                        else if (ack == 0xCC)
                        {
                            strMsg = string.Format("ROG OC Key update - [5] 001 (0x{0:X2}) - Erase Fail (time out)", ack);
                        }
                        else if (ack == 0xCF)
                        {
                            strMsg = string.Format("ROG OC Key update - [5] 001 (0x{0:X2}) - Erase Fail", ack);
                        }
                        else if (ack == 0xCB)
                        {
                            strMsg = string.Format("ROG OC Key update - [5] 001 (0x{0:X2}) - Flash Busy", ack);
                        }
                        else
                        {
                            strMsg = string.Format("ROG OC Key update - [5] 001 (0x{0:X2}) - Fail", ack);
                        }
                        this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                        return;
                    }

                    // Pages rounded up: 1000 bytes is 1 page with 488 left over, so 2 pages.
                    AddrsCnt = (int)(Flash_Size / size);
                    if ((Flash_Size % size) != 0)
                    {
                        AddrsCnt++;
                    }

                    // Progress maximum is the page count plus 60. Page idx posts idx + 50, so the
                    // last page posts AddrsCnt + 49, and the finish step fills the bar.
                    iTimeout = AddrsCnt + 60;
                    this.Invoke(new UpBlockProgressDelegate(UpBlockProgressMax), new object[] { iTimeout });

                    for (idx = 0; idx < AddrsCnt; idx++)
                    {
                        for (idx5 = 0; idx5 < size; idx5++)
                        {
                            wbuf[idx5] = xdata[(idx * size) + idx5];
                        }

                        powerData[0] = 0x01;
                        // Sends the page index, not a byte address, high byte first; page 300 is
                        // sent as 0x01, 0x2C.
                        powerData[1] = (byte)(idx >> 8);
                        powerData[2] = (byte)(idx);
                        powerData[3] = 0;
                        powerData[4] = 0;
                        powerData[5] = 0;
                        status2 = m_usb.CmdWrite(powerData, ref ack);
                        if ((status2 == false) || (ack != 0xCE))
                        {
                            strMsg = string.Format("ROG OC Key update - [5] SetIndex FAIL - 0x{0:X2} ", ack);
                            this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                            state = false;
                            return;
                        }

                        this.Invoke(new UpBlockProgressDelegate(UpBlockProgress), new object[] { idx + 50 });

                        // The label shows one-based page numbers, while failure messages show the
                        // zero-based idx.
                        strMsg = string.Format("ROG OC Key update - [5] {0:D03}", idx + 1);
                        this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Gray });

                        status = m_usb.WriteBlock(wbuf, ref powerData, ref ack);
                        if (status == false)
                        {
                            strMsg = string.Format("ROG OC Key update - [5] WBlock[{0:D4}] FAIL", idx);
                            this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                            state = false;
                            return;
                        }

                        powerData[0] = 0x02;
                        powerData[1] = 0x01;
                        powerData[2] = 0;
                        powerData[3] = 0;
                        powerData[4] = 0;
                        powerData[5] = 0;
                        status2 = m_usb.CmdWrite(powerData, ref ack);
                        if ((status2 == false) || (ack != 0xCE))
                        {
                            strMsg = string.Format("ROG OC Key update - [5] WPage[{0:D4}] FAIL", idx);
                            this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                            state = false;
                            return;
                        }

                        powerData[0] = 0x03;
                        powerData[1] = 0x01;
                        powerData[2] = 0;
                        powerData[3] = 0;
                        powerData[4] = 0;
                        powerData[5] = 0;
                        status2 = m_usb.CmdWrite(powerData, ref ack);
                        if ((status2 == false) || (ack != 0xCE))
                        {
                            strMsg = string.Format("ROG OC Key update - [5] RPage[{0:D4}] FAIL", idx);
                            this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                            state = false;
                            return;
                        }

                        status2 = m_usb.ReadBlock(ref rbuf, ref powerData, ref ack);
                        if (status2 == false)
                        {
                            strMsg = string.Format("ROG OC Key update - [5] RBlock[{0:D4}] FAIL", idx);
                            this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                            state = false;
                            return;
                        }

                        for (idx5 = 0; idx5 < size; idx5++)
                        {
                            // Read-back data again starts at rbuf[1], as in the bank stage.
                            if (wbuf[idx5] != rbuf[idx5 + 1])
                            {
                                strMsg = string.Format("ROG OC Key update - [5] VF FAIL - [{0:D}][{1:D}] W=0x{2:X2} R=0x{3:X2}", idx, idx5, wbuf[idx5], rbuf[idx5 + 1]);
                                this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                                state = false;
                                return;
                            }
                        }
                    }

                    // Every failure inside the loop returns, so this is reached only after all
                    // pages have been written and verified.
                    if (idx == AddrsCnt && (state == true))
                    {
                        // Sends the final 0x0B command. On an ack of 0xCE it waits one second,
                        // fills the progress bar, shows the finish message and clears f_updaing.
                        powerData[0] = 0x0B;
                        powerData[1] = 0x01;
                        powerData[2] = 0;
                        powerData[3] = 0;
                        powerData[4] = 0;
                        powerData[5] = 0;
                        m_usb.CmdWrite(powerData, ref ack);
                        if ((status2 == false) || (ack != 0xCE))
                        {
                            strMsg = string.Format("ROG OC Key update - [5] Reset ROG OC Key FAIL");
                            this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                            return;
                        }
                        Thread.Sleep(1000);

                        this.Invoke(new UpBlockProgressDelegate(UpBlockProgress), new object[] { iTimeout });
                        strMsg = string.Format("ROG OC Key update finish, please remove USB");
                        this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Gray });

                        // Apart from the exception handlers, this is the only place f_updaing goes
                        // back to false.
                        f_updaing = false;
                    }

                    m_usb.Close();
                }
                else
                {
                    strMsg = string.Format("Error : File is Not Exist");
                    this.Invoke(new UpBlockMsgDelegate(UpBlockMsg), new object[] { strMsg, Color.Red });
                }
                BTN_Update_Start.UseWaitCursor = false;
            }
            catch (Exception ex)
            {
                f_updaing = false;
                HandleException(ex.Message, 1);
            }
        }

        /// <summary>
        /// Keeps the grabbed point under the cursor. Pressing at client (40,10) stores (-40,-10),
        /// so with the cursor at screen (500,300) the form moves to (460,290).
        /// </summary>
        private void Form1_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (this.isMouseDown)
            {
                Point mousePos = Control.MousePosition;

                mousePos.Offset(this.mouseOffset.X, this.mouseOffset.Y);
                this.Location = mousePos;
            }
        }

        private void Form1_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                this.isMouseDown = false;
            }
        }

        private void Form1_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Negated client coordinates of the press, added to the screen cursor position on
                // each move.
                int xOffset = -e.X;
                int yOffset = -e.Y;
                this.mouseOffset = new Point(xOffset, yOffset);
                this.isMouseDown = true;
            }
        }

        public void Load_Hex_Ver()
        {
            int ver_num = 0;
            string ver_str = " ";
            byte[] img_ver_ascii = new byte[15];
            DateTime img_ver_date;
            int idx = 0;
            byte[] buf = new byte[0x10000];
            ushort[] u16StartAddress = new ushort[1];
            ushort[] u16EndAddress = new ushort[1];

            string OSD_File_H_Name = BRIVERIA_OSD_File_Name + ".H00";

            if (File.Exists(OSD_File_H_Name) == true)
            {
                //file load
                IFilePaser crp = new HexFile();
                crp.read(OSD_File_H_Name, buf, ref u16StartAddress[0], ref u16EndAddress[0]);

                ver_num = buf[0x2000];
                // Copies at most 15 bytes from 0x2050 and stops at the first zero; idx ends as the
                // string length used below.
                for (idx = 0; idx < 15; idx++)
                {
                    if (buf[0x2050 + idx] != 0)
                        img_ver_ascii[idx] = buf[0x2050 + idx];
                    else
                        break;
                }

                // Decodes with Encoding.Default, the system's default code page, and only the
                // upper-cased text is checked for "BETA".
                ver_str = System.Text.Encoding.Default.GetString(img_ver_ascii, 0, idx);

                if (ver_str.ToUpper().Contains("BETA"))
                {
                    img_ver_date = System.IO.File.GetLastWriteTime(OSD_File_H_Name);
                    string img_ver_str = img_ver_date.ToShortDateString();
                    groupBox1.Text = string.Format("ROG OC Key Firmware update: V1.0.0.{0:D}", ver_num);
                }
                else
                {
                    groupBox1.Text = string.Format("ROG OC Key Firmware update: V1.0.0.{0:D}", ver_num);
                }

                this.Update();
            }

        }

        /// <summary>
        /// Invoke target used by HandleException: sets the error text on m_labelMsg and repaints it
        /// immediately.
        /// </summary>
        public void UpBlock_ErrorMsg(string message, Color txt_color)
        {
            m_labelMsg.Text = message;
            m_labelMsg.Refresh();
            this.Update();
        }

        public void UpBlock_ErrorMsg_visable(bool b_Visible)
        {
            m_labelMsg.Visible = b_Visible;
            this.Update();
        }

        /// <summary>
        /// Runs on the UI thread through Invoke. Red or Green text clears the button's wait cursor,
        /// so every failure message ends the busy state shown. Refresh and Update repaint at once,
        /// so each step's text is visible before the worker's next call.
        /// </summary>
        public void UpBlockMsg(string message, Color txt_color)
        {
            label_Update_msg.Text = message;
            label_Update_msg.Refresh();

            if (txt_color == Color.Red)
            {
                BTN_Update_Start.UseWaitCursor = false;
            }
            if (txt_color == Color.Green)
            {
                BTN_Update_Start.UseWaitCursor = false;
            }

            this.Update();
        }

        /// <summary>
        /// The value must lie within the bar's current Minimum and Maximum, or ProgressBar throws
        /// ArgumentOutOfRangeException, which reaches the worker's catch through Invoke.
        /// </summary>
        public void UpBlockProgress(int present)
        {
            progressBar1.Value = present;
            progressBar1.Refresh();

            this.Update();
        }

        /// <summary>
        /// Empties the bar and sets a new maximum; each update phase calls this before posting its
        /// own values.
        /// </summary>
        public void UpBlockProgressMax(int present)
        {
            progressBar1.Value = 0;
            progressBar1.Maximum = present;
            progressBar1.Refresh();

            this.Update();
        }


        /// <summary>
        /// Fills the first size bytes with val; a size larger than buf.Length throws
        /// IndexOutOfRangeException once idx passes the end.
        /// </summary>
        public static void memset(byte[] buf, byte val, int size)
        {
            for (int idx = 0; idx < size; idx++)
            {
                buf[idx] = val;
            }

        }

        /// <summary>
        /// The designer sets FormBorderStyle to None, so these picture boxes stand in for the close
        /// and minimize buttons.
        /// </summary>
        private void pictureBox_Close_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void pictureBox_mini_Click(object sender, EventArgs e)
        {
            this.WindowState = FormWindowState.Minimized;
        }
    }
}
