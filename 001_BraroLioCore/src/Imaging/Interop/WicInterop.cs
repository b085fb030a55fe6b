/*
 * Connects the imaging code to the Windows Imaging Component through COM. It holds fixed
 * identifiers for containers and pixel formats, creates the WIC factory through ole32, and wraps a
 * .NET Stream as a COM IStream. Callers get a factory from CreateFactory, wrap their Stream in
 * ManagedComStream, and pass both to WIC decoders and encoders. The adapter keeps no position of
 * its own, so every read, write and seek moves the wrapped stream directly.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace BraroLio.Core.Imaging.Interop;

/// <summary>
/// Identifiers shared by the codec: the factory class id, container ids that MapContainer and
/// Encode map to and from file formats, and pixel-format ids used to classify decoded frames and to
/// name conversion targets.
/// </summary>
internal static class WicGuids
{
    internal static readonly Guid ClsidWicImagingFactory = new("CACAF262-9370-4615-A13B-9F5539DA4C0A");

    internal static readonly Guid ContainerPng = new("1B7CFAF4-713F-473C-BBCD-6137425FAEAF");
    internal static readonly Guid ContainerJpeg = new("19E4A5AA-5662-4FC5-A0C0-1758028E1057");
    internal static readonly Guid ContainerBmp = new("0AF1D87E-FCFE-4188-BDEB-A7906471CBE3");
    internal static readonly Guid ContainerIco = new("A3A860C4-338F-4C17-919A-FBA4B5628F21");
    internal static readonly Guid ContainerTiff = new("163BCC30-E2E9-4F0B-961D-A3E9FDB788A3");

    internal static readonly Guid PixelFormat24bppBGR = new("6FDDC324-4E03-4BFE-B185-3D77768DC90C");
    internal static readonly Guid PixelFormat32bppBGR = new("6FDDC324-4E03-4BFE-B185-3D77768DC90E");
    internal static readonly Guid PixelFormat32bppBGRA = new("6FDDC324-4E03-4BFE-B185-3D77768DC90F");
    internal static readonly Guid PixelFormat32bppPBGRA = new("6FDDC324-4E03-4BFE-B185-3D77768DC910");
    internal static readonly Guid PixelFormat48bppRGB = new("6FDDC324-4E03-4BFE-B185-3D77768DC915");
    internal static readonly Guid PixelFormat64bppRGBA = new("6FDDC324-4E03-4BFE-B185-3D77768DC916");
    internal static readonly Guid PixelFormat64bppPRGBA = new("6FDDC324-4E03-4BFE-B185-3D77768DC917");
    internal static readonly Guid PixelFormat16bppGray = new("6FDDC324-4E03-4BFE-B185-3D77768DC90B");
    internal static readonly Guid PixelFormat8bppGray = new("6FDDC324-4E03-4BFE-B185-3D77768DC908");
    internal static readonly Guid PixelFormat8bppIndexed = new("6FDDC324-4E03-4BFE-B185-3D77768DC904");
    internal static readonly Guid PixelFormat4bppIndexed = new("6FDDC324-4E03-4BFE-B185-3D77768DC903");
    internal static readonly Guid PixelFormat1bppIndexed = new("6FDDC324-4E03-4BFE-B185-3D77768DC901");
    internal static readonly Guid PixelFormat48bppBGR = new("E605A384-B468-46CE-BB2E-36F180E64313");
    internal static readonly Guid PixelFormat64bppBGRA = new("1562FF7C-D352-46F9-979E-42976B792246");
    internal static readonly Guid PixelFormat64bppPBGRA = new("8C518E8E-A4EC-468B-AE70-C9A35A9C5530");
    internal static readonly Guid PixelFormat32bppRGBA = new("F5C7AD2D-6A8D-43DD-A7A8-A29935261AE9");
    internal static readonly Guid PixelFormat32bppPRGBA = new("3CC4A650-A527-4D37-A916-3142C7EBEDBA");
    internal static readonly Guid PixelFormat32bppCMYK = new("6FDDC324-4E03-4BFE-B185-3D77768DC91C");
}

internal static class WicNative
{
    private static readonly Guid IidWicImagingFactory = new("ec5ec8a9-c395-4314-9c77-54d7a935ff70");

    private const uint CLSCTX_INPROC_SERVER = 0x1;

    [DllImport("ole32.dll")]
    private static extern int CoInitializeEx(IntPtr pvReserved, uint dwCoInit);

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(
        ref Guid rclsid,
        IntPtr pUnkOuter,
        uint dwClsContext,
        ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out object ppv);

    /// <summary>
    /// Calls CoCreateInstance once. If it returns that one HRESULT, it initializes COM on the
    /// current thread and retries. Any remaining failure becomes an exception. The caller owns the
    /// returned reference and must release it.
    /// </summary>
    internal static IWICImagingFactory CreateFactory()
    {
        var clsid = WicGuids.ClsidWicImagingFactory;
        var iid = IidWicImagingFactory;

        var hr = CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_INPROC_SERVER, ref iid, out var factoryObj);
        if (hr == unchecked((int)0x800401F0))
        {
            // The result of CoInitializeEx is ignored; only the HRESULT of the retried creation
            // decides success.
            CoInitializeEx(IntPtr.Zero, 0);
            hr = CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_INPROC_SERVER, ref iid, out factoryObj);
        }

        Marshal.ThrowExceptionForHR(hr);
        return (IWICImagingFactory)factoryObj;
    }
}

/// <summary>
/// Forwards IStream calls to the wrapped Stream. The Stream stays owned by the caller and is never
/// flushed on release or disposed here.
/// </summary>
internal sealed class ManagedComStream : IStream
{
    private readonly Stream _stream;

    public ManagedComStream(Stream stream)
    {
        _stream = stream;
    }

    /// <summary>
    /// Reads up to cb bytes into pv from offset 0 and reports the actual count through the optional
    /// pointer. A count of 0 means the stream is at its end.
    /// </summary>
    public void Read(byte[] pv, int cb, IntPtr pcbRead)
    {
        var read = _stream.Read(pv, 0, cb);
        if (pcbRead != IntPtr.Zero)
        {
            Marshal.WriteInt32(pcbRead, read);
        }
    }

    /// <summary>
    /// Reports cb as written, since Stream.Write either writes every byte or throws.
    /// </summary>
    public void Write(byte[] pv, int cb, IntPtr pcbWritten)
    {
        _stream.Write(pv, 0, cb);
        if (pcbWritten != IntPtr.Zero)
        {
            Marshal.WriteInt32(pcbWritten, cb);
        }
    }

    /// <summary>
    /// dwOrigin is cast straight to SeekOrigin, which relies on both enumerations using 0, 1 and 2
    /// for begin, current and end.
    /// </summary>
    public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
    {
        var newPos = _stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
        if (plibNewPosition != IntPtr.Zero)
        {
            Marshal.WriteInt64(plibNewPosition, newPos);
        }
    }

    public void SetSize(long libNewSize) => _stream.SetLength(libNewSize);

    /// <summary>
    /// Fills only the type and size, ignoring grfStatFlag. A non-seekable stream reports size 0.
    /// </summary>
    public void Stat(out STATSTG pstatstg, int grfStatFlag)
    {
        pstatstg = new STATSTG
        {
            type = 2,
            cbSize = _stream.CanSeek ? _stream.Length : 0
        };
    }

    public void Commit(int grfCommitFlags) => _stream.Flush();

    /// <summary>
    /// Copying, reverting, locking and cloning are not supported and throw NotSupportedException.
    /// </summary>
    public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotSupportedException();

    public void Revert() => throw new NotSupportedException();

    public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();

    public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();

    public void Clone(out IStream ppstm) => throw new NotSupportedException();
}
