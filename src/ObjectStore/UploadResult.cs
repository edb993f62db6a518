/*
 * Defines enums naming upload stages and final upload outcomes.
 */
namespace Brimerel.AgentApiClient.ObjectStore
{
    public enum UploadToS3Status
    {
        /// <summary>
        /// Unknown is zero, so an unset UploadToS3Status field reads as Unknown.
        /// </summary>
        Unknown,
        ConfigS3,
        CalculateFilePartSize,
        ConstructPartRequest,
        UploadingParts,
        Completed,
        Cancelled,
        Failure
    }

    public enum UploadResultType
    {
        /// <summary>
        /// Unspecified is zero, so an unset UploadResultType field reads as Unspecified.
        /// </summary>
        Unspecified,
        Success,
        Fail_CancelUploadManually,
        Fail_DataManagerWebServiceErrorOnInit,
        Fail_DataManagerWebServiceErrorOnComplete,
        Fail_S3Upload,
        Fail_ExceptionDuringUpload
    }
}
