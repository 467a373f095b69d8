/*
 * Holds the caller's list object itself, not a copy, so each request sees the modules in the list
 * at that moment. It joins their IDs with ';' and marks the task finished.
 */
using System.Collections.Generic;
using System.Linq;
using CytaTro.Server.DraroTec;
using Microsoft.Extensions.Logging;

namespace DraroTec.ManagementEndpoint.Module.ModuleInfo
{
    // The mandatory core module: answers with the IDs of the modules registered at that moment
    public class ModuleInfo : IRoyalManagementEndpointModule
    {
        private readonly List<IRoyalManagementEndpointModule> _registeredModules;

        public ModuleInfo(List<IRoyalManagementEndpointModule> registeredModules)
        {
            _registeredModules = registeredModules;
        }

        public string ModuleID => "ModuleInfo";

        public ILogger? Logger { get; set; }

        public void HandleRequest(DraroTecRequest request, ResponseBuilder builder)
        {
            // For modules ModuleInfo and Sample this gives "ModuleInfo;Sample". An empty list
            // gives an empty message.
            builder.SetProcessMessage(string.Join(";", _registeredModules.Select(module => module.ModuleID)));
            builder.SetState(DraroTecTaskStates.Encoded_MgrFinished);
        }
    }
}
