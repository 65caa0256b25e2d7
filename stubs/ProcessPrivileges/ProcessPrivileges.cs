// Stand-in for the ProcessPrivileges package (not served by the registry here): the members that
// MediaCacheManager calls. There is no Windows access token on this host, so enabling a privilege
// changes nothing; the using block around the ownership step runs as written.
using System;
using System.Diagnostics;

namespace ProcessPrivileges
{
    public enum Privilege
    {
        TakeOwnership
    }

    public sealed class PrivilegeEnabler : IDisposable
    {
        public PrivilegeEnabler(Process process, params Privilege[] privileges)
        {
        }

        public void Dispose()
        {
        }
    }
}
