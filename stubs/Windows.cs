// Stand-in for the Windows API, OLE automation and COM that the module calls: module and resource
// handles, BSTRs and VARIANTs, task memory, critical sections, the last error and a resource loader.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
internal struct HINSTANCE__
{
}

[NativeCppClass]
internal struct HRSRC__
{
}

[NativeCppClass]
internal struct IUnknown
{
}

[NativeCppClass]
internal struct IDispatch
{
}

[NativeCppClass]
internal struct IXMLDOMDocument
{
}

[NativeCppClass]
internal struct IXMLDOMNode
{
}

namespace MSXML2
{
    [NativeCppClass]
    internal struct IXMLDOMDocument
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct _GUID
{
}

// vt at 0, the value (bstrVal) at 8.
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct tagVARIANT
{
}

[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
internal struct _RTL_CRITICAL_SECTION
{
}

internal partial class Module1
{
    internal static _GUID GUID_NULL;

    // Resource blocks by (module, name id, type id); each block is its byte length, then the bytes.
    internal static readonly Dictionary<(IntPtr, IntPtr, IntPtr), IntPtr> Resources = new Dictionary<(IntPtr, IntPtr, IntPtr), IntPtr>();

    internal unsafe static void AddResource(HINSTANCE__* hModule, ushort name, ushort type, byte[] data)
    {
        byte* block = (byte*)NativeMemory.Alloc((nuint)data.Length + 4);
        *(int*)block = data.Length;
        Marshal.Copy(data, 0, (IntPtr)(block + 4), data.Length);
        Resources[((IntPtr)hModule, (IntPtr)name, (IntPtr)type)] = (IntPtr)block;
    }

    internal unsafe static HRSRC__* FindResourceW(HINSTANCE__* hModule, char* lpName, char* lpType)
    {
        Resources.TryGetValue(((IntPtr)hModule, (IntPtr)lpName, (IntPtr)lpType), out IntPtr block);
        return (HRSRC__*)block;
    }

    internal unsafe static ATL.ATLSTRINGRESOURCEIMAGE* AtlGetStringResourceImage(HINSTANCE__* hInstance, HRSRC__* hResource, uint id)
    {
        // A string block holds 16 entries, each a ushort length and then that many UTF-16 units.
        byte* entry = (byte*)hResource + 4;
        byte* end = entry + *(int*)hResource;
        for (uint skip = id & 15; skip > 0 && entry + 2 <= end; skip--)
        {
            entry += 2 + 2 * *(ushort*)entry;
        }

        if (entry + 2 > end || *(ushort*)entry == 0)
        {
            return null;
        }

        return (ATL.ATLSTRINGRESOURCEIMAGE*)entry;
    }

    internal unsafe static char* SysAllocStringByteLen(sbyte* psz, uint len)
    {
        // .NET makes the BSTR, so Marshal and SysFreeString can read and free it; the length
        // before the text is then set to the exact byte count.
        byte* bstr = (byte*)Marshal.StringToBSTR(new string('\0', (int)(len + 1) / 2));
        *(uint*)(bstr - 4) = len;
        if (psz != null)
        {
            Buffer.MemoryCopy(psz, bstr, len, len);
        }

        bstr[len] = 0;
        bstr[len + 1] = 0;
        return (char*)bstr;
    }

    internal unsafe static uint SysStringByteLen(char* bstr)
    {
        return (bstr == null) ? 0u : *(uint*)((byte*)bstr - 4);
    }

    internal unsafe static uint SysStringLen(IntPtr bstr)
    {
        return SysStringByteLen((char*)bstr) / 2;
    }

    internal static void SysFreeString(IntPtr bstr)
    {
        Marshal.FreeBSTR(bstr);
    }

    internal unsafe static int VariantClear(tagVARIANT* pvarg)
    {
        // VT_BSTR (8) owns its string; every variant ends as VT_EMPTY (0).
        if (*(ushort*)pvarg == 8)
        {
            SysFreeString(*(IntPtr*)((byte*)pvarg + 8));
        }

        *(ushort*)pvarg = 0;
        return 0;
    }

    internal unsafe static char* CharNextW(char* lpsz)
    {
        return (*lpsz == '\0') ? lpsz : lpsz + 1;
    }

    internal unsafe static uint CharLowerBuffW(IntPtr lpsz, uint cchLength)
    {
        char* text = (char*)lpsz;
        for (uint i = 0; i < cchLength; i++)
        {
            text[i] = char.ToLowerInvariant(text[i]);
        }

        return cchLength;
    }

    internal unsafe static void* CoTaskMemAlloc(uint cb)
    {
        return (void*)Marshal.AllocCoTaskMem((int)cb);
    }

    internal unsafe static void* CoTaskMemRealloc(void* pv, uint cb)
    {
        return (void*)Marshal.ReAllocCoTaskMem((IntPtr)pv, (int)cb);
    }

    internal static void CoTaskMemFree(IntPtr pv)
    {
        Marshal.FreeCoTaskMem(pv);
    }

    internal static uint GetLastError()
    {
        return (uint)Marshal.GetLastPInvokeError();
    }

    internal unsafe static int InitializeCriticalSectionEx(_RTL_CRITICAL_SECTION* lpCriticalSection, uint dwSpinCount, uint Flags)
    {
        NativeMemory.Clear(lpCriticalSection, 40);
        return 1;
    }

    internal unsafe static void RaiseException(uint dwExceptionCode, uint dwExceptionFlags, uint nNumberOfArguments, ulong* lpArguments)
    {
        throw new SEHException("Exception 0x" + dwExceptionCode.ToString("X8") + " was raised.");
    }
}
