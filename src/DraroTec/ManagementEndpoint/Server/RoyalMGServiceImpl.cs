/*
 * Entry point that fans one request out to the modules it names and merges their answers into one
 * DraroTecResponse. DelegateRequestToModulesAsResponse makes sure the shared ModuleManager is
 * created, splits the semicolon-separated target IDs and runs DelegateRequest for each one on the
 * thread pool. DelegateRequest resolves the module, lets it fill a ResponseBuilder and returns a
 * single response, or records the failure on the shared response and returns null. The caller
 * stitches the results in completion order and appends build version text to every response,
 * whatever the outcome.
 */
using System;
using System.Collections.Generic;
using CytaTro.Server.DraroTec;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace DraroTec.ManagementEndpoint.Server
{
    public class RoyalMGServiceImpl
    {
        /// <summary>
        /// Static, so the manager is created once per process no matter how many instances of this
        /// class exist; it is set only after Create returns without throwing.
        /// </summary>
        private static bool _doOnce;
        private ModuleManager _modMan;
        /// <summary>
        /// Replaced by the string overload of DelegateRequestToModules; its permissions are sent
        /// back as metadata.
        /// </summary>
        private RoyalMGConfigBase _config = new();
        public string? ModulePath { get; set; }
        public ILogger? Logger { get; set; }

        #region delegates
        public DraroTecResponse DelegateRequestToModulesAsResponse(DraroTecRequest request)
        {
            DraroTecResponse r = new(Guid.Empty);
            r.CopyRequestMetadata(request);
            try
            {
                _modMan = ModuleManager.Instance;

                // If Create throws, the flag stays false and the next request tries again, with
                // the error reported through the outermost catch.
                if (!_doOnce)
                {
                    _modMan.Create(ModulePath, Logger);

                    _doOnce = true;
                }

                try
                {
                    r.TerminalSessionID = request.TerminalSessionID;
                    try
                    {
                        // Reset Permissions
                        if (string.IsNullOrWhiteSpace(request.ResolvedUserPermissions))
                        {
                            // A blank permission value is replaced on the caller's own request
                            // object, from which each per-module copy below is built.
                            request.ResolvedUserPermissions = "anonymous";
                        }

                        if (!request.ByPassAuthentication)
                        {
                            // The metadata key is the configured log name followed by
                            // :user_permissions.
                            r.SendMetadataBack(Logging.DRAROTEC_LOG_LOGNAME + ":user_permissions", SharedUtils.Serialize(_config.IntegratedSecurity_LocalResourcePermissions));

                        }
                        // For example, "A;;B" yields three entries; the blank middle one is
                        // skipped and two tasks run. A null ID string throws here and lands in the
                        // inner catch.
                        var targets = request.ResolvedTargetModuleIds.Split(';');

                        List<Task<DraroTecSingleResponse>> tasks = new();
                        List<string> taskTargets = new();
                        for (var i = 0; i < targets.Length; i++)
                        {
                            var target = targets[i];
                            if (string.IsNullOrWhiteSpace(target)) continue;

                            var task = Task.Run(() =>
                            {
                                // target is declared inside the loop body, so each lambda captures
                                // its own ID rather than the last one.
                                var individualRequest = new DraroTecRequest(request, false) { ResolvedTargetModuleIds = target };

                                try
                                {
                                    return DelegateRequest(individualRequest, r);
                                }
                                catch (Exception ex)
                                {
                                    Logger?.LogError(ex, "An exception happened while delegating the request to module {ResolvedTargetModuleIds}", individualRequest.ResolvedTargetModuleIds);
                                    // Rethrown so that reading Result below raises it wrapped in
                                    // an AggregateException.
                                    throw;
                                }
                            });

                            tasks.Add(task);
                            // taskTargets is kept index-aligned with tasks so a failed task can be
                            // named in its error response.
                            taskTargets.Add(target);
                        }
                        while (tasks.Count > 0)
                        {
                            // Handles tasks in completion order, not in the order of the targets.
                            var taskIndex = Task.WaitAny(tasks.ToArray());

                            try
                            {
                                // Result does not block here because WaitAny has just reported
                                // this task as finished.
                                var singleResponse = tasks[taskIndex].Result;
                                // Null if the module could not be resolved or failed
                                if (singleResponse != null)
                                    r.StitchResponse(singleResponse);
                            }
                            catch (AggregateException aggregateException)
                            {
                                // Locked because tasks that are still running may write to r at
                                // the same time from DelegateRequest.
                                lock (r)
                                {
                                    r.StateFlags = ResponseStates.ResponseStates_HasFinishedButErrored;
                                    r.AddAggregatedError(aggregateException);
                                }

                                var aggregatedErrorMessage =
                                    string.Join(" // ", aggregateException.InnerExceptions.Select(ex => ex.Message));

                                var errResponse = new DraroTecSingleResponse(taskTargets[taskIndex]);
                                errResponse.State = DraroTecTaskStates.Encoded_MgrFinishedWithErrors;
                                errResponse.SetProcessTextMessage(
                                    $"Failed to delegate request an exception: {aggregatedErrorMessage}\r\nStacktrace:: {aggregateException.Message}: {aggregateException}",
                                    aggregateException.Message);
                                errResponse.StateFlags = ResponseStates.ResponseStates_HasFinishedButErrored;
                                errResponse.InvalidArgumentErrorProcessTextMessage =
                                    $"Failed to delegate request an exception: {aggregatedErrorMessage}\r\nStacktrace:: {aggregateException.Message}: {aggregateException}";

                                r.StitchResponse(errResponse);
                            }
                            finally
                            {
                                // Removing from both lists at the same index keeps them aligned;
                                // the loop ends once every task is handled.
                                tasks.RemoveAt(taskIndex);
                                taskTargets.RemoveAt(taskIndex);
                            }
                        }

                    }
                    catch (Exception exception)
                    {
                        // Errors outside the per-task handling, such as the split, mark the
                        // response as finished with errors.
                        r.StateFlags = ResponseStates.ResponseStates_HasFinishedButErrored;
                        r.AddAggregatedError(exception);
                    }
                }
                catch (Exception exc)
                {
                    r.CopyRequestMetadata(request);
                    r.StateFlags = ResponseStates.ResponseStates_HasFailedToRun;
                    r.AddAggregatedError(exc);
                }
            }
            catch (Exception exca)
            {
                // Reached when getting or creating the manager fails, for example when the module
                // path does not exist.
                r.CopyRequestMetadata(request);
                // we failed to run the actual delegate
                r.StateFlags = ResponseStates.ResponseStates_HasFailedToRun;
                r.AddAggregatedError(exca);

                var reportedException = exca;
                // Walks down while the current exception or its inner one is a SocketException.
                // For exca -> SocketException -> IOException, the walk stops on the IOException;
                // if exca's inner exception is not a socket error, exca itself is reported.
                while (reportedException.InnerException != null)
                {
                    if (!(reportedException.InnerException is System.Net.Sockets.SocketException) && !(reportedException is System.Net.Sockets.SocketException))
                        break;
                    reportedException = reportedException.InnerException;
                }

                r.ProcessTextMessage += $" {Logging.DRAROTEC_LOG_SOURCE} exception raised while delegating request: [{exca.GetType()} exception({reportedException.GetType()}), {reportedException.Source}:: {reportedException.Message}: {reportedException.StackTrace}]";
                Logger?.LogError(exca, "An exception happened in {LoggerName}", Logging.DRAROTEC_LOG_SOURCE);
            }

            var assemblyName = "CytatroServerDraroTec";
            var fileVersion = Assembly.GetExecutingAssembly().GetName().Version;

            r.ProcessTextMessage += string.Format(" [dll:{0} {1} i.e. ServerVersion=\"{2}.{3}\", IsDebugBuild=\"{4}\", BuildNumber=\"{5}\", InternalVersion=\"{6}\"}}]",
                assemblyName, fileVersion, fileVersion?.Major, fileVersion?.Minor, 2, fileVersion?.Build, 0);

            r.IsDebugBuild = 2;
            return r;
        }
        #endregion

        public string DelegateRequestToModules(DraroTecRequest request)
        {
            return SharedUtils.Serialize(DelegateRequestToModulesAsResponse(request));
        }

        public string DelegateRequestToModules(string base64encodedDraroTecRequest, RoyalMGConfigBase config)
        {
            // Stored on the instance, so it also applies to later calls that use the other
            // overload.
            _config = config;
            var request = new DraroTecRequest(base64encodedDraroTecRequest);

            return DelegateRequestToModules(request);
        }
        #region individual delegates
        public DraroTecSingleResponse? DelegateRequest(DraroTecRequest request, DraroTecResponse response)
        {
            // Repeats the one-time setup because this method is public and may be called without
            // going through the fan-out.
            _modMan = ModuleManager.Instance;
            if (!_doOnce)
            {
                _modMan.Create(ModulePath, Logger);

                _doOnce = true;
            }

            var builder = new ResponseBuilder();

            // Looks up the whole ResolvedTargetModuleIds value as one ID; the fan-out above sets
            // it to a single target.
            var mod = _modMan.Resolve(request.ResolvedTargetModuleIds);

            if (mod != null)
            {
                builder.ResetBuilder(request.ResolvedTargetModuleIds);
                try
                {
                    mod.HandleRequest(request, builder);
                    // Holds only the builder's state and message; flags are cleared because the
                    // module returned normally.
                    var r = new DraroTecSingleResponse();
                    r.State = builder.GetState();
                    r.ProcessTextMessage = builder.GetProcessMessage();
                    r.StateFlags = ResponseStates.ResponseStates_None;
                    return r;
                }
                catch (Exception ex)
                {
                    // Parallel module tasks share the response: state and message change together
                    lock (response)
                    {
                        response.StateFlags = ResponseStates.ResponseStates_HasFinishedButErrored;
                        // Overwrites the message, so when several modules fail, the message that
                        // remains is from the last one to take the lock.
                        response.ProcessTextMessage = ex.Message;
                        response.AddAggregatedError(ex);
                    }
                    // Null tells the fan-out loop there is nothing to stitch; the error is already
                    // on the shared response.
                    return null;
                }
            }
            else
            {
                var err = $"Unable to find appropriate registered module {request.ResolvedTargetModuleIds}";
                lock (response)
                {
                    response.StateFlags = ResponseStates.ResponseStates_HasNonExistentTargetModuleId;
                    response.ProcessTextMessage = err;

                    var exc = new Exception(err);
                    response.AddAggregatedError(exc);
                }
                return null;
            }

        }
        #endregion
    }
}
