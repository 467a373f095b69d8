/*
 * Finds module types on disk. For each direct subfolder of the given folder, it loads every DLL
 * and collects the types the reflection helper returns for the module interface. A file whose
 * loading or type lookup throws is logged and skipped, so one bad file does not stop the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DraroTec.ManagementEndpoint.Module;
using Microsoft.Extensions.Logging;

namespace DraroTec.ManagementEndpoint.ModuleResolution
{
    public class ModuleScanner
    {
        private readonly ILogger? _logger;

        public ModuleScanner(ILogger? logger)
        {
            _logger = logger;
        }

        // Each subfolder of the module folder holds one module
        public List<Type> ScanForModules(DirectoryInfo moduleDirectory)
        {
            var types = new List<Type>();
            // Only first-level subfolders are searched. DLLs lying directly in the given folder,
            // and anything nested deeper, are ignored.
            foreach (var moduleDir in moduleDirectory.GetDirectories())
            {
                foreach (var file in moduleDir.GetFiles("*.dll"))
                {
                    try
                    {
                        _logger?.LogDebug("Loading module assembly {AssemblyPath}", file.FullName);
                        var assembly = Assembly.LoadFrom(file.FullName);
                        types.AddRange(ReflectionHelper.GetTypesThatImplement<IRoyalManagementEndpointModule>(assembly));
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Skipping module assembly {AssemblyPath} that failed to load", file.FullName);
                    }
                }
            }

            return types;
        }
    }
}
