// Stand-in for the legacy pipeline that the add-in deactivates at shutdown: it counts the calls.
namespace Connectivity.Library.Common.ContentCenter.Objects
{
    public static class InvAppWrapper
    {
        public static int DeActivateCalls;

        public static void DeActivate()
        {
            DeActivateCalls++;
        }
    }
}
