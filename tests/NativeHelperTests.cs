/*
 * Tests native helper routines exposed on Module1. These cover HRESULT mapping and raising, BSTR
 * and VARIANT wrappers, path parsing, overflow-checked allocation, hex digits, string resource
 * lookup, smart-pointer getters and GetTypeInfoCount implementations. Failures surface as
 * COMException, and HResultOf extracts the code from them.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class NativeHelperTests
{
    private const int E_POINTER = -2147467261;

    /// <summary>
    /// Assert.Throws requires exactly COMException, not a subclass, and the HRESULT it carries is
    /// returned.
    /// </summary>
    private static int HResultOf(Action action)
    {
        return Assert.Throws<COMException>(action).HResult;
    }

    [Fact]
    public void HResultHelpersMapAndRaiseErrors()
    {
        // This code maps to OutOfMemoryException, while the next code raises a COMException that
        // carries the code.
        Assert.Throws<OutOfMemoryException>(() => Module1.ThrowHResult(-2147024882));
        Assert.Equal(-2147467259, HResultOf(() => Module1.ThrowHResult(-2147467259)));
        // The Win32 code is placed in the low bits under 0x8007, so 5 becomes 0x80070005, while 0
        // stays 0 because success is not wrapped.
        Assert.Equal(unchecked((int)0x80070005), Module1.HResultFromWin32(5));
        Assert.Equal(0, Module1.HResultFromWin32(0));
        // InitHResult throws at once for a failing code; the success code 1 is stored and read
        // back unchanged.
        Assert.Equal(-2147467259, HResultOf(() => { _hresult_t failed; Module1.InitHResult(&failed, -2147467259); }));
        _hresult_t hr;
        Module1.InitHResult(&hr, 1);
        Assert.Equal(1, Module1.GetHResult(&hr));
    }

    [Fact]
    public void BstrAssignAppendAndFree()
    {
        _bstr_t left = default;
        _bstr_t right = default;
        // A default wrapper holds a null BSTR.
        Assert.True(*Module1.GetBstrRef(&left) == null);
        Module1.AssignBstr(&left, (char*)Marshal.StringToBSTR("ab"));
        Module1.AssignBstr(&right, (char*)Marshal.StringToBSTR("cd"));
        // Appending concatenates the right text onto the left, giving "abcd".
        Module1.AppendBstr(&left, &right);
        Assert.Equal("abcd", Marshal.PtrToStringBSTR((IntPtr)(*Module1.GetBstrRef(&left))));
        Module1.FreeBstr(&left);
        Module1.FreeBstr(&right);
        // Freeing also zeroes the wrapper's pointer.
        Assert.Equal(IntPtr.Zero, *(IntPtr*)&left);
    }

    [Fact]
    public void ComBstrIsLoweredInPlaceAndCopiedByByteLength()
    {
        ATL.CComBSTR text;
        *(IntPtr*)&text = Marshal.StringToBSTR("A\0B");
        // The 'B' after the NUL is lowered too, so lowering follows the length prefix rather than
        // stopping at the first NUL.
        Module1.ToLowerBstr(&text);
        // The copy is a separate allocation, freed with SysFreeString, while the original is freed
        // through FreeComBstr.
        char* copy = Module1.CopyComBstr(&text);
        Assert.True(copy != *(char**)&text);
        Assert.Equal("a\0b", Marshal.PtrToStringBSTR((IntPtr)copy));
        Module1.FreeComBstr(&text);
        Module1.SysFreeString((IntPtr)copy);
    }

    [Fact]
    public void OleVariantHoldsACopyUntilCleared()
    {
        COleVariant variant;
        // The variant takes its own BSTR copy, so it stays valid after the pinned string is
        // released.
        fixed (char* text = "xml")
        {
            Module1.InitOleVariant(&variant, text);
        }

        // The tag at offset 0 is 8 and the copied BSTR pointer sits at byte offset 8; clearing
        // resets the tag to 0.
        Assert.Equal(8, *(short*)&variant);
        Assert.Equal("xml", Marshal.PtrToStringBSTR(*(IntPtr*)((byte*)&variant + 8)));
        Module1.ClearOleVariant(&variant);
        Assert.Equal(0, *(short*)&variant);
    }

    [Fact]
    public void PathHelpersFindTheNameAndTheExtension()
    {
        fixed (char* path = "C:\\a\\b.txt")
        {
            // In "C:\a\b.txt" the last backslash is at index 4, so the name starts at 5.
            Assert.Equal(5u, Module1.GetFileNameOffset(path));
            Assert.Equal(".txt", new string(Module1.FindExtension(path)));
        }

        // A null path gives offset 0.
        Assert.Equal(0u, Module1.GetFileNameOffset(null));
        fixed (char* path = "C:\\a.d\\b")
        {
            // The dot in "a.d" belongs to a directory, so the result points at the terminator at
            // index 8.
            char* extension = Module1.FindExtension(path);
            Assert.Equal(8, extension - path);
            Assert.Equal('\0', *extension);
        }
    }

    [Fact]
    public void CheckedAllocationRefusesOverlongCounts()
    {
        // A count of zero returns null without allocating.
        Assert.True(Module1.AllocateListNodes(null, 0) == null);
        Assert.True(Module1.AllocateChars(null, 0) == null);
        Assert.True(Module1.AllocateXmlNodes(null, 0) == null);
        std._List_node* nodes = Module1.AllocateListNodes(null, 103);
        Assert.True(nodes != null);
        Module1.delete(nodes);
        // Each count is the smallest whose product with 40, 2 or 16 bytes exceeds ulong.MaxValue,
        // so the size check must throw.
        Assert.Throws<OverflowException>(() => { Module1.AllocateListNodes(null, ulong.MaxValue / 40 + 1); });
        Assert.Throws<OverflowException>(() => { Module1.AllocateChars(null, 1UL << 63); });
        Assert.Throws<OverflowException>(() => { Module1.AllocateXmlNodes(null, ulong.MaxValue / 16 + 1); });
        // AllocArray returns null for 65536 × 65536 instead of throwing.
        Assert.True(Module1.AllocArray(65536, 65536) == null);
        Assert.Equal(6UL, Module1.MultiplyChecked(2, 3));
        // On overflow MultiplyChecked raises a COMException with this code.
        Assert.Equal(unchecked((int)0x80070216), HResultOf(() => Module1.MultiplyChecked(ulong.MaxValue, 2)));
        // CopyChars writes no terminator, so the result is read with an explicit length.
        char* copy = stackalloc char[3];
        fixed (char* source = "abc")
        {
            Module1.CopyChars(copy, source, 3);
        }

        Assert.Equal("abc", new string(copy, 0, 3));
    }

    [Fact]
    public void HexDigitValueReadsBothCases()
    {
        // Both letter cases map to 10–15, and a non-hex 'g' gives 0, the same as '0'.
        Assert.Equal(7, Module1.HexDigitValue('7'));
        Assert.Equal(11, Module1.HexDigitValue('b'));
        Assert.Equal(14, Module1.HexDigitValue('E'));
        Assert.Equal(0, Module1.HexDigitValue('g'));
    }

    [Fact]
    public void StringResourceIsFoundInItsBlock()
    {
        // Block 3 holds ids 32 to 47; id 35 is its fourth entry and id 36 is empty.
        HINSTANCE__* module = (HINSTANCE__*)0x5000;
        // Each entry is a length followed by that many chars: zeros for ids 32–34, 5 and "Hello"
        // for 35, and 0 for 36.
        ushort[] block = { 0, 0, 0, 5, 'H', 'e', 'l', 'l', 'o', 0 };
        Module1.AddResource(module, 3, 6, MemoryMarshal.AsBytes(block.AsSpan()).ToArray());
        ATL.ATLSTRINGRESOURCEIMAGE* image = Module1.FindStringResourceImage(module, 35);
        // The image starts with the length, and the characters follow it.
        Assert.Equal("Hello", new string((char*)image + 1, 0, *(ushort*)image));
        // A zero-length entry gives null, as does id 99, whose block was never added.
        Assert.True(Module1.FindStringResourceImage(module, 36) == null);
        Assert.True(Module1.FindStringResourceImage(module, 99) == null);
    }

    [Fact]
    public void SmartPointerGettersReturnThePointerOrRaiseEPointer()
    {
        // A fake pointer is placed in the smart pointer's slot; each getter returns it as is, and
        // a zero slot raises E_POINTER.
        IntPtr held = (IntPtr)0x40;
        Assert.True(Module1.GetXmlDocument((MSXML2.IXMLDOMDocumentPtr*)&held) == (void*)held);
        Assert.True(Module1.GetDocuments((DocumentsPtr*)&held) == (void*)held);
        Assert.True(Module1.GetContentQuery((ContentQueryObjectPtr*)&held) == (void*)held);
        Assert.True(Module1.GetFileLocations((FileLocationsPtr*)&held) == (void*)held);
        Assert.True(Module1.GetDomDocument((IXMLDOMDocumentPtr*)&held) == (void*)held);
        Assert.True(Module1.GetDomNode((IXMLDOMNodePtr*)&held) == (void*)held);
        Assert.Equal(E_POINTER, HResultOf(() => { IntPtr none = IntPtr.Zero; Module1.GetXmlDocument((MSXML2.IXMLDOMDocumentPtr*)&none); }));
        Assert.Equal(E_POINTER, HResultOf(() => { IntPtr none = IntPtr.Zero; Module1.GetDocuments((DocumentsPtr*)&none); }));
        Assert.Equal(E_POINTER, HResultOf(() => { IntPtr none = IntPtr.Zero; Module1.GetContentQuery((ContentQueryObjectPtr*)&none); }));
        Assert.Equal(E_POINTER, HResultOf(() => { IntPtr none = IntPtr.Zero; Module1.GetFileLocations((FileLocationsPtr*)&none); }));
        Assert.Equal(E_POINTER, HResultOf(() => { IntPtr none = IntPtr.Zero; Module1.GetDomDocument((IXMLDOMDocumentPtr*)&none); }));
        Assert.Equal(E_POINTER, HResultOf(() => { IntPtr none = IntPtr.Zero; Module1.GetDomNode((IXMLDOMNodePtr*)&none); }));
        // A null source stores zero and a non-null one is stored unchanged.
        Module1.InitDomNodePtr((IXMLDOMNodePtr*)&held, null);
        Assert.Equal(IntPtr.Zero, held);
        Module1.InitDomNodePtr((IXMLDOMNodePtr*)&held, (IDispatch*)0x80);
        Assert.Equal((IntPtr)0x80, held);
    }

    [Fact]
    public void TypeInfoCountNeedsAnOutPointer()
    {
        int[] refused =
        {
            Module1.GetTypeInfoCountAp(null, null), Module1.GetTypeInfoCountGv(null, null), Module1.GetTypeInfoCountHj(null, null),
            Module1.GetTypeInfoCountEs(null, null), Module1.GetTypeInfoCountFu(null, null), Module1.GetTypeInfoCountAj(null, null),
            Module1.GetTypeInfoCountFg(null, null), Module1.GetTypeInfoCountGg(null, null), Module1.GetTypeInfoCountIl(null, null),
            Module1.GetTypeInfoCountAm(null, null),
        };
        // All ten implementations refuse a null out pointer with E_POINTER.
        Assert.All(refused, hr => Assert.Equal(E_POINTER, hr));
        uint* counts = stackalloc uint[10];
        int[] written =
        {
            Module1.GetTypeInfoCountAp(null, counts), Module1.GetTypeInfoCountGv(null, counts + 1), Module1.GetTypeInfoCountHj(null, counts + 2),
            Module1.GetTypeInfoCountEs(null, counts + 3), Module1.GetTypeInfoCountFu(null, counts + 4), Module1.GetTypeInfoCountAj(null, counts + 5),
            Module1.GetTypeInfoCountFg(null, counts + 6), Module1.GetTypeInfoCountGg(null, counts + 7), Module1.GetTypeInfoCountIl(null, counts + 8),
            Module1.GetTypeInfoCountAm(null, counts + 9),
        };
        Assert.All(written, hr => Assert.Equal(0, hr));
        // Given a pointer, each one returns 0 and writes a count of 1.
        Assert.All(new Span<uint>(counts, 10).ToArray(), count => Assert.Equal(1u, count));
    }
}
