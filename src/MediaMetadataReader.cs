/*
 * Reads an audio file's encoding bitrate through the Windows Shell property system. TryGetBitrate
 * parses the path into an IShellItem2 via shell32 and asks it for the property that
 * AudioEncodingBitrate identifies. Every failure becomes null, including a path the shell cannot
 * parse, a missing property or a zero value. HResult, PropertyKey and the interface declaration
 * mirror the native types that these calls need.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MusikdateienSyncer;

internal static class MediaMetadataReader
{
    [DllImport("shell32.dll",EntryPoint="SHCreateItemFromParsingName",CharSet=CharSet.Unicode)]
    private static extern HResult SHCreateItemFromParsingName(string pszPath,nint pbc,ref Guid riid,[MarshalAs(UnmanagedType.Interface)] out IShellItem2 ppv);

    public static uint? TryGetBitrate(string path)
    {
        try
        {
            Guid iid=typeof(IShellItem2).GUID;
            // A negative HRESULT is thrown here and caught below, so parse failures also end as
            // null.
            SHCreateItemFromParsingName(path,IntPtr.Zero,ref iid,out var item).ThrowIfFailed();
            try
            {
                var key=AudioEncodingBitrate;
                // GetUInt32 is declared PreserveSig, so a missing property arrives as a negative
                // return code rather than an exception.
                if(item.GetUInt32(ref key,out uint bitrate)<0||bitrate==0)return null;
                return bitrate;
            }
            finally{Marshal.FinalReleaseComObject(item);}
        }
        catch{return null;}
    }

    /// <summary>
    /// Pairs a property-set GUID with a property id, the two parts that make up every shell
    /// property key.
    /// </summary>
    private static readonly PropertyKey AudioEncodingBitrate=new(new Guid("64440490-4C8B-11D1-8B70-080036B11A03"),4u);

    /// <summary>
    /// Sequential layout with 4-byte packing matches the native PROPERTYKEY, a GUID followed by a
    /// 32-bit id, so the struct can be passed by reference to the shell.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,Pack=4)]
    private struct PropertyKey
    {
        public Guid FormatId;
        public uint PropertyId;
        public PropertyKey(Guid formatId,uint propertyId){FormatId=formatId;PropertyId=propertyId;}
    }

    private readonly struct HResult
    {
        private readonly int _value;
        public HResult(int value){_value=value;}
        /// <summary>
        /// By COM convention negative values signal failure, while non-negative ones pass,
        /// including success codes other than zero.
        /// </summary>
        public void ThrowIfFailed(){if(_value<0)Marshal.ThrowExceptionForHR(_value);}
        public static implicit operator int(HResult value)=>value._value;
    }

    /// <summary>
    /// The methods must stay in this order, because COM calls them by their position in the
    /// interface's vtable even though only GetUInt32 is used; PreserveSig keeps each HRESULT as a
    /// plain return value.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("7E9FB0D3-919F-4307-AB2E-9B1860310C93")]
    private interface IShellItem2
    {
        [MethodImpl(MethodImplOptions.PreserveSig)] int BindToHandler(nint pbc,ref Guid bhid,ref Guid riid,out nint ppv);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetParent(out nint ppsi);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetDisplayName(uint sigdnName,out nint ppszName);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetAttributes(uint sfgaoMask,out uint psfgaoAttribs);
        [MethodImpl(MethodImplOptions.PreserveSig)] int Compare(nint psi,uint hint,out int piOrder);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetPropertyStore(uint flags,ref Guid riid,out nint ppv);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetPropertyStoreWithCreateObject(uint flags,nint punkCreateObject,ref Guid riid,out nint ppv);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetPropertyStoreForKeys(nint rgKeys,uint keyCount,uint flags,ref Guid riid,out nint ppv);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetPropertyDescriptionList(ref PropertyKey keyType,ref Guid riid,out nint ppv);
        [MethodImpl(MethodImplOptions.PreserveSig)] int Update(nint pbc);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetProperty(ref PropertyKey key,out nint propVariant);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetCLSID(ref PropertyKey key,out Guid clsid);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetFileTime(ref PropertyKey key,out long fileTime);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetInt32(ref PropertyKey key,out int value);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetString(ref PropertyKey key,out nint value);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetUInt32(ref PropertyKey key,out uint value);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetUInt64(ref PropertyKey key,out ulong value);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetBool(ref PropertyKey key,[MarshalAs(UnmanagedType.Bool)] out bool value);
    }
}
