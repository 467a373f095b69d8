/*
 * Builds one management request from a base64 string of UTF-8 JSON, or copies another request,
 * choosing whether to carry over its target module IDs.
 */
using System;
using System.Text;
using System.Text.Json.Serialization;

namespace CytaTro.Server.DraroTec
{
    public class DraroTecRequest
    {
        /// <summary>
        /// Marked so the JSON deserializer uses this constructor and then fills the public setters
        /// from the matching JSON properties.
        /// </summary>
        [JsonConstructor]
        private DraroTecRequest()
        {
        }

        /// <summary>
        /// Decoding runs innermost first: base64 to bytes, UTF-8 to text, then JSON to a request.
        /// Passing true keeps the targets, so {"ResolvedTargetModuleIds":"ModuleInfo"} keeps
        /// "ModuleInfo".
        /// </summary>
        public DraroTecRequest(string base64encodedDraroTecRequest)
            : this(SharedUtils.Deserialize<DraroTecRequest>(Encoding.UTF8.GetString(Convert.FromBase64String(base64encodedDraroTecRequest))), true)
        {
        }

        public DraroTecRequest(DraroTecRequest request, bool copyTargetModuleIds)
        {
            TerminalSessionID = request.TerminalSessionID;
            ResolvedUserPermissions = request.ResolvedUserPermissions;
            ByPassAuthentication = request.ByPassAuthentication;
            // With false the copy keeps the empty-string default and so targets no modules.
            if (copyTargetModuleIds)
                ResolvedTargetModuleIds = request.ResolvedTargetModuleIds;
        }

        public int TerminalSessionID { get; set; }

        public string ResolvedUserPermissions { get; set; } = string.Empty;

        public bool ByPassAuthentication { get; set; }

        // Module IDs separated by ';'
        public string ResolvedTargetModuleIds { get; set; } = string.Empty;
    }
}
