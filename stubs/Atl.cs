// Stand-in for the compiler's COM support (_bstr_t, _variant_t, smart pointers, COM errors), MFC's
// OLE variants and exceptions, and ATL's types, module registrar and class creators.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ATL
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct CComBSTR
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct fa
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct oc
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct oe
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct of
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct oi
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct oj
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct ph
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct pg
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct pk
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct pl
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct CComVariant
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [NativeCppClass]
    internal struct CComCriticalSection
    {
    }

    [NativeCppClass]
    internal struct ATLSTRINGRESOURCEIMAGE
    {
    }

    [NativeCppClass]
    internal struct CComObjectRootBase
    {
    }

    [NativeCppClass]
    internal struct CRegObject
    {
    }

    [NativeCppClass]
    internal struct _ATL_CATMAP_ENTRY
    {
    }

    [NativeCppClass]
    internal struct _ATL_MODULE70
    {
    }

    [NativeCppClass]
    internal struct _ATL_REGMAP_ENTRY
    {
    }

    [NativeCppClass]
    internal struct ad
    {
    }

    [NativeCppClass]
    internal struct aj
    {
    }

    [NativeCppClass]
    internal struct am
    {
    }

    [NativeCppClass]
    internal struct ap
    {
    }

    [NativeCppClass]
    internal struct es
    {
    }

    [NativeCppClass]
    internal struct fg
    {
    }

    [NativeCppClass]
    internal struct fu
    {
    }

    [NativeCppClass]
    internal struct gg
    {
    }

    [NativeCppClass]
    internal struct gv
    {
    }

    [NativeCppClass]
    internal struct hj
    {
    }

    [NativeCppClass]
    internal struct il
    {
    }

    [NativeCppClass]
    internal struct lz
    {
    }

    [NativeCppClass]
    internal struct pm
    {
    }

    [NativeCppClass]
    internal struct pn
    {
    }

    [NativeCppClass]
    internal struct po
    {
    }

    [NativeCppClass]
    internal struct pq
    {
    }

    [NativeCppClass]
    internal struct pr
    {
    }

    [NativeCppClass]
    internal struct CComTypeInfoHolder
    {
        [NativeCppClass]
        internal struct stringdispid
        {
        }
    }
}

namespace c
{
    [NativeCppClass]
    internal struct __clr_placement_new_t
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct _bstr_t
{
    // The BSTR at 0, a narrow copy at 8 and the reference count at 16.
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct Data_t
    {
    }
}

// Smart interface pointers.
namespace MSXML2
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct IXMLDOMDocumentPtr
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct DocumentsPtr
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct ContentQueryObjectPtr
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct FileLocationsPtr
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct IXMLDOMDocumentPtr
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct IXMLDOMNodePtr
{
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct _variant_t
{
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct COleVariant
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct _hresult_t
{
}

[NativeCppClass]
internal struct CObject
{
}

[NativeCppClass]
internal struct CDumpContext
{
}

[NativeCppClass]
internal struct CArchive
{
}

[NativeCppClass]
internal struct CWinApp
{
}

[NativeCppClass]
internal struct PostRawDllMain
{
}

internal partial class Module1
{
    /// <summary>
    /// This stub throws a .NET COMException that carries hr, where the compiler's COM support
    /// throws a _com_error.
    /// </summary>
    internal static void _com_issue_error(int hr)
    {
        throw new COMException("COM error 0x" + hr.ToString("X8") + ".", hr);
    }

    internal unsafe static _bstr_t.Data_t* InitBstrData(_bstr_t.Data_t* self, char* s, [MarshalAs(UnmanagedType.U1)] bool fCopy)
    {
        *(IntPtr*)self = (IntPtr)((fCopy && s != null) ? SysAllocStringByteLen((sbyte*)s, SysStringByteLen(s)) : s);
        *(IntPtr*)((byte*)self + 8) = IntPtr.Zero;
        *(uint*)((byte*)self + 16) = 1u;
        return self;
    }

    internal unsafe static _bstr_t.Data_t* InitBstrData(_bstr_t.Data_t* self, _bstr_t* s1, _bstr_t* s2)
    {
        char* first = (s1 == null || *(void**)s1 == null) ? null : **(char***)s1;
        char* second = (s2 == null || *(void**)s2 == null) ? null : **(char***)s2;
        uint firstLength = SysStringByteLen(first);
        uint secondLength = SysStringByteLen(second);
        byte* joined = (byte*)SysAllocStringByteLen(null, firstLength + secondLength);
        memmove(joined, first, firstLength);
        memmove(joined + firstLength, second, secondLength);
        return InitBstrData(self, (char*)joined, false);
    }

    /// <summary>
    /// Unlike _bstr_t, whose Release lowers the count with InterlockedDecrement, this stub's
    /// decrement is not atomic.
    /// </summary>
    internal unsafe static void ReleaseBstrData(void* data)
    {
        uint* refCount = (uint*)((byte*)data + 16);
        if (--*refCount == 0)
        {
            SysFreeString(*(IntPtr*)data);
            free(*(void**)((byte*)data + 8));
            delete(data);
        }
    }

    /// <summary>
    /// On a null p, this stub returns E_NOINTERFACE but leaves the held pointer as it was, whereas
    /// _com_ptr_t sets it to null; it also makes no QueryInterface call, which _com_ptr_t uses to
    /// get the interface.
    /// </summary>
    internal unsafe static int QueryDomNodeInterface(IXMLDOMNodePtr* self, IDispatch* p)
    {
        // Every object the parser hands out is a node, so any object is taken as it is.
        if (p == null)
        {
            // E_NOINTERFACE
            return -2147467262;
        }

        *(IntPtr*)self = (IntPtr)p;
        return 0;
    }

    internal static void AfxThrowMemoryException()
    {
        throw new OutOfMemoryException();
    }

    internal static void AfxThrowOleException(int sc)
    {
        throw new COMException("OLE error 0x" + sc.ToString("X8") + ".", sc);
    }

    internal unsafe static void SetOleVariantString(COleVariant* self, char* lpszSrc)
    {
        VariantClear((tagVARIANT*)self);
        *(ushort*)self = 8;
        *(IntPtr*)((byte*)self + 8) = (lpszSrc == null) ? IntPtr.Zero : Marshal.StringToBSTR(new string(lpszSrc));
    }

    internal static bool ModuleAttached;

    internal static int RawDllMain(IntPtr hInstance, uint dwReason, IntPtr lpReserved)
    {
        // 1 is process attach, 0 process detach.
        if (dwReason <= 1u)
        {
            ModuleAttached = dwReason == 1u;
        }

        return 1;
    }

    // The module's ATL module object and the resources its registrar has registered.
    internal unsafe static ATL._ATL_MODULE70* _AtlModule = (ATL._ATL_MODULE70*)NativeMemory.AllocZeroed(8);

    internal static readonly HashSet<(IntPtr, uint)> RegisteredResources = new HashSet<(IntPtr, uint)>();

    /// <summary>
    /// Unlike ATL, which runs the resource's registrar script against the registry, this stub only
    /// records or drops the (module, resource id) pair and ignores pMapEntries.
    /// </summary>
    internal unsafe static int UpdateRegistryFromResourceS(ATL._ATL_MODULE70* self, uint nResID, int bRegister, ATL._ATL_REGMAP_ENTRY* pMapEntries)
    {
        if (bRegister != 0)
        {
            RegisteredResources.Add(((IntPtr)self, nResID));
        }
        else
        {
            RegisteredResources.Remove(((IntPtr)self, nResID));
        }

        return 0;
    }

    // The creators of a new app object; CreateAggregatedInstance makes one aggregated by the
    // outer object pv.
    internal unsafe static int CreateInstance(IUnknown* pUnkOuter, _GUID* riid, void** ppv)
    {
        // This stub ignores pUnkOuter and riid and hands out a zeroed 8-byte block as the object,
        // where ATL's creator builds the class and queries it for riid.
        if (ppv == null)
        {
            // E_POINTER
            return -2147467261;
        }

        *ppv = NativeMemory.AllocZeroed(8);
        return 0;
    }

    internal unsafe static int CreateAggregatedInstance(void* pv, _GUID* riid, void** ppv)
    {
        int hr = CreateInstance(null, riid, ppv);
        if (hr == 0)
        {
            *(IntPtr*)(*ppv) = (IntPtr)pv;
        }

        return hr;
    }

    internal unsafe static void ReleaseInterface(ATL.oc* self)
    {
        *(IntPtr*)self = IntPtr.Zero;
    }
}
