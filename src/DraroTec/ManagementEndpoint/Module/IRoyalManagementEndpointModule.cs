/*
 * Module contract: an ID that requests target, a settable logger, and a handler that writes its
 * result into the given builder.
 */
using CytaTro.Server.DraroTec;
using Microsoft.Extensions.Logging;

namespace DraroTec.ManagementEndpoint.Module
{
    public interface IRoyalManagementEndpointModule
    {
        string ModuleID { get; }

        ILogger? Logger { get; set; }

        void HandleRequest(DraroTecRequest request, ResponseBuilder builder);
    }
}
