/*
 * Defines two data carriers for uploads: a per-file progress snapshot and an error record with
 * optional HTTP status and exception details.
 */
using System;

namespace Brimerel.AgentApiClient.ObjectStore
{
    public class UploadProgressData
    {
        public long TransferredBytes { get; set; }
        public long TotalBytes { get; set; }
        public int PercentDone { get; set; }
        public string FilePath { get; set; }
        public long Id { get; set; }
    }

    public class DelegateUploadError
    {
        public string Message { get; set; }

        /// <summary>
        /// Nullable because an error need not come from an HTTP response.
        /// </summary>
        public System.Net.HttpStatusCode? StatusCode { get; set; }

        public string InnerException { get; set; }

        public Exception Exception { get; set; }
        
        public string FilePath { get; set; }
    }
}
