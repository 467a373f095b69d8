/*
 * Tests module loading using copies of this test assembly, which contains the sample modules. One
 * test builds a folder whose subfolder holds a good DLL and a broken DLL, and expects the scan to
 * still find SampleModule. The other registers a DLL directly and expects the resolved module to
 * carry the given logger.
 */
using System.IO;
using DraroTec.ManagementEndpoint.ModuleResolution;
using DraroTec.ManagementEndpoint.Server;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DraroTec.ManagementEndpoint.Tests
{
    public class ModuleLoadingTests
    {
        private static readonly string TestAssemblyPath = typeof(SampleModule).Assembly.Location;

        [Fact]
        public void ScanForModules_FindsModulesInEachSubfolderAndSkipsFilesThatDoNotLoad()
        {
            var moduleFolder = Directory.CreateTempSubdirectory();
            var sampleFolder = moduleFolder.CreateSubdirectory("sample");
            File.Copy(TestAssemblyPath, Path.Combine(sampleFolder.FullName, "Sample.dll"));
            // Plain text under a .dll name fails to load as an assembly, which exercises the skip
            // path.
            File.WriteAllText(Path.Combine(sampleFolder.FullName, "broken.dll"), "not an assembly");

            var types = new ModuleScanner(NullLogger.Instance).ScanForModules(moduleFolder);

            Assert.Contains(types, type => type.Name == nameof(SampleModule));
        }

        [Fact]
        public void RegisterModule_FromADllAtTheTop_GivesItsModulesTheLogger()
        {
            var moduleFolder = Directory.CreateTempSubdirectory().FullName;
            var dll = Path.Combine(moduleFolder, "Sample.dll");
            File.Copy(TestAssemblyPath, dll);
            var logger = new NullLogger<ModuleLoadingTests>();

            ModuleManager.Instance.RegisterModule(dll, logger);

            // Assert.Same checks that the module holds this exact logger instance, not merely an
            // equal one.
            Assert.Same(logger, ModuleManager.Instance.Resolve("Sample").Logger);
        }
    }
}
