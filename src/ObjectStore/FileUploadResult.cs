/*
 * Holds the outcome of one file upload: its result type, the gateway's completion data on success
 * and any extra error text.
 */
using Brimerel.ICSCommon.Model.Gw;

namespace Brimerel.AgentApiClient.ObjectStore
{
    public class FileUploadResult
    {
        public UploadResultType ResultType { get; set; }

        public UploadCompleteResultSM UploadCompleteResultSM { get; set; }

        public string AdditionalErrorDetail { get; set; }

        public string ResultDisplay
        {
            get
            {
                string ret = null;

                if (ResultType == UploadResultType.Success)
                    ret = "Success";
                else
                    ret = ResultType.ToString();

                // Detail is appended after a space, for example "Fail_S3Upload Large file Upload
                // failed".
                if (AdditionalErrorDetail != null)
                    ret += " " + AdditionalErrorDetail;

                return ret;
            }
        }
    }
}
