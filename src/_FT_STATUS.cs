namespace Priteren
{
    /// <summary>
    /// The status codes of FTDI's D2XX API that CFTDI returns; the calling download program
    /// compares against these values.
    /// </summary>
    public enum _FT_STATUS
    {
        FT_OK = 0,
        FT_DEVICE_NOT_FOUND = 2,
        FT_IO_ERROR = 4
    }
}
