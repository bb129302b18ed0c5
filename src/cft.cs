/*
 * Provides FTDI-style open, close, read, write, timeout and purge calls, backed by
 * CDownloadHIDComm devices and exposed to COM. FT_Open adds a device under an integer handle to
 * three static dictionaries: the device, a report buffer, and the index of the next unread byte in
 * that buffer. FT_Read copies bytes out of the buffered report and reads a whole new report
 * whenever the index reaches RX_BUFFER_SIZE. FT_Purge empties both the device and the buffer. Each
 * method catches every exception, including a missing handle, and returns FT_DEVICE_NOT_FOUND.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Priteren.Downloadi;
namespace Priteren
{
    public interface IFTDI
    {
        _FT_STATUS FT_Open(Int32 deviceNumber, ref Int32 pHandle);
        _FT_STATUS FT_Close(Int32 ftHandle);
        _FT_STATUS FT_Read(Int32 ftHandle, byte[] lpBuffer, UInt32 nBufferSize, ref UInt32 lpBytesReturned);
        _FT_STATUS FT_Write(Int32 ftHandle, byte[] lpBuffer, UInt32 nBufferSize, ref UInt32 lpBytesWritten);
        _FT_STATUS FT_SetTimeouts(int ftHandle, UInt32 ReadTimeout, UInt32 WriteTimeout);
        _FT_STATUS FT_Purge(Int32 ftHandle, UInt32 Mask);
    }

    
    [Guid("36705677-C75D-4666-95D1-0C8EC6F370FD"), ComVisible(true)]
    public class CFTDI : IFTDI
    {
        /// <summary>
        /// All three dictionaries use the handle from FT_Open as their key and are filled and
        /// emptied together.
        /// </summary>
        static Dictionary<int, CDownloadHIDComm> m_downloadHIDCommList = new Dictionary<Int32, CDownloadHIDComm>();
        static Dictionary<int, byte[]> m_downloadHIDCommbuffer = new Dictionary<int, byte[]>();
        /// <summary>
        /// An index equal to RX_BUFFER_SIZE means the buffered report has been used up.
        /// </summary>
        static Dictionary<int, int> m_downloadHIDCommbufferIndex = new Dictionary<int, int>();

        public _FT_STATUS FT_Open(Int32 deviceNumber,ref Int32 pHandle)
        {
            _FT_STATUS result;

            try
            {
                CDownloadHIDComm com = new CDownloadHIDComm();
                // A failed open throws, so the catch reports FT_DEVICE_NOT_FOUND.
                if (! com.Open())
                    throw new Exception();
                
                pHandle = com.Handle.ToInt32();
                m_downloadHIDCommList.Add(pHandle, com);
                m_downloadHIDCommbuffer.Add(pHandle, new byte[com.RX_BUFFER_SIZE+1]);
                // Starting at RX_BUFFER_SIZE marks the buffer as empty, so the first FT_Read reads
                // a report from the device.
                m_downloadHIDCommbufferIndex.Add(pHandle, com.RX_BUFFER_SIZE);
                result = _FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                result = _FT_STATUS.FT_DEVICE_NOT_FOUND;
            }

            return result;
        }

        public _FT_STATUS FT_Close(Int32 ftHandle)
        {
            _FT_STATUS result;
            try
            {
                // A handle of -1 is accepted as a no-op returning FT_OK; an unknown handle throws
                // in the indexer and gives FT_DEVICE_NOT_FOUND.
                if (ftHandle != -1)
                {
                    m_downloadHIDCommList[ftHandle].Close();
                    m_downloadHIDCommList.Remove(ftHandle);
                    m_downloadHIDCommbuffer.Remove(ftHandle);
                    m_downloadHIDCommbufferIndex.Remove(ftHandle);
                }
                result = _FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                result = _FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            return result;
        }

        public _FT_STATUS FT_Read(Int32 ftHandle, byte[] lpBuffer, UInt32 nBufferSize, ref UInt32 lpBytesReturned)
        {
            _FT_STATUS result;

            try
            {
                lpBytesReturned = 0;
                // For example, with RX_BUFFER_SIZE 64, index 60 and nBufferSize 10, four buffered
                // bytes are copied, a new report is read, and six more bytes are copied, which
                // leaves index at 6.
                int index = m_downloadHIDCommbufferIndex[ftHandle];
                while (lpBytesReturned < nBufferSize)
                {
                    if (index >= m_downloadHIDCommList[ftHandle].RX_BUFFER_SIZE)
                    {
                        byte[] new_buff = m_downloadHIDCommbuffer[ftHandle];
                        // A short read stops the loop and returns the bytes copied so far; index
                        // stays at RX_BUFFER_SIZE, so the next call tries the device again.
                        if (m_downloadHIDCommList[ftHandle].readFromDevice(ref new_buff, 0, m_downloadHIDCommList[ftHandle].RX_BUFFER_SIZE) != m_downloadHIDCommList[ftHandle].RX_BUFFER_SIZE)
                            break;
                        // readFromDevice takes the buffer by ref, so the returned array is stored
                        // back.
                        m_downloadHIDCommbuffer[ftHandle] = new_buff;
                        index = 0;
                    }
                    lpBuffer[lpBytesReturned] = m_downloadHIDCommbuffer[ftHandle][index];
                    lpBytesReturned++;
                    index++;
                }
                // Saving index lets bytes left in the buffer be returned by the next call.
                m_downloadHIDCommbufferIndex[ftHandle] = index;

                // Zero bytes copied, which includes a request for zero bytes, gives FT_IO_ERROR.
                result = (lpBytesReturned > 0) ? _FT_STATUS.FT_OK : _FT_STATUS.FT_IO_ERROR;
            }
            catch (Exception)
            {
                result = _FT_STATUS.FT_DEVICE_NOT_FOUND;
            }

            return result;
        }
        public _FT_STATUS FT_Write(Int32 ftHandle, byte[] lpBuffer, UInt32 nBufferSize, ref UInt32 lpBytesWritten)
        {
            _FT_STATUS result;

            try
            {
                if (!m_downloadHIDCommList[ftHandle].writeToDevice(lpBuffer, 0, (int)nBufferSize))
                    throw new Exception();

                // On success the full requested count is reported; on failure lpBytesWritten is
                // left unchanged.
                lpBytesWritten = nBufferSize;
                result = _FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                result = _FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            return result;
        }

        public _FT_STATUS FT_SetTimeouts(Int32 ftHandle, UInt32 ReadTimeout, UInt32 WriteTimeout)
        {
            _FT_STATUS result;
            try
            {
                m_downloadHIDCommList[ftHandle].ReadTimeout=(int)ReadTimeout;
                m_downloadHIDCommList[ftHandle].WriteTimeout = (int)WriteTimeout; 
                result = _FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                result = _FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            return result;
        }

        public _FT_STATUS FT_Purge(Int32 ftHandle, UInt32 Mask)
        {
            _FT_STATUS result;
            try
            {
                m_downloadHIDCommList[ftHandle].Purge();
                // The index is reset as well, so bytes still buffered from the last report are
                // dropped; Mask does not change what is cleared.
                m_downloadHIDCommbufferIndex[ftHandle] = m_downloadHIDCommList[ftHandle].RX_BUFFER_SIZE;
                result = _FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                result = _FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            return result;
        }
    }
}
