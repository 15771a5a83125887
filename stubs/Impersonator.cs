// Stand-in for the install service's network sign-in (Ixvera.Stushd.InstallService): a sign-in service
// is not rebuilt here, so no one is signed in and the returned IDisposable does nothing.
using System;

namespace Ixvera.Stushd.InstallService
{
    public static class Impersonator
    {
        public static IDisposable ImpersonateNetworkUser()
        {
            return new NoImpersonation();
        }

        private sealed class NoImpersonation : IDisposable
        {
            public void Dispose()
            {
                // nothing was impersonated
            }
        }
    }
}
