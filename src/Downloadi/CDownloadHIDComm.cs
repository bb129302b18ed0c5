/*
 * Wraps a generic HID connection for one fixed vendor and product ID pair, and turns the base
 * class's usbEvent into separate attach and detach events. Device-change window messages start a
 * new search for the target device. OnUsbEvent compares the current attach state with the last
 * state it reported, so each event fires only when the state changes. Open, IsOpen, Close and
 * Purge give a simple port-like interface over the base class.
 */
using System;
using System.Windows.Forms;
using Priteren;
using Priteren.Communication.Hid;

namespace Priteren.Downloadi
{
    public class CDownloadHIDComm : usbGenericHidCommunication
    {
        protected static readonly UInt16 PID = 0x0020;
        protected static readonly Int16 VID = 0x0461;

        public event EventHandler OnDeviceAttached;
        public event EventHandler OnDeviceUnattached;

        protected byte[] m_txBuffer = null;
        protected byte[] m_rxBuffer = null;
        /// <summary>
        /// The attach state last reported through OnDeviceAttached or OnDeviceUnattached; repeated
        /// usbEvent calls with no change raise nothing.
        /// </summary>
        protected bool m_wasDeviceAttached = false;
        private readonly object m_attachLock = new object();

        public CDownloadHIDComm()
            : base(VID, PID) 
        {
            usbEvent += new usbEventsHandler(OnUsbEvent);
            m_txBuffer = new byte[TX_BUFFER_SIZE];
            m_rxBuffer = new byte[RX_BUFFER_SIZE];
        }

        protected override void OnWndProc(ref System.Windows.Forms.Message msg)
        {
            if (msg.Msg != WM_DEVICECHANGE)
                return;

            findTargetDevice();
        }
        protected void OnUsbEvent(object o, EventArgs e)
        {
            // The lock keeps the check and update of m_wasDeviceAttached together, so only one
            // caller can see a given change and raise its event.
            lock (m_attachLock)
            {
                if (isDeviceAttached && !m_wasDeviceAttached)
                {
                    m_wasDeviceAttached = true;
                    if (OnDeviceAttached != null) OnDeviceAttached(this,null);
                }
                else if (!isDeviceAttached && m_wasDeviceAttached)
                {
                    m_wasDeviceAttached = false;
                    if (OnDeviceUnattached != null) OnDeviceUnattached(this, null);
                }

            }
        }   

        virtual public void Purge()
        {
            if (isDeviceAttached)
            {
                int backup = ReadTimeout;

                // With ReadTimeout set to 1, reads end quickly once no data is waiting, so the
                // loop below reads one byte at a time into m_rxBuffer until a read returns zero or
                // less.
                ReadTimeout = 1;

                while (readFromDevice(ref m_rxBuffer, 0, 1) > 0)
                {
                }
                // The caller's timeout is put back after draining.
                ReadTimeout = backup;
            }
        }

        virtual public bool Open()
        {
            // The target search runs only when findHidDevicesEx returns true; the result is the
            // attach state, so false means no device was found.
            if (findHidDevicesEx())
                findTargetDevice();
            return isDeviceAttached;
        }
        virtual public bool IsOpen()
        {
            return isDeviceAttached;
        }
        virtual public bool Close()
        {
            detachUsbDevice();
            return true;
        }
    }
}
