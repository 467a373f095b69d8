/*
 * Configuration passed alongside requests, holding local resource permission strings.
 */
using System.Collections.Generic;

namespace CytaTro.Server.DraroTec
{
    public class RoyalMGConfigBase
    {
        public List<string> IntegratedSecurity_LocalResourcePermissions { get; set; } = new();
    }
}
