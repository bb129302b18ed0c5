/*
 * Drives CFTDI the way a download program calls it, over a loopback cable that echoes each report
 * written to it. The run opens once with no cable plugged, then plugs one, starts a
 * CDownloadHIDComm that prints its attach and detach events, and opens again with short timeouts.
 * It writes the first command-line argument and reads it back in 10-byte pieces until a read
 * fails. Last, it writes again, purges, reads once and closes.
 */
using System;
using System.Text;
using Priteren;
using Priteren.Downloadi;
using Stubs;

namespace Example
{
    /// <summary>
    /// Plays the download program's part: calls CFTDI as it would, over the stand-in of the cable.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Install must come before any lookup, because it replaces DeviceList.Local with an
            // empty loopback list.
            LoopbackDeviceList devices = LoopbackDeviceList.Install();
            IFTDI ftdi = new CFTDI();
            int handle = -1;
            uint count = 0;

            // The list is still empty here; the tests expect FT_DEVICE_NOT_FOUND at this point.
            Console.WriteLine("FT_Open, no cable: " + ftdi.FT_Open(0, ref handle));
            LoopbackHidDevice cable = devices.Plug(0x0461, 0x0020);

            CDownloadHIDComm watcher = new CDownloadHIDComm();
            watcher.OnDeviceAttached += delegate { Console.WriteLine("OnDeviceAttached"); };
            watcher.OnDeviceUnattached += delegate { Console.WriteLine("OnDeviceUnattached"); };
            watcher.Open();

            Console.WriteLine("FT_Open: " + ftdi.FT_Open(0, ref handle) + ", handle " + handle);
            // Short timeouts, so that the reads past the last report end quickly.
            Console.WriteLine("FT_SetTimeouts: " + ftdi.FT_SetTimeouts(handle, 100, 100));
            // The program needs at least one argument, because args[0] has no fallback.
            byte[] text = Encoding.ASCII.GetBytes(args[0]);
            Console.WriteLine("FT_Write: " + ftdi.FT_Write(handle, text, (uint)text.Length, ref count) + ", " + count + " bytes");

            byte[] piece = new byte[10];
            _FT_STATUS status;
            // With an 11-byte argument, the tests show one 64-byte report padded with zeros. The
            // loop then reads 6 pieces of 10, one of 4, and ends when the next read times out
            // after 100 ms.
            do
            {
                status = ftdi.FT_Read(handle, piece, (uint)piece.Length, ref count);
                // TrimEnd removes the zero padding of the report from the printed text.
                Console.WriteLine("FT_Read: " + status + ", " + count + " bytes \"" + Encoding.ASCII.GetString(piece, 0, (int)count).TrimEnd('\0') + "\"");
            }
            while (status == _FT_STATUS.FT_OK);

            Console.WriteLine("FT_Write: " + ftdi.FT_Write(handle, text, (uint)text.Length, ref count));
            Console.WriteLine("FT_Purge: " + ftdi.FT_Purge(handle, 3));
            Console.WriteLine("FT_Read: " + ftdi.FT_Read(handle, piece, (uint)piece.Length, ref count) + ", " + count + " bytes");
            Console.WriteLine("FT_Close: " + ftdi.FT_Close(handle));

            devices.Unplug(cable);
        }
    }
}
