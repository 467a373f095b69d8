/*
 * Collects the outcome of one request: a fixed Id, the session ID copied from the request, overall
 * flags and message, metadata pairs, per-module answers and error texts. The collections are
 * get-only and are filled through SendMetadataBack, StitchResponse and AddAggregatedError.
 */
using System;
using System.Collections.Generic;

namespace CytaTro.Server.DraroTec
{
    public class DraroTecResponse
    {
        public DraroTecResponse(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }

        public int TerminalSessionID { get; set; }

        public ResponseStates StateFlags { get; set; }

        public string ProcessTextMessage { get; set; } = string.Empty;

        public int IsDebugBuild { get; set; }

        public Dictionary<string, string> Metadata { get; } = new();

        public List<DraroTecSingleResponse> Responses { get; } = new();

        // Parallel module tasks add errors at once, so adding takes the list's lock
        public List<string> AggregatedErrors { get; } = new();

        public void CopyRequestMetadata(DraroTecRequest request)
        {
            TerminalSessionID = request.TerminalSessionID;
        }

        public void SendMetadataBack(string key, string value)
        {
            // The indexer overwrites an existing key instead of throwing, so the last value sent
            // for a key wins.
            Metadata[key] = value;
        }

        public void StitchResponse(DraroTecSingleResponse response)
        {
            Responses.Add(response);
        }

        public void AddAggregatedError(Exception exception)
        {
            lock (AggregatedErrors)
            {
                // ToString gives the exception type, message and stack trace, not only the
                // message.
                AggregatedErrors.Add(exception.ToString());
            }
        }
    }
}
