/*
 * Runs one multipart upload end to end: it asks the gateway to open an upload, hands the file to
 * S3Client to send its parts in parallel, then passes the parts' ETags back to the gateway to
 * complete it. Outcomes come back as a FileUploadResult rather than exceptions, except for a
 * missing file. The token source for the current upload is kept in a field so
 * AbortMultipartUpload, called from elsewhere while the upload blocks, can cancel it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using Brimerel.ApiClientBase;
using Brimerel.Adapt.BaseModel;
using Brimerel.ICSCommon.Model.Gw;

namespace Brimerel.AgentApiClient.ObjectStore
{
    [ExcludeFromCodeCoverage]
    public class FileUploader
    {
        private readonly S3Client _s3Client;
        private readonly GwClient _gwClient;
        private CancellationTokenSource _uploadingTokenSource;

        public FileUploader(S3Client s3Client, GwClient gwClient)
        {
            _s3Client = s3Client;
            _gwClient = gwClient;
        }

        public FileUploadResult UploadMultipartFile(FileInfo fileInfo, string parentAssetId, UploadType uploadType, string uploadData)
        {
            var fileUploadResult = new FileUploadResult();

            if (!fileInfo.Exists)
                throw new ApplicationException("Unable to upload, file not found: " + fileInfo.FullName);

            // Get information for multipart upload:
            var req = new MultipartUploadRequestSM
            {
                filename = fileInfo.Name,
                size = fileInfo.Length,
                durationInSeconds = 36 * 3600,
                parentAssetId = parentAssetId
            };
            // Evidence uploads open a regular multipart upload with the parent asset and a 36-hour
            // duration (36 × 3600 = 129,600 seconds); every other type opens a service-folder
            // upload that carries the type and no parent asset.
            var retval = uploadType == UploadType.Evidence ? _gwClient.InitiateMultipartUpload(req) : _gwClient.InitiateUploadToServiceFolder(new ServiceBundleMultipartUploadRequestSM
            {
                filename = fileInfo.Name,
                size = fileInfo.Length,
                type = uploadType
            });
            if (!retval.IsSuccess)
            {
                fileUploadResult.ResultType = UploadResultType.Fail_DataManagerWebServiceErrorOnInit;
                fileUploadResult.AdditionalErrorDetail = retval.Error;
                return fileUploadResult;
            }

            // The service-folder flag is true for every type other than Evidence, matching the
            // open call chosen above.
            return UploadMultipartFileWithUrl(fileInfo, retval.Result, uploadType == UploadType.Evidence ? false : true, uploadData);
        }

        private FileUploadResult UploadMultipartFileWithUrl(FileInfo fileInfo, MultipartUploadResultSM uploadResult, bool isServiceBundleUpload, string uploadData)
        {
            var fileUploadResult = new FileUploadResult();
            
            try
            {
                // Each upload gets a fresh token source, and the status is reset to Unknown so a
                // Cancelled or Failure left from an earlier run is not read as this one's.
                _uploadingTokenSource?.Dispose();
                _uploadingTokenSource = new CancellationTokenSource();
                _s3Client.uploadToS3Status = UploadToS3Status.Unknown;
                // Blocks the calling thread until the parallel part upload finishes.
                var uploadComponentsResult = _s3Client.UploadObjectMultipartParallel(fileInfo, uploadResult, _uploadingTokenSource.Token, uploadData).GetAwaiter().GetResult();
                if (AnyFailures(uploadComponentsResult))
                {
                    // S3Client returns null when its upload throws, and a status left at Cancelled
                    // is what separates a manual cancel from a real failure.
                    if (_s3Client.uploadToS3Status == UploadToS3Status.Cancelled)
                    {
                        fileUploadResult.ResultType = UploadResultType.Fail_CancelUploadManually;
                    }
                    else
                    {
                        fileUploadResult.ResultType = UploadResultType.Fail_S3Upload;
                        fileUploadResult.AdditionalErrorDetail = "Large file Upload failed";
                    }
                }
                else
                {
                    // Parts finish in any order, so they are sorted by PartNumber and keyed "1",
                    // "2", … by position; parts finishing 3, 1, 2 still map key "1" to part 1's
                    // ETag.
                    uploadComponentsResult = uploadComponentsResult.OrderBy(p => p.PartNumber).ToList();
                    var etagsDictionary = new System.Collections.Generic.Dictionary<string, string>();
                    var etagIndex = 1;
                    foreach (var uploadPartResponse in uploadComponentsResult)
                    {
                        etagsDictionary.Add((etagIndex++).ToString(), uploadPartResponse.ETag);
                    }

                    var etags = new MultipartUploadCompleteRequestSM
                    {
                        etags = etagsDictionary,
                        isServiceFolder = isServiceBundleUpload
                    };
                    // Completion is tied to the uploadId the gateway issued when the upload was
                    // opened.
                    var resultComplete = _gwClient.CompleteMultipartUpload(etags, uploadResult.uploadId);

                    if (resultComplete.IsSuccess)
                    {
                        fileUploadResult.ResultType = UploadResultType.Success;
                        fileUploadResult.UploadCompleteResultSM = resultComplete.Result;
                    }
                    else
                    {
                        fileUploadResult.ResultType = UploadResultType.Fail_DataManagerWebServiceErrorOnComplete;
                        fileUploadResult.AdditionalErrorDetail = "DataManager Webservice call to CompleteMultipartUpload failed ";
                    }
                }

                return fileUploadResult;
            }
            catch (IOException ex)
            {
                // Only IOException becomes a result here; any other exception leaves the method
                // after the finally block runs.
                fileUploadResult.ResultType = UploadResultType.Fail_ExceptionDuringUpload;
                fileUploadResult.AdditionalErrorDetail = ex.Message;
            }
            finally
            {
                // The disposed source leaves the field, so a later AbortMultipartUpload has nothing
                // to cancel.
                _uploadingTokenSource.Dispose();
                _uploadingTokenSource = null;
            }

            return fileUploadResult;
        }

        /// <summary>
        /// True for a null list, a null entry (the ?. makes it compare as null, not OK) or any
        /// status other than 200 OK; an empty list counts as no failure.
        /// </summary>
        private bool AnyFailures(System.Collections.Generic.List<Amazon.S3.Model.UploadPartResponse> uploadPartResponses)
        {
            if (uploadPartResponses == null)
            {
                return true;
            }

            foreach (var uploadPartResponse in uploadPartResponses)
            {
                if (uploadPartResponse?.HttpStatusCode != System.Net.HttpStatusCode.OK)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The status is set before cancelling so the failing parts' handler sees Cancelled and
        /// does not overwrite it with Failure; with no upload running, only the status changes.
        /// </summary>
        public void AbortMultipartUpload()
        {
            _s3Client.uploadToS3Status = UploadToS3Status.Cancelled;
            if (_uploadingTokenSource != null && !_uploadingTokenSource.IsCancellationRequested)
            {
                _uploadingTokenSource.Cancel();
            }
        }
    }
}
