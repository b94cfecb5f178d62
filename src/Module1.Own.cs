using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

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
    internal static bool bbb;
    internal static bool bbd;

    internal static PostRawDllMain postRawDllMain;

    [ModuleInitializer]
    internal unsafe static void StartModule()
    {
        ResetUninitializeFlag();
        ResetUnloadFlag();
        ResetNativeInitFlag();
        ResetPerAppDomainProgress();
        ResetVtablesProgress();
        ResetDefaultDomainProgress();
        ResetNativeProgress();
        b.LanguageSupport languageSupport;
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
        fixed (PostRawDllMain* module = &postRawDllMain)
        {
            InitPostRawDllMain(module);
        }

        RegisterExitHandler();
    }

    internal unsafe static int cmg(Application* pInvApp)
    {
        throw new NotImplementedException();
    }

    internal unsafe static Application* cuv()
    {
        throw new NotImplementedException();
    }

    internal unsafe static void brq(CCCV2App* self)
    {
        throw new NotImplementedException();
    }

    internal unsafe static void brn(CCCV2App* self)
    {
        throw new NotImplementedException();
    }

    internal unsafe static int boa(CCCV2App* self, ObjectsEnumerator* CommandBars)
    {
        throw new NotImplementedException();
    }

    internal unsafe static int cmk(char** bstrXml, [MarshalAs(UnmanagedType.U1)] bool bProgressBar)
    {
        throw new NotImplementedException();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool bjs(long* UserID, ATL.fa* Ticket, ATL.fa* RemoteHost, ATL.fa* UserName, ATL.fa* Password, ATL.fa* KnowledgeVault, AccessOptionEnum* AccessOption, bool* CanEdit)
    {
        throw new NotImplementedException();
    }

    internal unsafe static void vs2015DtorHack(CCommonDLL* self)
    {
        throw new NotImplementedException();
    }

    internal unsafe static void cqp(Application* pInvApp)
    {
        throw new NotImplementedException();
    }
}
