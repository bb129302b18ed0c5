using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using HidSharp;

namespace Priteren.Communication.Hid
{
    /// <summary>
    /// Talks to one USB HID device, found by its vendor and product id, through HidSharp.
    /// </summary>
    public class usbGenericHidCommunication
    {
        protected const int WM_DEVICECHANGE = 0x0219;

        public delegate void usbEventsHandler(object sender, EventArgs e);
        public event usbEventsHandler usbEvent;

        // Payload bytes of one report; the report-ID byte comes on top.
        public readonly int TX_BUFFER_SIZE = 64;
        public readonly int RX_BUFFER_SIZE = 64;

        public bool isDeviceAttached { get; private set; }
        public IntPtr Handle { get; private set; }

        // HidSharp exposes no OS handle, so each attach takes the next number.
        private static int m_lastHandle = 0;

        protected int m_vid;
        protected int m_pid;
        protected HidStream m_stream = null;

        public usbGenericHidCommunication(int vid, int pid)
        {
            m_vid = vid;
            m_pid = pid;
            DeviceList.Local.Changed += OnDeviceListChanged;
        }

        /// <summary>
        /// HidSharp reports a device arriving or leaving where Windows sends WM_DEVICECHANGE.
        /// </summary>
        private void OnDeviceListChanged(object sender, DeviceListChangedEventArgs e)
        {
            Message msg = Message.Create(IntPtr.Zero, WM_DEVICECHANGE, IntPtr.Zero, IntPtr.Zero);
            OnWndProc(ref msg);
        }

        protected virtual void OnWndProc(ref Message msg)
        {
        }

        public int ReadTimeout
        {
            get { return m_stream.ReadTimeout; }
            set { m_stream.ReadTimeout = value; }
        }

        public int WriteTimeout
        {
            get { return m_stream.WriteTimeout; }
            set { m_stream.WriteTimeout = value; }
        }

        public bool findHidDevicesEx()
        {
            return DeviceList.Local.GetHidDevices().Any();
        }

        public void findTargetDevice()
        {
            HidDevice device = DeviceList.Local.GetHidDeviceOrNull(m_vid, m_pid);
            if (device == null)
            {
                detachUsbDevice();
                return;
            }
            if (!isDeviceAttached && device.TryOpen(out m_stream))
            {
                Handle = new IntPtr(Interlocked.Increment(ref m_lastHandle));
                isDeviceAttached = true;
            }
            if (usbEvent != null) usbEvent(this, EventArgs.Empty);
        }

        public void detachUsbDevice()
        {
            if (m_stream != null)
                m_stream.Close();
            isDeviceAttached = false;
            if (usbEvent != null) usbEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads one input report and copies up to count payload bytes; 0 on a timeout, a failure
        /// or no device.
        /// </summary>
        public int readFromDevice(ref byte[] buffer, int offset, int count)
        {
            if (!isDeviceAttached)
                return 0;
            try
            {
                byte[] report = new byte[RX_BUFFER_SIZE + 1];
                // HidSharp puts the report ID first; the payload follows it.
                int length = Math.Min(count, m_stream.Read(report) - 1);
                Array.Copy(report, 1, buffer, offset, length);
                return length;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Sends count bytes as consecutive output reports, each led by report ID 0 and padded
        /// with zeros.
        /// </summary>
        public bool writeToDevice(byte[] buffer, int offset, int count)
        {
            if (!isDeviceAttached)
                return false;
            try
            {
                for (int sent = 0; sent < count; sent += TX_BUFFER_SIZE)
                {
                    byte[] report = new byte[TX_BUFFER_SIZE + 1];
                    Array.Copy(buffer, offset + sent, report, 1, Math.Min(TX_BUFFER_SIZE, count - sent));
                    m_stream.Write(report);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
