// A stand-in of the USB HID download cable, for machines without one. It is made of HidSharp's
// own device list, device and stream types; the cable reads back each report written to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HidSharp;

namespace Stubs
{
    public class LoopbackDeviceList : DeviceList
    {
        private readonly List<Device> m_devices = new List<Device>();

        // DeviceList.Local has a private setter.
        public static LoopbackDeviceList Install()
        {
            LoopbackDeviceList list = new LoopbackDeviceList();
            typeof(DeviceList).GetProperty("Local").GetSetMethod(true).Invoke(null, new object[] { list });
            return list;
        }

        public LoopbackHidDevice Plug(int vid, int pid)
        {
            LoopbackHidDevice device = new LoopbackHidDevice(vid, pid);
            lock (m_devices) m_devices.Add(device);
            RaiseChanged();
            return device;
        }

        public void Unplug(LoopbackHidDevice device)
        {
            device.m_plugged = false;
            lock (m_devices) m_devices.Remove(device);
            RaiseChanged();
        }

        public override IEnumerable<Device> GetAllDevices()
        {
            lock (m_devices) return m_devices.ToArray();
        }

        public override bool AreDriversBeingInstalled
        {
            get { return false; }
        }
    }

    public class LoopbackHidDevice : HidDevice
    {
        // The report-ID byte and 64 payload bytes.
        private const int REPORT_LENGTH = 65;

        private readonly int m_vid;
        private readonly int m_pid;
        internal volatile bool m_plugged = true;

        internal LoopbackHidDevice(int vid, int pid)
        {
            m_vid = vid;
            m_pid = pid;
        }

        internal void CheckPlugged()
        {
            if (!m_plugged)
                throw new IOException("The cable is unplugged.");
        }

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            CheckPlugged();
            return new LoopbackHidStream(this);
        }

        public override string GetFileSystemName() { return DevicePath; }
        public override string DevicePath { get { return "loopback:" + m_vid + ":" + m_pid; } }
        public override int GetMaxInputReportLength() { return REPORT_LENGTH; }
        public override int GetMaxOutputReportLength() { return REPORT_LENGTH; }
        public override int GetMaxFeatureReportLength() { return 0; }
        public override int VendorID { get { return m_vid; } }
        public override int ProductID { get { return m_pid; } }
        public override int ReleaseNumberBcd { get { return 0; } }
    }

    public class LoopbackHidStream : HidStream
    {
        private readonly LoopbackHidDevice m_device;
        private readonly Queue<byte[]> m_reports = new Queue<byte[]>();

        internal LoopbackHidStream(LoopbackHidDevice device)
            : base(device)
        {
            m_device = device;
            ReadTimeout = 3000;
            WriteTimeout = 3000;
        }

        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            m_device.CheckPlugged();
            lock (m_reports)
            {
                // Reports here come only from this stream's own Write calls, queued per stream,
                // where a real HidSharp stream reads the input reports that the device sends.
                if (m_reports.Count == 0 && !Monitor.Wait(m_reports, ReadTimeout))
                    throw new TimeoutException();
                byte[] report = m_reports.Dequeue();
                int length = Math.Min(count, report.Length);
                Array.Copy(report, 0, buffer, offset, length);
                return length;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            m_device.CheckPlugged();
            byte[] report = new byte[count];
            Array.Copy(buffer, offset, report, 0, count);
            lock (m_reports)
            {
                m_reports.Enqueue(report);
                Monitor.Pulse(m_reports);
            }
        }

        public override void GetFeature(byte[] buffer, int offset, int count)
        {
            // Both feature calls throw NotSupportedException in this stub, where HidSharp
            // exchanges feature reports with the device.
            throw new NotSupportedException();
        }

        public override void SetFeature(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
