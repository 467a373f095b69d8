/*
 * Runs the request service end to end with base64 JSON requests and checks the parsed replies.
 * Parallelization is switched off for the assembly and a priority orderer sorts the tests, because
 * they share ModuleManager.Instance. Each test creates its own service pointed at a module path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using CytaTro.Server.DraroTec;
using DraroTec.ManagementEndpoint.Server;
using Xunit;
using Xunit.Priority;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraroTec.ManagementEndpoint.Tests
{
    // ModuleManager loads the modules once a process: the missing folder must come before the first load
    [TestCaseOrderer(PriorityOrderer.Name, PriorityOrderer.Assembly)]
    public class ServiceTests
    {
        /// <summary>
        /// A fresh temp folder with no subfolders, so a scan of it loads no module DLLs.
        /// </summary>
        private static readonly string EmptyModuleFolder = Directory.CreateTempSubdirectory().FullName;

        private static string Request(string targets)
        {
            // Doubled braces produce literal braces, so "ModuleInfo" becomes
            // {"ResolvedTargetModuleIds":"ModuleInfo"}, which is then UTF-8 encoded and base64
            // encoded. All other fields keep their defaults.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"ResolvedTargetModuleIds\":\"{targets}\"}}"));
        }

        private static JsonElement Send(string modulePath, string targets, RoyalMGConfigBase config = null)
        {
            var service = new RoyalMGServiceImpl { ModulePath = modulePath };
            // A null config is replaced by an empty one, and the reply text is parsed so that
            // properties can be read by name.
            return JsonDocument.Parse(service.DelegateRequestToModules(Request(targets), config ?? new RoyalMGConfigBase())).RootElement;
        }

        [Fact, Priority(0)]
        public void MissingModuleFolder_FailsToRunWithTheExceptionText()
        {
            // Expects the failure to show in three places: the overall flag, the process message
            // and the first aggregated error.
            var response = Send(Path.Combine(EmptyModuleFolder, "missing"), "ModuleInfo");

            Assert.Equal("ResponseStates_HasFailedToRun", response.GetProperty("StateFlags").GetString());
            Assert.Contains("Module path not found", response.GetProperty("ProcessTextMessage").GetString());
            Assert.Contains("Module path not found", response.GetProperty("AggregatedErrors")[0].GetString());
        }

        [Fact, Priority(1)]
        public void FirstLoad_AnswersModuleInfoAndReportsUnknownModule()
        {
            var config = new RoyalMGConfigBase();
            config.IntegratedSecurity_LocalResourcePermissions.Add("admin");
            // Added before the first load, so the load registers it
            ModuleManager.Instance.AddModule(new AddedModule());

            // The targets include an unknown ID and the empty entries from ";;". Only ModuleInfo
            // answers, the unknown ID is reported once, and the empty entries add nothing.
            var response = Send(EmptyModuleFolder, "ModuleInfo;NoSuchModule;;", config);

            var answer = Assert.Single(response.GetProperty("Responses").EnumerateArray());
            Assert.Equal("Encoded_MgrFinished", answer.GetProperty("State").GetString());
            Assert.Contains("ModuleInfo", answer.GetProperty("ProcessTextMessage").GetString().Split(';'));
            Assert.Contains("Added", answer.GetProperty("ProcessTextMessage").GetString().Split(';'));
            Assert.Equal("ResponseStates_HasNonExistentTargetModuleId", response.GetProperty("StateFlags").GetString());
            Assert.Contains("NoSuchModule", Assert.Single(response.GetProperty("AggregatedErrors").EnumerateArray()).GetString());
            // The key is the log name constant plus ":user_permissions", and the value is the
            // permission list as JSON text, here ["admin"].
            Assert.Equal("[\"admin\"]", response.GetProperty("Metadata").GetProperty(Logging.DRAROTEC_LOG_LOGNAME + ":user_permissions").GetString());
            Assert.Contains("ServerVersion=", response.GetProperty("ProcessTextMessage").GetString());
        }

        [Fact, Priority(2)]
        public void RequestObjectWithoutConfig_RunsItsModules()
        {
            var service = new RoyalMGServiceImpl { ModulePath = EmptyModuleFolder };

            // The request comes from the base64 constructor, so its target list is kept.
            var response = service.DelegateRequestToModulesAsResponse(new DraroTecRequest(Request("ModuleInfo")));

            Assert.Equal(ResponseStates.ResponseStates_None, response.StateFlags);
            Assert.Single(response.Responses);
        }

        [Fact, Priority(2)]
        public void ThrowingModule_FinishesButErroredWithItsMessage()
        {
            ModuleManager.Instance.RegisterModule(new ThrowingModule());

            var response = Send(EmptyModuleFolder, "Throwing;ModuleInfo");

            Assert.Equal("ResponseStates_HasFinishedButErrored", response.GetProperty("StateFlags").GetString());
            // The overall message begins with the exception message. The error entry holds more
            // text around it, so it is checked with Contains.
            Assert.StartsWith("module broke", response.GetProperty("ProcessTextMessage").GetString());
            Assert.Contains("module broke", response.GetProperty("AggregatedErrors")[0].GetString());
            // ModuleInfo lists the modules registered after the first load too
            var answer = Assert.Single(response.GetProperty("Responses").EnumerateArray());
            // Only ModuleInfo's answer is expected, since the throwing module adds no entry to
            // Responses.
            Assert.Contains("Throwing", answer.GetProperty("ProcessTextMessage").GetString().Split(';'));
        }

        [Fact, Priority(3)]
        public void Main_AnswersEachRequestLineOnStandardOutput()
        {
            // The console streams are saved so the finally block restores them even if Main
            // throws.
            var input = Console.In;
            var output = Console.Out;
            var written = new StringWriter();
            try
            {
                // One request line followed by end of input, so Main's loop runs once and ends
                // when ReadLine returns null.
                Console.SetIn(new StringReader(Request("ModuleInfo") + "\n"));
                Console.SetOut(written);
                Program.Main(new[] { EmptyModuleFolder });
            }
            finally
            {
                Console.SetIn(input);
                Console.SetOut(output);
            }

            // RemoveEmptyEntries drops the empty piece after the final newline. A leftover '\r' is
            // JSON whitespace and does not break parsing.
            var line = Assert.Single(written.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
            var answer = JsonDocument.Parse(line).RootElement.GetProperty("Responses")[0];
            Assert.Contains("ModuleInfo", answer.GetProperty("ProcessTextMessage").GetString().Split(';'));
        }
    }
}
