using System;
using CytaTro.Server.DraroTec;
using DraroTec.ManagementEndpoint.Module;
using Microsoft.Extensions.Logging;

namespace DraroTec.ManagementEndpoint.Tests
{
    // Modules that the tests load from a copy of this assembly or register directly
    public class SampleModule : IRoyalManagementEndpointModule
    {
        public string ModuleID => "Sample";

        public ILogger? Logger { get; set; }

        public void HandleRequest(DraroTecRequest request, ResponseBuilder builder)
        {
            builder.SetState(DraroTecTaskStates.Encoded_MgrFinished);
        }
    }

    public class ThrowingModule : IRoyalManagementEndpointModule
    {
        public string ModuleID => "Throwing";

        public ILogger? Logger { get; set; }

        public void HandleRequest(DraroTecRequest request, ResponseBuilder builder)
        {
            throw new InvalidOperationException("module broke");
        }
    }

    // Internal, so that loading this assembly as a module does not register it
    internal class AddedModule : IRoyalManagementEndpointModule
    {
        public string ModuleID => "Added";

        public ILogger? Logger { get; set; }

        public void HandleRequest(DraroTecRequest request, ResponseBuilder builder)
        {
            builder.SetState(DraroTecTaskStates.Encoded_MgrFinished);
        }
    }
}
