/*
 * Bridges an add-in's COM, ATL and MFC plumbing to managed code through raw-pointer helpers that
 * operate on native struct layouts. Most helpers read or write the first pointer-sized field of
 * the struct they receive, treating it as the wrapped BSTR, interface, buffer or GCHandle.
 * Smart-pointer getters raise a COM error on a zero pointer, allocators throw on oversized counts,
 * and Win32 failures are turned into HRESULTs. The host event handlers forward to login, XML,
 * command bar and shutdown routines; reflection loads the transfer and legacy pipeline assemblies
 * by name. The closing group tracks module start-up and tear-down flags, and a decrement on
 * DomainCount makes sure only the last reference runs the default-domain exit.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1
{
    /// <summary>
    /// Each ResetGuid method puts its static GUID field back to GUID_NULL and touches nothing else.
    /// </summary>
    internal static void ResetGuidRd()
    {
        rd = GUID_NULL;
    }

    internal static void ResetGuidRb()
    {
        rb = GUID_NULL;
    }

    internal static void ResetGuidQz()
    {
        qz = GUID_NULL;
    }

    internal static void ResetGuidQx()
    {
        qx = GUID_NULL;
    }

    internal static void ResetGuidQv()
    {
        qv = GUID_NULL;
    }

    internal static void ResetGuidQt()
    {
        qt = GUID_NULL;
    }

    internal static void ThrowHResult(int hr)
    {
        // This is the one code that maps to a memory exception; every other HRESULT, success codes
        // included, is passed to AfxThrowOleException.
        if (hr == -2147024882)
        {
            AfxThrowMemoryException();
        }

        AfxThrowOleException(hr);
    }

    internal unsafe static void FreeStringDispIdName(ATL.CComTypeInfoHolder.stringdispid* self)
    {
        // The BSTR pointer is the struct's first field, so it is read through the struct's own
        // address and freed.
        SysFreeString(*(IntPtr*)self);
    }

    internal unsafe static void FreeComBstr(ATL.CComBSTR* self)
    {
        SysFreeString(*(IntPtr*)self);
    }

    internal static int _AfxInitManaged()
    {
        // Always reports 0, with no other work.
        return 0;
    }

    internal unsafe static void DisposeAd(ATL.ad* self)
    {
    }

    internal unsafe static void DisposeComObjectRootBase(ATL.CComObjectRootBase* self)
    {
    }

    internal unsafe static int GetTypeInfoCountAp(ATL.ap* self, uint* pctinfo)
    {
        // A null output pointer gets a fixed error code and nothing is written; otherwise the
        // count is set to 1 and 0 is returned.
        if (pctinfo == null)
        {
            return -2147467261;
        }

        *(int*)pctinfo = 1;
        return 0;
    }

    internal unsafe static void ClearComVariant(ATL.CComVariant* self)
    {
        // The struct is cast to tagVARIANT because its layout starts with the VARIANT itself, so
        // VariantClear frees whatever the variant owns.
        VariantClear((tagVARIANT*)self);
    }

    internal unsafe static char** GetBstrAddress(ATL.CComBSTR* self)
    {
        // The BSTR is the first field, so the struct's address is also the address of its BSTR
        // slot and callers can write a new string through it.
        return (char**)self;
    }

    internal unsafe static ATL.ATLSTRINGRESOURCEIMAGE* FindStringResourceImage(HINSTANCE__* hInstance, uint id)
    {
        // String IDs are looked up by block: the integer resource name is (id >> 4) + 1, so ids 0
        // to 15 use block 1 and id 35 uses block 3; the type is passed as the integer 6.
        HRSRC__* resource = FindResourceW(hInstance, (char*)(ushort)((id >> 4) + 1u), (char*)6);
        if (resource == null)
        {
            // No block resource was found, so null is returned without calling
            // AtlGetStringResourceImage.
            return null;
        }

        return AtlGetStringResourceImage(hInstance, resource, id);
    }

    internal unsafe static ATL.CComBSTR* InitComBstr(ATL.CComBSTR* self)
    {
        *(IntPtr*)self = IntPtr.Zero;
        return self;
    }

    internal unsafe static void DumpObject(CObject* self, CDumpContext* dc)
    {
    }

    internal unsafe static void AssertObjectValid(CObject* self)
    {
    }

    internal unsafe static void SerializeObject(CObject* self, CArchive* ar)
    {
    }

    internal unsafe static void DisposeObject(CObject* self)
    {
    }

    internal static void ResetGuidUy()
    {
        uy = GUID_NULL;
    }

    internal static void ResetGuidUw()
    {
        uw = GUID_NULL;
    }

    internal unsafe static CAddInUtil* AssignAddInUtil(CAddInUtil* self, CAddInUtil* other)
    {
        // Neither the assign nor the copy helper reads other; both return self unchanged.
        return self;
    }

    internal unsafe static CAddInUtil* CopyAddInUtil(CAddInUtil* self, CAddInUtil* other)
    {
        return self;
    }

    internal static void ResetGuidVy()
    {
        vy = GUID_NULL;
    }

    internal static void ResetGuidVw()
    {
        vw = GUID_NULL;
    }

    internal static void ResetGuidWe()
    {
        we = GUID_NULL;
    }

    internal static void ResetGuidWc()
    {
        wc = GUID_NULL;
    }

    internal static void ResetGuidWk()
    {
        wk = GUID_NULL;
    }

    internal static void ResetGuidWi()
    {
        wi = GUID_NULL;
    }

    internal unsafe static int GetTypeInfoCountGv(ATL.gv* self, uint* pctinfo)
    {
        // Same contract as the other GetTypeInfoCount helpers: a null pointer gives a fixed error
        // code, otherwise the count 1 and a result of 0.
        if (pctinfo == null)
        {
            return -2147467261;
        }

        *(int*)pctinfo = 1;
        return 0;
    }

    internal static void ResetGuidXk()
    {
        xk = GUID_NULL;
    }

    internal static void ResetGuidXi()
    {
        xi = GUID_NULL;
    }

    internal static void ResetGuidYd()
    {
        yd = GUID_NULL;
    }

    internal static void ResetGuidYb()
    {
        yb = GUID_NULL;
    }

    internal unsafe static int UpdateRegistry(int bRegister)
    {
        // Resource 102 and the register flag are forwarded; the last argument is null.
        return UpdateRegistryFromResourceS(_AtlModule, 102u, bRegister, null);
    }

    internal unsafe static void DestroyIp(std.ip* self)
    {
        // The helper passes self, cast to the list storage type, to FreeStorage.
        FreeStorage((std.lm*)self);
    }

    internal unsafe static int HandleEnvironments(CCCV2App* self, ObjectsEnumerator* Environments, NameValueMap* Context)
    {
        // A fixed failure code is returned and none of the arguments are read.
        return -2147467263;
    }

    internal unsafe static int HandleCommandBars(CCCV2App* self, ObjectsEnumerator* CommandBars, NameValueMap* Context)
    {
        // Command bars are restored through RestoreCommandBars, whose result becomes the event's
        // result.
        return RestoreCommandBars(self, CommandBars);
    }

    internal unsafe static int OnDocumentEvent(CCCV2App* self, Document* DocumentObject, EventTimingEnum BeforeOrAfter, NameValueMap* Context, HandlingCodeEnum* HandlingCode)
    {
        // Document events, both before and after, are accepted with 0 and HandlingCode is left
        // unset.
        return 0;
    }

    internal unsafe static int OnDocumentFileEvent(CCCV2App* self, Document* DocumentObject, char* FullFileName, EventTimingEnum BeforeOrAfter, NameValueMap* Context, HandlingCodeEnum* HandlingCode)
    {
        return 0;
    }

    internal unsafe static int ProcessXml(CCCV2App* self, char** bstrXml, [MarshalAs(UnmanagedType.U1)] bool bProgressBar)
    {
        // The BSTR pointer and the progress bar flag are passed to ParseXmlRequest unchanged.
        return ParseXmlRequest(bstrXml, bProgressBar);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool GetLoginInfo(CCCV2App* self, long* UserID, ATL.fa* Ticket, ATL.fa* RemoteHost, ATL.fa* UserName, ATL.fa* Password, ATL.fa* KnowledgeVault, AccessOptionEnum* AccessOption, bool* CanEdit)
    {
        // Every output argument is filled by ReadLoginInfo; self is not read.
        return ReadLoginInfo(UserID, Ticket, RemoteHost, UserName, Password, KnowledgeVault, AccessOption, CanEdit);
    }

    internal unsafe static void DestroyXmlNodeArray(XMLNodeArray* self)
    {
        FreeStorage((std.ll*)self);
    }

    internal unsafe static int HandleShutdownEvent(CCCV2App* self, EventTimingEnum BeforeOrAfter, NameValueMap* Context, HandlingCodeEnum* HandlingCode)
    {
        // Only the after-timing event does the cleanup; a before-timing event returns 0 and leaves
        // HandlingCode as the host passed it.
        if (BeforeOrAfter == EventTimingEnum.kAfter)
        {
            // Cleanup runs in this order: first the legacy pipeline is deactivated for the kept
            // application, then the app stops listening to the host's events.
            DeactivateLegacyPipeline(GetHostApplication());
            StopApplicationEvents(self);
            StopUserInterfaceEvents(self);
            *HandlingCode = HandlingCodeEnum.kEventNotHandled;
        }

        return 0;
    }

    internal unsafe static void DestroyLk(std.lk* self)
    {
    }

    internal unsafe static MSXML2.IXMLDOMDocument* GetXmlDocument(MSXML2.IXMLDOMDocumentPtr* self)
    {
        // The interface pointer is the first 8 bytes of the smart pointer, read as a long.
        long pointer = *(long*)self;
        if (pointer != 0)
        {
            return (MSXML2.IXMLDOMDocument*)(void*)pointer;
        }

        // A zero pointer raises a COM error; the null return is reached only if _com_issue_error
        // returns.
        _com_issue_error(-2147467261);
        return null;
    }

    internal unsafe static int GetTypeInfoCountHj(ATL.hj* self, uint* pctinfo)
    {
        // Null pointer gives a fixed error code; otherwise the count is 1.
        if (pctinfo == null)
        {
            return -2147467261;
        }

        *(int*)pctinfo = 1;
        return 0;
    }

    internal unsafe static int GetTypeInfoCountEs(ATL.es* self, uint* pctinfo)
    {
        // Null pointer gives a fixed error code; otherwise the count is 1.
        if (pctinfo == null)
        {
            return -2147467261;
        }

        *(int*)pctinfo = 1;
        return 0;
    }

    internal unsafe static int GetTypeInfoCountFu(ATL.fu* self, uint* pctinfo)
    {
        // Null pointer gives a fixed error code; otherwise the count is 1.
        if (pctinfo == null)
        {
            return -2147467261;
        }

        *(int*)pctinfo = 1;
        return 0;
    }

    internal unsafe static int GetTypeInfoCountAj(ATL.aj* self, uint* pctinfo)
    {
        // Null pointer gives a fixed error code; otherwise the count is 1.
        if (pctinfo == null)
        {
            return -2147467261;
        }

        *(int*)pctinfo = 1;
        return 0;
    }

    internal unsafe static int GetTypeInfoCountFg(ATL.fg* self, uint* pctinfo)
    {
        // Null pointer gives a fixed error code; otherwise the count is 1.
        if (pctinfo == null)
        {
            return -2147467261;
        }

        *(int*)pctinfo = 1;
        return 0;
    }

    internal unsafe static int GetTypeInfoCountGg(ATL.gg* self, uint* pctinfo)
    {
        // Null pointer gives a fixed error code; otherwise the count is 1.
        if (pctinfo == null)
        {
            return -2147467261;
        }

        *(int*)pctinfo = 1;
        return 0;
    }

    internal unsafe static int QueryInterfaceOrCreate(void* pv, _GUID* riid, void** ppv)
    {
        // With no outer object, CreateInstance is called with a null IUnknown; otherwise the query
        // goes to CreateAggregatedInstance on pv.
        if (pv == null)
        {
            return CreateInstance(null, riid, ppv);
        }

        return CreateAggregatedInstance(pv, riid, ppv);
    }

    internal unsafe static int GetTypeInfoCountIl(ATL.il* self, uint* pctinfo)
    {
        // Null pointer gives a fixed error code; otherwise the count is 1.
        if (pctinfo == null)
        {
            return -2147467261;
        }

        *(int*)pctinfo = 1;
        return 0;
    }

    internal unsafe static char* GetNullString()
    {
        return null;
    }

    internal unsafe static void DestroyLu(std.lu* self)
    {
        // FreeStorage receives self as passed.
        FreeStorage(self);
    }

    internal unsafe static std._List_iterator* InitListIterator(std._List_iterator* self, std._List_node* _Pnode, std._List_val* _Plist)
    {
        *(std._List_node**)self = _Pnode;
        return self;
    }

    internal unsafe static void DisposeAddInServer(CCCV2AddInServer* self)
    {
    }

    internal unsafe static void DisposeLz(ATL.lz* self)
    {
    }

    /// <summary>
    /// Each list node is 40 bytes. Counts above ulong.MaxValue / 40 raise the bad array length
    /// error before the multiply; checked arithmetic also catches any overflow.
    /// </summary>
    internal unsafe static std._List_node* AllocateListNodes(std.lv* self, ulong _Count)
    {
        checked
        {
            if (_Count > ulong.MaxValue / 40uL)
            {
                _Throw_bad_array_new_length();
            }

            ulong byteCount = _Count * 40uL;
            // A zero byte count gives null. Blocks under 4096 bytes come from plain new; larger
            // ones go through the large-block allocator. Example: 100 nodes are 4000 bytes and use
            // new, while 103 nodes are 4120 bytes and use the large-block allocator.
            void* memory = ((byteCount < 4096) ? ((byteCount == 0uL) ? null : @new(byteCount)) : _Allocate_manually_vector_aligned(byteCount));
            return (std._List_node*)memory;
        }
    }

    internal unsafe static ulong GetListMaxSize(std.lj* self)
    {
        // The reported maximum is long.MaxValue - 1, as an unsigned value.
        return (ulong)long.MaxValue - 1;
    }

    internal unsafe static void ReleaseCharBuffer(char* _Ptr, ulong _Size)
    {
    }

    internal unsafe static void DestroyMj(std.mj* self)
    {
        FreeStorage((std.mi*)self);
    }

    internal unsafe static uint GetDefaultTimeout(CWinApp* self)
    {
        // The value returned is a fixed 5000.
        return 5000u;
    }

    internal unsafe static void* GetNullPointer(CWinApp* self)
    {
        return null;
    }

    internal unsafe static uint GetZeroFlags(CWinApp* self)
    {
        return 0u;
    }

    internal unsafe static char* CopyChars(char* _First1, char* _First2, ulong _Count)
    {
        // The count is in characters, so it is doubled to UTF-16 bytes; memmove copies correctly
        // even when the two ranges overlap. Example: 10 characters move 20 bytes.
        memmove(_First1, _First2, _Count * 2);
        return _First1;
    }

    internal unsafe static int InitCriticalSection(ATL.CComCriticalSection* self)
    {
        int hr = 0;
        // InitializeCriticalSectionEx is called with zero spin count and zero flags; a zero result
        // means failure.
        if (InitializeCriticalSectionEx((_RTL_CRITICAL_SECTION*)self, 0u, 0u) == 0)
        {
            uint lastError = GetLastError();
            // Last-error values that are zero or negative as an int pass through unchanged;
            // positive ones keep their low 16 bits under 0x80070000, so 8 becomes 0x80070008.
            hr = (int)(((int)lastError <= 0) ? lastError : (lastError & 0xFFFF | 0x80070000u));
        }

        return hr;
    }

    internal unsafe static uint GetFileNameOffset(char* lpszPathName)
    {
        // A null path gives offset 0, the same as a path with no separator.
        if (lpszPathName == null)
        {
            return 0u;
        }

        char* cursor;
        char* next;
        char* nameStart = lpszPathName;
        // CharNextW advances by whole characters, and nameStart moves just past each colon,
        // backslash or slash, so the last one wins. Example: for C:\dir\a.txt the result is 7, the
        // index of a.
        for (cursor = lpszPathName; *(ushort*)cursor != 0; cursor = next)
        {
            next = CharNextW(cursor);
            switch (*(ushort*)cursor)
            {
                case 58:
                case 92:
                case 47:
                    nameStart = next;
                    break;
            }
        }

        // The offset counts characters, because both operands are char pointers.
        return (uint)(nameStart - lpszPathName);
    }

    internal unsafe static char* FindExtension(char* psz)
    {
        if (psz == null)
        {
            return null;
        }

        char* extension = null;
        ushort ch;
        // A dot records a candidate extension and a backslash drops it, so only a dot after the
        // last backslash counts. Example: dir\a.b.txt returns the pointer at .txt, and a.b\c
        // returns none.
        while ((ch = *(ushort*)psz) != 0)
        {
            switch (ch)
            {
                case 46:
                    extension = psz;
                    break;
                case 92:
                    extension = null;
                    break;
            }

            psz = CharNextW(psz);
        }

        if (extension != null)
        {
            return extension;
        }

        // With no extension psz now points at the terminating zero, so callers get an empty string
        // rather than null.
        return psz;
    }

    internal unsafe static void DisposeCriticalSection(ATL.CComCriticalSection* self)
    {
    }

    internal unsafe static void DisposeAtlModule(ATL._ATL_MODULE70* self)
    {
    }

    internal unsafe static void RaiseNativeException(uint dwExceptionCode, uint dwExceptionFlags)
    {
        // No exception arguments are passed: the count is 0 and the array is null.
        RaiseException(dwExceptionCode, dwExceptionFlags, 0u, null);
    }

    internal unsafe static void ClearOleVariant(COleVariant* self)
    {
        VariantClear((tagVARIANT*)self);
    }

    internal unsafe static COleVariant* InitOleVariant(COleVariant* self, char* lpszSrc)
    {
        *(short*)self = 0;
        SetOleVariantString(self, lpszSrc);
        return self;
    }

    internal unsafe static char** GetBstrRef(_bstr_t* self)
    {
        // The data block is created on demand, so a _bstr_t that never held a value still yields a
        // writable BSTR slot.
        if (*(void**)self == null)
        {
            _bstr_t.Data_t* data;
            // The data block is 24 bytes; InitBstrData builds it with no source string.
            _bstr_t.Data_t* memory = (_bstr_t.Data_t*)@new(24uL);
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    data = InitBstrData(memory, null, false);
                    constructed = true;
                }
                else
                {
                    data = null;
                    constructed = true;
                }
            }
            finally
            {
                // The finally block frees the raw memory only if InitBstrData threw before
                // construction finished.
                if (!constructed)
                {
                    delete(memory);
                }
            }

            *(IntPtr*)self = (IntPtr)data;
            if (data == null)
            {
                _com_issue_error(-2147024882);
            }
        }

        // The BSTR pointer sits at the start of the data block, so the block pointer doubles as
        // the address of the BSTR.
        return *(char***)self;
    }

    internal unsafe static char* CopyComBstr(ATL.CComBSTR* self)
    {
        // The BSTR is copied by byte length rather than up to the first zero, so embedded zero
        // characters survive; a null source gives null.
        char* source = *(char**)self;
        if (source == null)
        {
            return null;
        }

        return SysAllocStringByteLen((sbyte*)source, SysStringByteLen(source));
    }

    internal unsafe static void delete(void* memory, void* place, c.__clr_placement_new_t tag)
    {
    }

    internal unsafe static void DisposeBuffer(std.nc._Bxty* self)
    {
    }

    internal unsafe static void DisposeNv(std.nv* self)
    {
    }

    internal unsafe static void FreeBstr(_bstr_t* self)
    {
        // After ReleaseBstrData the slot is zeroed, so a second call finds null and does nothing.
        void* data = *(void**)self;
        if (data != null)
        {
            ReleaseBstrData(data);
            *(IntPtr*)self = IntPtr.Zero;
        }
    }

    internal unsafe static ATL._ATL_CATMAP_ENTRY* GetCategoryMap()
    {
        return null;
    }

    internal unsafe static int RegObjectQueryInterface(ATL.CRegObject* self, _GUID* riid, void** ppv)
    {
        // QueryInterface returns a fixed failure code and never writes ppv.
        return -2147467263;
    }

    internal unsafe static uint RegObjectAddRef(ATL.CRegObject* self)
    {
        // AddRef and Release return fixed counts and keep no reference count, so Release never
        // frees the object.
        return 1u;
    }

    internal unsafe static uint RegObjectRelease(ATL.CRegObject* self)
    {
        return 0u;
    }

    internal unsafe static void DestroyOc(ATL.oc* self)
    {
        ReleaseInterface(self);
    }

    internal unsafe static void ReleaseOe(ATL.oe* self)
    {
        // CoTaskMemFree accepts a null pointer, and zeroing the slot afterwards makes repeated
        // calls harmless.
        CoTaskMemFree(*(IntPtr*)self);
        *(IntPtr*)self = IntPtr.Zero;
    }

    internal unsafe static void IgnoreString(void* context, char** value)
    {
    }

    internal unsafe static void FreeOfBuffer(ATL.of* self)
    {
        // The buffer pointer is the struct's first field; free is called on it without zeroing the
        // slot.
        free(*(void**)self);
    }

    internal unsafe static void AllocateOfBuffer(ATL.of* self, ulong nBytes)
    {
        // On allocation failure ThrowHResult gets the memory code, so a memory exception is thrown
        // and the slot is not written.
        void* buffer = malloc(nBytes);
        if (buffer == null)
        {
            ThrowHResult(-2147024882);
        }

        *(IntPtr*)self = (IntPtr)buffer;
    }

    internal static int GetLastHResult()
    {
        uint lastError = GetLastError();
        // Same mapping as HResultFromWin32, applied to the thread's last error: 2 becomes
        // 0x80070002 and 0 stays 0.
        return (int)(((int)lastError <= 0) ? lastError : (lastError & 0xFFFF | 0x80070000u));
    }

    internal unsafe static void* AllocArray(uint nCount, uint nSize)
    {
        // The multiply happens in 64 bits so it cannot wrap. Example: 65536 elements of 65536
        // bytes give 2^32, over uint.MaxValue, so null is returned without calling the allocator.
        ulong byteCount = (ulong)nCount * (ulong)nSize;
        if (byteCount > uint.MaxValue)
        {
            return null;
        }

        return CoTaskMemAlloc((uint)byteCount);
    }

    internal unsafe static void* ReallocArray(void* pvMemory, uint nCount, uint nSize)
    {
        // Same 64-bit size check as AllocArray; when the size is too large, null is returned and
        // pvMemory is left as it was.
        ulong byteCount = (ulong)nCount * (ulong)nSize;
        if (byteCount > uint.MaxValue)
        {
            return null;
        }

        return CoTaskMemRealloc(pvMemory, (uint)byteCount);
    }

    internal unsafe static void FreeOiBuffer(ATL.oi* self)
    {
        free(*(void**)self);
    }

    internal unsafe static void AllocateOiBuffer(ATL.oi* self, ulong nBytes)
    {
        // On allocation failure ThrowHResult gets the memory code; on success the buffer is stored
        // in the first field.
        void* buffer = malloc(nBytes);
        if (buffer == null)
        {
            ThrowHResult(-2147024882);
        }

        *(IntPtr*)self = (IntPtr)buffer;
    }

    internal unsafe static void FreeOjBuffer(ATL.oj* self)
    {
        free(*(void**)self);
    }

    internal unsafe static void AllocateOjBuffer(ATL.oj* self, ulong nBytes)
    {
        // On allocation failure ThrowHResult gets the memory code; on success the buffer is stored
        // in the first field.
        void* buffer = malloc(nBytes);
        if (buffer == null)
        {
            ThrowHResult(-2147024882);
        }

        *(IntPtr*)self = (IntPtr)buffer;
    }

    internal static ulong MultiplyChecked(ulong tLeft, ulong tRight)
    {
        ulong product = 0uL;
        // A zero left operand returns 0 early, which also keeps the next line from dividing by
        // zero.
        if (tLeft == 0uL)
        {
            product = 0uL;
        }
        else if (ulong.MaxValue / tLeft >= tRight)
        {
            product = tLeft * tRight;
        }
        else
        {
            // Overflow throws through ThrowHResult with a code other than the memory one, so an
            // OLE exception is raised.
            ThrowHResult(-2147024362);
        }

        return product;
    }

    internal static byte HexDigitValue([MarshalAs(UnmanagedType.U2)] char ch)
    {
        // Subtracting 48 puts 0 to 9 at the digits, 17 to 22 at A to F and 49 to 54 at a to f.
        // Example: C is 67, giving case 19, and 67 - 55 = 12.
        int digit = ch - 48;
        switch (digit)
        {
            case 0:
            case 1:
            case 2:
            case 3:
            case 4:
            case 5:
            case 6:
            case 7:
            case 8:
            case 9:
                return (byte)digit;
            case 17:
            case 18:
            case 19:
            case 20:
            case 21:
            case 22:
                return (byte)(ch - 55);
            case 49:
            case 50:
            case 51:
            case 52:
            case 53:
            case 54:
                return (byte)(ch - 87);
            default:
                // Any other character, including a character below 0, gives 0, the same as the
                // digit 0.
                return 0;
        }
    }

    internal static int HResultFromWin32(uint nError)
    {
        // Values that are zero or negative as an int are returned unchanged; positive ones keep
        // their low 16 bits under 0x80070000. Example: 5 becomes 0x80070005, and 0x80004005 stays
        // as it is.
        return (int)(((int)nError <= 0) ? nError : (nError & 0xFFFF | 0x80070000u));
    }

    internal unsafe static _hresult_t* InitHResult(_hresult_t* self, int hr)
    {
        *(int*)self = hr;
        if (hr < 0)
        {
            _com_issue_error(hr);
        }

        return self;
    }

    internal unsafe static int GetHResult(_hresult_t* self)
    {
        return *(int*)self;
    }

    internal unsafe static Documents* GetDocuments(DocumentsPtr* self)
    {
        // The interface pointer is the first field; zero raises a COM error, as in the other
        // smart-pointer getters.
        long pointer = *(long*)self;
        if (pointer != 0)
        {
            return (Documents*)(void*)pointer;
        }

        _com_issue_error(-2147467261);
        return null;
    }

    internal unsafe static ATL.ph* InitPh(ATL.ph* self)
    {
        *(IntPtr*)self = IntPtr.Zero;
        return self;
    }

    internal unsafe static ContentTableCell** GetCellAddress(ATL.pk* self)
    {
        // The cell pointer is the first field, so the struct's address is the address of that
        // pointer.
        return (ContentTableCell**)self;
    }

    internal unsafe static ATL.pg* InitPg(ATL.pg* self)
    {
        *(IntPtr*)self = IntPtr.Zero;
        return self;
    }

    internal unsafe static ATL.pm* GetPm(ATL.pl* self)
    {
        // Reads the first field as a pointer; nothing is checked for null.
        return *(ATL.pm**)self;
    }

    internal unsafe static ContentTableColumn** GetColumnAddress(ATL.pl* self)
    {
        return (ContentTableColumn**)self;
    }

    internal unsafe static ContentTableColumn* GetColumn(ATL.pl* self)
    {
        // Returns the stored column pointer, which may be null; unlike the smart-pointer getters,
        // nothing is checked.
        return *(ContentTableColumn**)self;
    }

    internal unsafe static ATL.po* GetPo(ATL.pn* self)
    {
        return *(ATL.po**)self;
    }

    internal unsafe static ATL.pr* GetPr(ATL.pq* self)
    {
        return *(ATL.pr**)self;
    }

    internal unsafe static ContentQueryObject* GetContentQuery(ContentQueryObjectPtr* self)
    {
        // Zero pointer raises a COM error; otherwise the stored interface is returned without
        // AddRef.
        long pointer = *(long*)self;
        if (pointer != 0)
        {
            return (ContentQueryObject*)(void*)pointer;
        }

        _com_issue_error(-2147467261);
        return null;
    }

    internal unsafe static FileLocations* GetFileLocations(FileLocationsPtr* self)
    {
        // Zero pointer raises a COM error; otherwise the stored interface is returned without
        // AddRef.
        long pointer = *(long*)self;
        if (pointer != 0)
        {
            return (FileLocations*)(void*)pointer;
        }

        _com_issue_error(-2147467261);
        return null;
    }

    internal unsafe static IXMLDOMDocument* GetDomDocument(IXMLDOMDocumentPtr* self)
    {
        // Zero pointer raises a COM error; otherwise the stored interface is returned without
        // AddRef.
        long pointer = *(long*)self;
        if (pointer != 0)
        {
            return (IXMLDOMDocument*)(void*)pointer;
        }

        _com_issue_error(-2147467261);
        return null;
    }

    internal unsafe static IXMLDOMNode* GetDomNode(IXMLDOMNodePtr* self)
    {
        // Zero pointer raises a COM error; otherwise the stored interface is returned without
        // AddRef.
        long pointer = *(long*)self;
        if (pointer != 0)
        {
            return (IXMLDOMNode*)(void*)pointer;
        }

        _com_issue_error(-2147467261);
        return null;
    }

    internal unsafe static IXMLDOMNodePtr* InitDomNodePtr(IXMLDOMNodePtr* self, IDispatch* p)
    {
        *(IntPtr*)self = IntPtr.Zero;
        int hr = QueryDomNodeInterface(self, p);
        // Success and -2147467262 both return self without raising; every other negative result
        // raises a COM error.
        if (hr < 0 && hr != -2147467262)
        {
            _com_issue_error(hr);
        }

        return self;
    }

    internal unsafe static int ToLowerBstr(ATL.CComBSTR* self)
    {
        // SysStringLen gives 0 for a null BSTR, so null and empty strings skip the conversion and
        // the result is still 0.
        if (SysStringLen(*(IntPtr*)self) > 0u)
        {
            // Lowercasing happens in place over the BSTR's length, so embedded zero characters do
            // not stop it.
            CharLowerBuffW(*(IntPtr*)self, SysStringLen(*(IntPtr*)self));
        }

        return 0;
    }

    internal unsafe static ulong GetLnMaxSize(std.ln* self)
    {
        return (ulong)long.MaxValue - 1;
    }

    internal unsafe static char* AllocateChars(std.nw* self, ulong _Count)
    {
        checked
        {
            // A count above long.MaxValue would overflow when doubled to UTF-16 bytes, so it goes
            // to the bad array length error first.
            if (_Count > long.MaxValue)
            {
                _Throw_bad_array_new_length();
            }

            ulong byteCount = _Count * 2;
            void* memory = ((byteCount < 4096) ? ((byteCount == 0L) ? null : @new(byteCount)) : _Allocate_manually_vector_aligned(byteCount));
            return (char*)memory;
        }
    }

    internal unsafe static void DeallocateChars(char* _Ptr, ulong _Size)
    {
    }

    internal unsafe static _bstr_t* AppendBstr(_bstr_t* self, _bstr_t* s)
    {
        _bstr_t.Data_t* data;
        // The new 24-byte data block is built from both strings before anything else changes, so a
        // failed allocation leaves self as it was.
        _bstr_t.Data_t* memory = (_bstr_t.Data_t*)@new(24uL);
        bool constructed = false;
        try
        {
            if (memory != null)
            {
                data = InitBstrData(memory, self, s);
                constructed = true;
            }
            else
            {
                data = null;
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                delete(memory);
            }
        }

        // The new value is built from self and s before the old data is released, because the old
        // data is still needed as input to InitBstrData.
        if (data == null)
        {
            // When allocation failed the COM error is raised here, before the old data is
            // released.
            _com_issue_error(-2147024882);
        }

        void* oldData = *(void**)self;
        if (oldData != null)
        {
            ReleaseBstrData(oldData);
            *(IntPtr*)self = IntPtr.Zero;
        }

        *(IntPtr*)self = (IntPtr)data;
        return self;
    }

    internal unsafe static void AssignBstr(_bstr_t* self, char* s)
    {
        // Unlike AppendBstr, the old data is released first, because the new value depends only on
        // s.
        void* oldData = *(void**)self;
        _bstr_t.Data_t* data;
        if (oldData != null)
        {
            ReleaseBstrData(oldData);
            *(IntPtr*)self = IntPtr.Zero;
        }

        _bstr_t.Data_t* memory = (_bstr_t.Data_t*)@new(24uL);
        bool constructed = false;
        try
        {
            if (memory != null)
            {
                data = InitBstrData(memory, s, false);
                constructed = true;
            }
            else
            {
                data = null;
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                delete(memory);
            }
        }

        *(IntPtr*)self = (IntPtr)data;
        if (data == null)
        {
            _com_issue_error(-2147024882);
        }
    }

    internal unsafe static void ClearVariant(_variant_t* self)
    {
        VariantClear((tagVARIANT*)self);
    }

    internal unsafe static CSProviders.GeneralProvider* InitGeneralProvider(CSProviders.GeneralProvider* self)
    {
        // The constructor, destructor and copy helpers for this provider do no work; construction
        // and copy return self.
        return self;
    }

    internal unsafe static void DisposeGeneralProvider(CSProviders.GeneralProvider* self)
    {
    }

    internal unsafe static CSProviders.GeneralProvider* CopyGeneralProvider(CSProviders.GeneralProvider* self, CSProviders.GeneralProvider* other)
    {
        return self;
    }

    internal unsafe static void DestroyCommonDll(CCommonDLL* self)
    {
        // The whole destructor is the call to vs2015DtorHack with self.
        vs2015DtorHack(self);
    }

    internal unsafe static void RegisterExitHandler()
    {
        // ShutdownRawDllMain is registered as an exit handler so that RawDllMain runs with reason
        // 0 at exit, pairing with the reason 1 call in InitPostRawDllMain.
        _atexit_m(&ShutdownRawDllMain);
    }

    internal unsafe static void ReportAssemblyLoad(std.ln* assmName, [MarshalAs(UnmanagedType.U1)] bool result)
    {
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsVaultAddInLoaded()
    {
        // Only a positive result is cached; while the add-in is missing, each call scans the
        // loaded assemblies again.
        if (vaultAddInCached)
        {
            return vaultAddInLoaded;
        }

        vaultAddInLoaded = false;
        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        string addInName = "Connectivity.InventorAddin.EdmAddin";
        foreach (Assembly loaded in assemblies)
        {
            // Matching is a case-insensitive substring test on the full assembly name, so version
            // and culture parts do not matter.
            if (loaded != null && !string.IsNullOrEmpty(loaded.FullName) && loaded.FullName.IndexOf(addInName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                vaultAddInLoaded = true;
                vaultAddInCached = true;
                break;
            }
        }

        return vaultAddInLoaded;
    }

    [SecuritySafeCritical]
    internal unsafe static EventSink GetEventSink(EventSinkHandle* self)
    {
        // The first field holds a GCHandle as an IntPtr; AllocEventSinkHandle must have run first,
        // and the target is cast to EventSink.
        GCHandle handle = (GCHandle)(*(IntPtr*)self);
        return (EventSink)handle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static EventSinkHandle* SetEventSink(EventSinkHandle* self, EventSink t)
    {
        GCHandle handle = (GCHandle)(*(IntPtr*)self);
        // Setting Target swaps the sink while keeping the same handle, so the stored IntPtr does
        // not change.
        handle.Target = t;
        return self;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeEventSinkHandle(EventSinkHandle* self)
    {
        GCHandle handle = (GCHandle)(*(IntPtr*)self);
        // The slot is zeroed after Free so the stale handle value is not reused; calling this
        // twice would cast a zero IntPtr.
        handle.Free();
        *(IntPtr*)self = IntPtr.Zero;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static EventSinkHandle* AllocEventSinkHandle(EventSinkHandle* self)
    {
        *(IntPtr*)self = (IntPtr)GCHandle.Alloc(null);
        return self;
    }

    internal unsafe static void DestroySecurityWrapperImpl(std.qd* self)
    {
        // The GCHandle is the first field of Impl, so the same pointer is passed on as the handle
        // slot.
        CCClient.EdmSecurityWrapper.Impl* impl = *(CCClient.EdmSecurityWrapper.Impl**)self;
        if (impl != null)
        {
            // The handle is freed before the memory is deleted, since the handle lives inside it.
            FreeEventSinkHandle((EventSinkHandle*)impl);
            delete(impl);
        }
    }

    internal unsafe static int GetTypeInfoCountAm(ATL.am* self, uint* pctinfo)
    {
        if (pctinfo == null)
        {
            return -2147467261;
        }

        *(int*)pctinfo = 1;
        return 0;
    }

    internal unsafe static XMLNode* AllocateXmlNodes(std.mc* self, ulong _Count)
    {
        checked
        {
            // The limit equals ulong.MaxValue / 16, the largest count whose 16-byte size fits.
            // Example: 255 nodes are 4080 bytes and use new; 256 nodes are 4096 bytes and use the
            // large-block allocator.
            if (_Count > 1152921504606846975L)
            {
                _Throw_bad_array_new_length();
            }

            ulong byteCount = _Count * 16;
            void* memory = ((byteCount < 4096) ? ((byteCount == 0L) ? null : @new(byteCount)) : _Allocate_manually_vector_aligned(byteCount));
            return (XMLNode*)memory;
        }
    }

    internal unsafe static int InitializeApp(Application* pInvApp)
    {
        // Both initialize and reinitialize only hand the application to SetHostApplication and
        // return its result.
        return SetHostApplication(pInvApp);
    }

    internal static int RunTransferCommand()
    {
        try
        {
            // The assembly and type are found by name at run time; a missing assembly, type or
            // method throws, and the catch turns that into a failure code.
            Assembly assembly = Assembly.Load("TransferUtility");
            Type type = assembly.GetType("TransferUtility.TransferStarter");
            object target = Activator.CreateInstance(type);
            // RunTransferCommand gets two arguments, true and null, on a new instance.
            type.GetMethod("RunTransferCommand").Invoke(target, new object[2] { true, null });
            return 0;
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.ToString());
            // Any failure is written to the debug output and reported as a fixed failure code, not
            // rethrown.
            return -2147467259;
        }
    }

    internal unsafe static void DeactivateLegacyPipeline(Application* pInvApp)
    {
        try
        {
            // DeActivate is called as a static method with no arguments.
            Assembly.Load("LegacyPipeline").GetType("Connectivity.Library.Common.ContentCenter.Objects.InvAppWrapper").GetMethod("DeActivate")
                .Invoke(null, null);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, so shutdown handling goes on even when the
            // legacy assembly is missing.
            Debug.WriteLine(ex.ToString());
        }
    }

    internal unsafe static int ReinitializeApp(Application* pInvApp)
    {
        return SetHostApplication(pInvApp);
    }

    internal unsafe static PostRawDllMain* InitPostRawDllMain(PostRawDllMain* self)
    {
        // RawDllMain gets reason 1 with null handles at construction; ShutdownRawDllMain later
        // sends reason 0.
        RawDllMain(IntPtr.Zero, 1u, IntPtr.Zero);
        return self;
    }

    internal unsafe static void ShutdownRawDllMain()
    {
        RawDllMain(IntPtr.Zero, 0u, IntPtr.Zero);
    }

    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        // The primary load failure and the later one are both kept, as inner and nested
        // exceptions.
        throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
    }

    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        // Reasons 0 and 1 report false; every other value reports true.
        switch (__scrt_native_dllmain_reason)
        {
            default:
                return true;
            case 0u:
            case 1u:
                return false;
        }
    }

    [SecuritySafeCritical]
    internal unsafe static int KeepAliveCallback(void* cookie)
    {
        // The call only keeps an int value alive, and the callback always returns 0.
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsNativeInitialization()
    {
        // Native initialization is needed if the module has per-process initializers that have not
        // run, or native ones that have not run while native startup has never begun.
        return (HasPerProcessInitializers() && !InitializedPerProcess) || (HasNativeInitializers() && !InitializedNative && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsModuleInitialized()
    {
        return InitializedPerAppDomain;
    }

    internal static void ResetInitializedFlag()
    {
        // These reset helpers put the module's start-up flags and progress markers back to their
        // initial values so initialization can be tracked from the start.
        Initialized = 0;
    }

    internal static void ResetUnloadFlag()
    {
        Uninitialized = 0;
    }

    internal static void ResetDefaultDomainFlag()
    {
        IsDefaultDomain = false;
    }

    internal static void ResetPerAppDomainProgress()
    {
        PerAppDomainProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    internal static void ResetVtablesProgress()
    {
        VtablesProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    internal static void ResetDefaultDomainProgress()
    {
        DefaultDomainProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    internal static void ResetNativeProgress()
    {
        NativeProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    [SecuritySafeCritical]
    internal unsafe static void InitializeDefaultAppDomain(CrtImplementationDetails.LanguageSupport* self)
    {
        // The stored message describes this step and is set before the step runs.
        SetStringHandle((StringHandle*)self, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        KeepAliveInDefaultDomain();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void InitializeUninitializer(CrtImplementationDetails.LanguageSupport* self)
    {
        SetStringHandle((StringHandle*)self, "The C++ module failed to load during registration for the unload events.\n");
        // OnDomainUnload is added as the uninitializer, so the domain exit work is run from there.
        RegisterModuleUninitializer(OnDomainUnload);
    }

    [SecurityCritical]
    internal static void RunAppExitCallback()
    {
        _app_exit_callback();
    }

    [SecurityCritical]
    internal unsafe static int ExitCallback(void* cookie)
    {
        // The managed exit callback runs first; after it the per-process initialization is marked
        // as undone.
        _exit_callback();
        InitializedPerProcess = false;
        // _cexit runs only when this module did the native initialization, and the native startup
        // state returns to uninitialized, so a later load runs native init again.
        if (InitializedNativeFromModule)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            InitializedNativeFromModule = false;
        }

        // InitializedNative is cleared whether or not this module did the native startup.
        InitializedNative = false;
        return 0;
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [PrePrepareMethod]
    internal static void OnDomainUnload(object sender, EventArgs e)
    {
        // Runs the exit work at most once per module: Initialized must be set, and the exchange on
        // Uninitialized lets only the first caller through even when several unload events race.
        if (Initialized != 0 && Interlocked.Exchange(ref Uninitialized, 1) == 0)
        {
            // The decrement happens before the app exit callback, so the count is settled even if
            // that callback throws; only the caller that brings DomainCount to zero goes on to
            // ExitInDefaultDomain.
            bool lastReference = Interlocked.Decrement(ref DomainCount) == 0;
            RunAppExitCallback();
            if (lastReference)
            {
                ExitInDefaultDomain();
            }
        }
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void Cleanup(CrtImplementationDetails.LanguageSupport* self, Exception innerException)
    {
        try
        {
            // Same order as on domain unload: decrement first, then run the exit callback, and
            // only the last reference calls ExitInDefaultDomain.
            bool lastReference = Interlocked.Decrement(ref DomainCount) == 0;
            RunAppExitCallback();
            if (lastReference)
            {
                ExitInDefaultDomain();
            }
        }
        catch (Exception nestedException)
        {
            // Any cleanup failure is wrapped together with the original load exception, so neither
            // is lost.
            ThrowNestedModuleLoadException(innerException, nestedException);
        }
        catch
        {
            // The general catch covers throws the typed catch misses, passing null as the nested
            // exception.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }
}
