// Stand-in for the host SDK's permission check (namespace VideoOS.Platform.Util): a permission
// holds only when the host part granted it.
using System;
using System.Collections.Generic;

namespace VideoOS.Platform.Util
{
    public static class SecurityAccess
    {
        private static readonly HashSet<string> _granted = new HashSet<string>();

        public static void GrantPermission(Guid pluginId, string securityAction)
        {
            lock (_granted)
            {
                _granted.Add(pluginId + "/" + securityAction);
            }
        }

        public static void CheckPermission(Guid pluginId, string securityAction, ServerId serverId)
        {
            lock (_granted)
            {
                if (!_granted.Contains(pluginId + "/" + securityAction))
                {
                    throw new UnauthorizedAccessException(securityAction + " is not granted");
                }
            }
        }
    }
}
