/*
 * Declares a COM interface, bound to the native one by its IID, that reads and writes named
 * properties through arrays sized by a count argument. Members must stay in this order, since COM
 * calls bind by vtable slot, and without PreserveSig a failing HRESULT surfaces as an exception.
 */
using System.Runtime.InteropServices;

namespace BraroLio.Core.Imaging.Interop;

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("22F55882-280B-11d0-A8A9-00A0C90C2004")]
internal interface IPropertyBag2
{
    void Read(
        uint cProperties,
        ref PropBag2 pPropBag,
        nint pErrLog,
        [Out] object?[] pvarValue,
        [Out] int[] phrError);

    void Write(uint cProperties, ref PropBag2 pPropBag, ref object? pvarValue);

    void CountProperties(out uint pcProperties);

    void GetPropertyInfo(
        uint iProperty,
        uint cProperties,
        nint pPropBag,
        out uint pcProperties);

    void LoadObject(
        [MarshalAs(UnmanagedType.LPWStr)] string pstrName,
        uint dwHint,
        [MarshalAs(UnmanagedType.IUnknown)] object? pUnkObject,
        nint pErrLog);
}
