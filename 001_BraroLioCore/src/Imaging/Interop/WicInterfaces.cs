using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace BraroLio.Core.Imaging.Interop;

// WIC COM interfaces (wincodec.h / ocidl.h). Methods follow the SDK's vtable order; a method the codec
// never calls keeps its slot with IntPtr parameters. A derived interface repeats its base's methods
// with "new" so the slots line up. Windows only.

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct PropBag2
{
    public uint dwType;
    public ushort vt;
    public ushort cfType;
    public uint dwHint;
    [MarshalAs(UnmanagedType.LPWStr)] public string? pstrName;
    public Guid clsid;
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("00000120-a8f2-4877-ba0a-fd2b6645fb94")]
internal interface IWICBitmapSource
{
    void GetSize(out uint puiWidth, out uint puiHeight);
    void GetPixelFormat(out Guid pPixelFormat);
    void GetResolution(out double pDpiX, out double pDpiY);
    void CopyPalette(IntPtr pIPalette);
    void CopyPixels(IntPtr prc, uint cbStride, uint cbBufferSize, IntPtr pbBuffer);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("3B16811B-6A43-4ec9-A813-3D930C13B940")]
internal interface IWICBitmapFrameDecode : IWICBitmapSource
{
    new void GetSize(out uint puiWidth, out uint puiHeight);
    new void GetPixelFormat(out Guid pPixelFormat);
    new void GetResolution(out double pDpiX, out double pDpiY);
    new void CopyPalette(IntPtr pIPalette);
    new void CopyPixels(IntPtr prc, uint cbStride, uint cbBufferSize, IntPtr pbBuffer);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("00000302-a8f2-4877-ba0a-fd2b6645fb94")]
internal interface IWICBitmapScaler : IWICBitmapSource
{
    new void GetSize(out uint puiWidth, out uint puiHeight);
    new void GetPixelFormat(out Guid pPixelFormat);
    new void GetResolution(out double pDpiX, out double pDpiY);
    new void CopyPalette(IntPtr pIPalette);
    new void CopyPixels(IntPtr prc, uint cbStride, uint cbBufferSize, IntPtr pbBuffer);
    void Initialize(IWICBitmapSource pISource, uint uiWidth, uint uiHeight, uint mode);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("00000301-a8f2-4877-ba0a-fd2b6645fb94")]
internal interface IWICFormatConverter : IWICBitmapSource
{
    new void GetSize(out uint puiWidth, out uint puiHeight);
    new void GetPixelFormat(out Guid pPixelFormat);
    new void GetResolution(out double pDpiX, out double pDpiY);
    new void CopyPalette(IntPtr pIPalette);
    new void CopyPixels(IntPtr prc, uint cbStride, uint cbBufferSize, IntPtr pbBuffer);
    void Initialize(IWICBitmapSource pISource, ref Guid dstFormat, uint dither, IntPtr pIPalette, double alphaThresholdPercent, uint paletteTranslate);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("9EDDE9E7-8DEE-47ea-99DF-E6FAF2ED44BF")]
internal interface IWICBitmapDecoder
{
    void QueryCapability(IStream pIStream, out uint pdwCapability);
    void Initialize(IStream pIStream, uint cacheOptions);
    void GetContainerFormat(out Guid pguidContainerFormat);
    void GetDecoderInfo(out IntPtr ppIDecoderInfo);
    void CopyPalette(IntPtr pIPalette);
    void GetMetadataQueryReader(out IntPtr ppIMetadataQueryReader);
    void GetPreview(out IntPtr ppIBitmapSource);
    void GetColorContexts(uint cCount, IntPtr ppIColorContexts, out uint pcActualCount);
    void GetThumbnail(out IntPtr ppIThumbnail);
    void GetFrameCount(out uint pCount);
    void GetFrame(uint index, out IWICBitmapFrameDecode ppIBitmapFrame);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("00000105-a8f2-4877-ba0a-fd2b6645fb94")]
internal interface IWICBitmapFrameEncode
{
    void Initialize(IPropertyBag2? pIEncoderOptions);
    void SetSize(uint uiWidth, uint uiHeight);
    void SetResolution(double dpiX, double dpiY);
    void SetPixelFormat(ref Guid pPixelFormat);
    void SetColorContexts(uint cCount, IntPtr ppIColorContext);
    void SetPalette(IntPtr pIPalette);
    void SetThumbnail(IntPtr pIThumbnail);
    void WritePixels(uint lineCount, uint cbStride, uint cbBufferSize, IntPtr pbPixels);
    void WriteSource(IntPtr pIBitmapSource, IntPtr prc);
    void Commit();
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("00000103-a8f2-4877-ba0a-fd2b6645fb94")]
internal interface IWICBitmapEncoder
{
    void Initialize(IStream pIStream, uint cacheOption);
    void GetContainerFormat(out Guid pguidContainerFormat);
    void GetEncoderInfo(out IntPtr ppIEncoderInfo);
    void SetColorContexts(uint cCount, IntPtr ppIColorContext);
    void SetPalette(IntPtr pIPalette);
    void SetThumbnail(IntPtr pIThumbnail);
    void SetPreview(IntPtr pIPreview);
    void CreateNewFrame(out IWICBitmapFrameEncode ppIFrameEncode, out IPropertyBag2? ppIEncoderOptions);
    void Commit();
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70")]
internal interface IWICImagingFactory
{
    void CreateDecoderFromFilename(IntPtr wzFilename, IntPtr pguidVendor, uint dwDesiredAccess, uint metadataOptions, out IntPtr ppIDecoder);
    void CreateDecoderFromStream(IStream pIStream, IntPtr pguidVendor, uint metadataOptions, out IWICBitmapDecoder ppIDecoder);
    void CreateDecoderFromFileHandle(IntPtr hFile, IntPtr pguidVendor, uint metadataOptions, out IntPtr ppIDecoder);
    void CreateComponentInfo(ref Guid clsidComponent, out IntPtr ppIInfo);
    void CreateDecoder(ref Guid guidContainerFormat, IntPtr pguidVendor, out IntPtr ppIDecoder);
    void CreateEncoder(ref Guid guidContainerFormat, IntPtr pguidVendor, out IWICBitmapEncoder ppIEncoder);
    void CreatePalette(out IntPtr ppIPalette);
    void CreateFormatConverter(out IWICFormatConverter ppIFormatConverter);
    void CreateBitmapScaler(out IWICBitmapScaler ppIBitmapScaler);
    void CreateBitmapClipper(out IntPtr ppIBitmapClipper);
    void CreateBitmapFlipRotator(out IntPtr ppIBitmapFlipRotator);
    void CreateStream(out IntPtr ppIWICStream);
    void CreateColorContext(out IntPtr ppIWICColorContext);
    void CreateColorTransformer(out IntPtr ppIWICColorTransform);
    void CreateBitmap(uint uiWidth, uint uiHeight, ref Guid pixelFormat, uint option, out IntPtr ppIBitmap);
    void CreateBitmapFromSource(IntPtr pIBitmapSource, uint option, out IntPtr ppIBitmap);
    void CreateBitmapFromSourceRect(IntPtr pIBitmapSource, uint x, uint y, uint width, uint height, out IntPtr ppIBitmap);
    void CreateBitmapFromMemory(uint uiWidth, uint uiHeight, ref Guid pixelFormat, uint cbStride, uint cbBufferSize, IntPtr pbBuffer, out IWICBitmapSource ppIBitmap);
}
