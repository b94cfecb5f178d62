/*
 * The runtime runs StartModule once, before other code in the module. It clears the startup flags
 * and hands over to InitializeModule, which calls RunNativeInitializers only while the native
 * startup state is still uninitialized. The other methods work on shared static state: the stored
 * Application pointer, the two listener sets and CurrentSignIn. ReadLoginInfo copies the sign-in
 * out into caller-owned BSTR slots. ParseXmlRequest only checks that a request parses.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml;

internal partial class Module1
{
    internal static _GUID rd;
    internal static _GUID rb;
    internal static _GUID qz;
    internal static _GUID qx;
    internal static _GUID qv;
    internal static _GUID qt;
    internal static _GUID uy;
    internal static _GUID uw;
    internal static _GUID vy;
    internal static _GUID vw;
    internal static _GUID we;
    internal static _GUID wc;
    internal static _GUID wk;
    internal static _GUID wi;
    internal static _GUID xk;
    internal static _GUID xi;
    internal static _GUID yd;
    internal static _GUID yb;

    // The cache of IsVaultAddInLoaded: whether it has found the add-in, and the result.
    internal static bool vaultAddInCached;
    internal static bool vaultAddInLoaded;

    internal static PostRawDllMain postRawDllMain;

    [ModuleInitializer]
    internal unsafe static void StartModule()
    {
        // The resets come before InitializeModule, which reads the native startup state and sets
        // these progress values and flags as it goes.
        ResetInitializedFlag();
        ResetUnloadFlag();
        ResetDefaultDomainFlag();
        ResetPerAppDomainProgress();
        ResetVtablesProgress();
        ResetDefaultDomainProgress();
        ResetNativeProgress();
        // InitializeModule stores a GC handle in the first 8 bytes of this local and frees it in
        // its finally block, so the handle never outlives the call.
        CrtImplementationDetails.LanguageSupport languageSupport;
        InitializeModule(&languageSupport);
    }

    // The module's native initializers, which the startup runs once.
    internal unsafe static void RunNativeInitializers()
    {
        ResetGuidRd();
        ResetGuidRb();
        ResetGuidQz();
        ResetGuidQx();
        ResetGuidQv();
        ResetGuidQt();
        ResetGuidUy();
        ResetGuidUw();
        ResetGuidVy();
        ResetGuidVw();
        ResetGuidWe();
        ResetGuidWc();
        ResetGuidWk();
        ResetGuidWi();
        ResetGuidXk();
        ResetGuidXi();
        ResetGuidYd();
        ResetGuidYb();
        // A static field counts as movable in C#, so its address can only be taken inside a fixed
        // block, and the pointer is valid only there.
        fixed (PostRawDllMain* module = &postRawDllMain)
        {
            InitPostRawDllMain(module);
        }

        RegisterExitHandler();
    }

    // The host application that the add-in was handed.
    internal unsafe static Application* hostApplication;

    /// <summary>
    /// Always gives 0; a later call replaces the stored pointer, and a null pointer is stored as
    /// given.
    /// </summary>
    internal unsafe static int SetHostApplication(Application* pInvApp)
    {
        hostApplication = pInvApp;
        return 0;
    }

    internal unsafe static Application* GetHostApplication()
    {
        return hostApplication;
    }

    /// <summary>
    /// Removing a pointer that is not in the set leaves the set unchanged, so calling this again
    /// gives the same state.
    /// </summary>
    internal unsafe static void StopApplicationEvents(CCCV2App* self)
    {
        ApplicationEventListeners.Remove((IntPtr)self);
    }

    internal unsafe static void StopUserInterfaceEvents(CCCV2App* self)
    {
        UserInterfaceEventListeners.Remove((IntPtr)self);
    }

    internal unsafe static int RestoreCommandBars(CCCV2App* self, ObjectsEnumerator* CommandBars)
    {
        // The module holds no command-bar controls of its own, so there is nothing to restore.
        return 0;
    }

    internal unsafe static int ParseXmlRequest(char** bstrXml, [MarshalAs(UnmanagedType.U1)] bool bProgressBar)
    {
        // System.Xml stands for the XML parser; the request is checked and left as it is.
        if (*bstrXml == null)
        {
            // E_FAIL
            return -2147467259;
        }

        // Loading "<request><part></request>" throws XmlException at the mismatched end tag and
        // gives E_FAIL, while the well-formed request gives 0. The parsed document is dropped, and
        // bProgressBar is not read.
        try
        {
            new XmlDocument().LoadXml(Marshal.PtrToStringBSTR((IntPtr)(*bstrXml)));
            return 0;
        }
        catch (XmlException)
        {
            return -2147467259;
        }
    }

    /// <summary>
    /// The slot must hold null or a BSTR that can be freed, because its old value is freed first. A
    /// null value leaves the slot null, since Marshal.StringToBSTR(null) gives IntPtr.Zero. The
    /// caller then owns the new BSTR.
    /// </summary>
    internal unsafe static void SetBstrSlot(ATL.fa* slot, string value)
    {
        SysFreeString(*(IntPtr*)slot);
        *(IntPtr*)slot = Marshal.StringToBSTR(value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool ReadLoginInfo(long* UserID, ATL.fa* Ticket, ATL.fa* RemoteHost, ATL.fa* UserName, ATL.fa* Password, ATL.fa* KnowledgeVault, AccessOptionEnum* AccessOption, bool* CanEdit)
    {
        // Reading the sign-in once means the check and every copy below use the same record, even
        // if CurrentSignIn is replaced meanwhile.
        VaultSignIn signIn = CurrentSignIn;
        // On false, no out parameter is written, so the slots keep whatever they held before.
        if (!IsVaultAddInLoaded() || signIn == null)
        {
            return false;
        }

        *UserID = signIn.UserID;
        SetBstrSlot(Ticket, signIn.Ticket);
        SetBstrSlot(RemoteHost, signIn.RemoteHost);
        SetBstrSlot(UserName, signIn.UserName);
        SetBstrSlot(Password, signIn.Password);
        SetBstrSlot(KnowledgeVault, signIn.KnowledgeVault);
        *AccessOption = signIn.AccessOption;
        *CanEdit = signIn.CanEdit;
        return true;
    }

    internal unsafe static void vs2015DtorHack(CCommonDLL* self)
    {
        // CCommonDLL holds nothing that needs releasing.
    }
}
