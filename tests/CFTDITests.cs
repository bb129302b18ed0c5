/*
 * Tests CFTDI over a loopback cable that returns each report written to it. Each test class
 * instance installs a fresh, empty list into DeviceList.Local and then makes its CFTDI, so tests
 * plug only the cables they need. Because that list is static, parallel runs are turned off. The
 * helpers OpenCable, Write and Read assert FT_OK, so a test fails at the first helper call that
 * does not succeed. Most tests then check one rule: how bytes split into 64-byte reports, how
 * leftover bytes carry over between reads, and what a timeout, a purge, a close or an unplugged
 * cable returns.
 */
using System.Diagnostics;
using System.Linq;
using Priteren.Downloadi;
using Stubs;
using Xunit;

// DeviceList.Local is static, and each test installs its own stand-in of the cable there.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Priteren.Tests
{
    public class CFTDITests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own installed list
        /// before m_ftdi exists.
        /// </summary>
        private readonly LoopbackDeviceList m_devices = LoopbackDeviceList.Install();
        private readonly CFTDI m_ftdi = new CFTDI();
        /// <summary>
        /// This receives the byte count from every call that takes a ref count.
        /// </summary>
        private uint m_count = 0;

        private int OpenCable()
        {
            m_devices.Plug(0x0461, 0x0020);
            int handle = -1;
            Assert.Equal(_FT_STATUS.FT_OK, m_ftdi.FT_Open(0, ref handle));
            // Short timeouts keep the reads that find nothing quick.
            Assert.Equal(_FT_STATUS.FT_OK, m_ftdi.FT_SetTimeouts(handle, 50, 50));
            return handle;
        }

        private void Write(int handle, byte[] data)
        {
            Assert.Equal(_FT_STATUS.FT_OK, m_ftdi.FT_Write(handle, data, (uint)data.Length, ref m_count));
        }

        private byte[] Read(int handle, int size)
        {
            byte[] buffer = new byte[size];
            Assert.Equal(_FT_STATUS.FT_OK, m_ftdi.FT_Read(handle, buffer, (uint)size, ref m_count));
            return buffer.Take((int)m_count).ToArray();
        }

        private _FT_STATUS ReadStatus(int handle)
        {
            // The count is preset to a nonzero value, so a test can see whether a failing read
            // resets it to 0.
            m_count = 5;
            return m_ftdi.FT_Read(handle, new byte[10], 10, ref m_count);
        }

        private static byte[] Bytes(int count)
        {
            // Bytes(3) gives {1, 2, 3}. Starting at 1 keeps the data apart from the zero padding
            // of reports.
            return Enumerable.Range(1, count).Select(i => (byte)i).ToArray();
        }

        [Fact]
        public void OpenFindsTheCableAndGivesEachOpenItsOwnHandle()
        {
            int handle = -1;
            Assert.Equal(_FT_STATUS.FT_DEVICE_NOT_FOUND, m_ftdi.FT_Open(0, ref handle));
            handle = OpenCable();
            int second = -1;
            // A second open of the same cable must succeed with a different handle.
            Assert.Equal(_FT_STATUS.FT_OK, m_ftdi.FT_Open(0, ref second));
            Assert.NotEqual(handle, second);
        }

        [Fact]
        public void WrittenBytesComeBackFromTheCable()
        {
            int handle = OpenCable();
            Write(handle, Bytes(11));
            // The 11 bytes travel in one 64-byte report, so a 64-byte read returns them followed
            // by 53 zeros.
            Assert.Equal(Bytes(11).Concat(new byte[53]), Read(handle, 64));
        }

        [Fact]
        public void ReadInPiecesServesOneReportAcrossCalls()
        {
            int handle = OpenCable();
            Write(handle, Bytes(64));
            // This takes 10 of the report's 64 payload bytes, leaving 54 bytes for the next read.
            Assert.Equal(Bytes(10), Read(handle, 10));
            // The rest of the report, kept from the call before; the cable holds nothing more.
            Assert.Equal(Bytes(64).Skip(10), Read(handle, 54));
        }

        [Fact]
        public void WriteOfMoreThanOneReportReadsBackWhole()
        {
            int handle = OpenCable();
            Write(handle, Bytes(100));
            // The 100 bytes go as two reports of 64 and 36 bytes; the second is padded with 28
            // zeros, giving 128 bytes in all.
            Assert.Equal(Bytes(100).Concat(new byte[28]), Read(handle, 128));
        }

        [Fact]
        public void ReadWithNothingPendingEndsAtTheTimeoutSet()
        {
            int handle = OpenCable();
            Stopwatch watch = Stopwatch.StartNew();
            // The timeout was set to 50 ms. The 1000 ms bound is well under the stub stream's
            // default of 3000 ms, so the test proves the set timeout reached the stream.
            Assert.Equal(_FT_STATUS.FT_IO_ERROR, ReadStatus(handle));
            Assert.True(watch.ElapsedMilliseconds < 1000);
            Assert.Equal(0u, m_count);
        }

        [Fact]
        public void PurgeDropsWaitingReportsAndKeptBytes()
        {
            int handle = OpenCable();
            Write(handle, Bytes(100));
            Read(handle, 10);
            Assert.Equal(_FT_STATUS.FT_OK, m_ftdi.FT_Purge(handle, 3));
            // Before the purge, 54 bytes of the first report were held and a 36-byte second report
            // was queued. After the purge, the read finds nothing and times out.
            Assert.Equal(_FT_STATUS.FT_IO_ERROR, ReadStatus(handle));
        }

        [Fact]
        public void CloseForgetsTheHandle()
        {
            int handle = OpenCable();
            Assert.Equal(_FT_STATUS.FT_OK, m_ftdi.FT_Close(handle));
            Assert.Equal(_FT_STATUS.FT_DEVICE_NOT_FOUND, m_ftdi.FT_Close(handle));
            // Closing -1, the helpers' initial handle value, is expected to succeed.
            Assert.Equal(_FT_STATUS.FT_OK, m_ftdi.FT_Close(-1));
        }

        [Fact]
        public void UnknownHandleIsNotFound()
        {
            Assert.Equal(_FT_STATUS.FT_DEVICE_NOT_FOUND, m_ftdi.FT_Write(99999, Bytes(10), 10, ref m_count));
            Assert.Equal(_FT_STATUS.FT_DEVICE_NOT_FOUND, ReadStatus(99999));
            Assert.Equal(_FT_STATUS.FT_DEVICE_NOT_FOUND, m_ftdi.FT_SetTimeouts(99999, 50, 50));
            Assert.Equal(_FT_STATUS.FT_DEVICE_NOT_FOUND, m_ftdi.FT_Purge(99999, 3));
            Assert.Equal(_FT_STATUS.FT_DEVICE_NOT_FOUND, m_ftdi.FT_Close(99999));
        }

        [Fact]
        public void ReadAndWriteFailOnceTheCableIsPulled()
        {
            int handle = OpenCable();
            Write(handle, Bytes(11));
            m_devices.Unplug((LoopbackHidDevice)m_devices.GetHidDeviceOrNull(0x0461, 0x0020));
            // Any status other than FT_OK passes, even though 11 bytes were written before the
            // unplug.
            Assert.NotEqual(_FT_STATUS.FT_OK, ReadStatus(handle));
            Assert.NotEqual(_FT_STATUS.FT_OK, m_ftdi.FT_Write(handle, Bytes(11), 11, ref m_count));
        }

        [Fact]
        public void AttachAndDetachEventsFireOnceForEachChange()
        {
            LoopbackHidDevice cable = m_devices.Plug(0x0461, 0x0020);
            CDownloadHIDComm com = new CDownloadHIDComm();
            int attached = 0;
            int unattached = 0;
            com.OnDeviceAttached += delegate { attached++; };
            com.OnDeviceUnattached += delegate { unattached++; };

            Assert.True(com.Open());
            Assert.Equal(1, attached);
            m_devices.Unplug(cable);
            // Unplug has already raised Changed once. This extra change, with the cable already
            // gone, must not count a second detach.
            m_devices.RaiseChanged();
            Assert.Equal(1, unattached);
            // Plugging again raises Changed, which should count as a second attach.
            m_devices.Plug(0x0461, 0x0020);
            Assert.Equal(2, attached);
        }
    }
}
