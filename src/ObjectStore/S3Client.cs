/*
 * Sends a file to S3 as a multipart upload, using the temporary credentials, bucket, key and
 * upload ID the gateway returned. UploadObjectMultipartParallel picks a part size from the file
 * length, builds one request per part, runs at most ten at a time and gathers their responses; on
 * an exception it waits briefly for running parts, aborts the S3 upload and reports the error
 * through the error delegate unless the upload was cancelled. The public uploadToS3Status is
 * shared with FileUploader, which reads it to tell a manual cancel from a failure. Per-part
 * progress is merged into one percentage for the progress callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Brimerel.ICSCommon.ApiClient;
using Brimerel.ICSCommon.Model.Gw;

namespace Brimerel.AgentApiClient.ObjectStore
{
    public class S3Client : IS3Client
    {
        private Action<UploadProgressData, string> _progressCallback;
        private Action<DelegateUploadError> _delegateUploadError;
        private readonly ISimpleAgentLogger _simpleAgentLogger;
        private AmazonS3Client _clientS3;
        /// <summary>
        /// Last percentage sent to the progress callback; an equal value is not sent again.
        /// </summary>
        private int _lastPercentDone;
        /// <summary>
        /// Divisor for averaging the per-part percentages into one.
        /// </summary>
        private int _totalPartsToUpload;
        private long _fileSizeInBytes;
        /// <summary>
        /// Latest progress for each part, keyed by part number; replaced at the start of every
        /// upload.
        /// </summary>
        private Dictionary<int, UploadProgressData> _partsProgress;

        public S3Client(Action<UploadProgressData, string> progressCallback, Action<DelegateUploadError> delegateUploadError, ISimpleAgentLogger simpleAgentLogger)
        {
            _progressCallback = progressCallback;
            _delegateUploadError = delegateUploadError;
            _simpleAgentLogger = simpleAgentLogger;
        }

        /// <summary>
        /// Written by this class at each stage (ConfigS3, CalculateFilePartSize,
        /// ConstructPartRequest, UploadingParts, Completed) and set to Failure or Cancelled on
        /// errors; FileUploader also writes it, to Unknown before an upload and to Cancelled on
        /// abort.
        /// </summary>
        public UploadToS3Status uploadToS3Status { get; set; }

        /// <summary>
        /// Replaces any earlier client, disposing it first, with one built from session credentials
        /// in the US East 1 region.
        /// </summary>
        public void ConfigS3Client(string accessKeyId, string secretAccessKey, string sessionToken)
        {
            _clientS3?.Dispose();
            var credentials = new SessionAWSCredentials(accessKeyId, secretAccessKey, sessionToken);
            _clientS3 = new AmazonS3Client(credentials, Amazon.RegionEndpoint.USEast1);
        }

        public async Task<List<UploadPartResponse>> UploadObjectMultipartParallel(FileInfo fileInfo, MultipartUploadResultSM uploadResult,
            CancellationToken cancellationToken, string uploadData)
        {
            uploadToS3Status = UploadToS3Status.ConfigS3;
            ConfigS3Client(uploadResult.credentials.accessKeyId, uploadResult.credentials.secretAccessKey,
                uploadResult.credentials.sessionToken);

            // Get the file transfer size
            uploadToS3Status = UploadToS3Status.CalculateFilePartSize;
            var transferInfo = this.CalculatePartSize(fileInfo.Length);
            var partSize = transferInfo.PartSize;

            long filePosition = 0;
            long contentLength = fileInfo.Length;
            // The progress fields are reset per call, so they describe only the current upload.
            _lastPercentDone = 0;
            _totalPartsToUpload = 0;
            _fileSizeInBytes = 0;
            if (_partsProgress != null && _partsProgress.Count > 0)
            {
                _partsProgress.Clear();
            }
            _partsProgress = new Dictionary<int, UploadProgressData>();

            List<Task<UploadPartResponse>> pendingUploadPartTasks = new List<Task<UploadPartResponse>>();

            try
            {
                // Step 1: build upload part tasks.
                uploadToS3Status = UploadToS3Status.ConstructPartRequest;
                Queue<UploadPartRequest> uploadRequests = new Queue<UploadPartRequest>();
                // Parts are numbered from 1 and step by partSize; a 12 MB file with 5 MB parts
                // gets parts at 0, 5 MB and 10 MB, and the loop stops once the position reaches 15
                // MB. A zero-length file builds no parts.
                for (int index = 1; filePosition < contentLength; index++)
                {
                    // A cancel during this stage throws into the catch below, which marks the
                    // status Cancelled.
                    cancellationToken.ThrowIfCancellationRequested();

                    var uploadPartRequest = this.ConstructUploadPartRequest(
                        index, filePosition, partSize, contentLength, fileInfo.FullName, uploadResult);
                    uploadRequests.Enqueue(uploadPartRequest);
                    filePosition += partSize;
                }

                // Add the first request upload progress to the dictionary
                foreach (var request in uploadRequests)
                {
                    // Every part starts with empty progress, so the average counts parts that have
                    // not begun as 0%.
                    _partsProgress.Add(request.PartNumber, new UploadProgressData());
                }

                _totalPartsToUpload = uploadRequests.Count;
                _fileSizeInBytes = fileInfo.Length;

                // The linked source is cancelled when the caller cancels, and a failing part can
                // cancel it alone without touching the caller's token; that difference is how a
                // manual cancel is told apart from a failure.
                var internalCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                
                // Step 2: throttle upload requests.
                var concurrentServiceRequests = this.CalculateConcurrentServiceRequests(uploadRequests.Count);
                // Each launch takes a slot and UploadPartAsync releases it when its part ends, so
                // no more than min(parts, 10) parts run at once.
                var localThrottler = new SemaphoreSlim(concurrentServiceRequests);
                uploadToS3Status = UploadToS3Status.UploadingParts;
                foreach (var uploadPartRequest in uploadRequests)
                {
                    await localThrottler.WaitAsync(cancellationToken).ConfigureAwait(false);

                    cancellationToken.ThrowIfCancellationRequested();

                    // After a part has failed, no more parts are launched; only those already
                    // running are collected, so the list can be shorter than the part count.
                    if (internalCts.IsCancellationRequested)
                    {
                        break;
                    }

                    var uploadPartTask = this.UploadPartAsync(
                        _clientS3, uploadPartRequest, internalCts, localThrottler, uploadData);
                    pendingUploadPartTasks.Add(uploadPartTask);
                }

                // Step 3: collect all response for validation.
                var responses = await WhenAllOrFirstExceptionAsync(pendingUploadPartTasks, cancellationToken).ConfigureAwait(false);
                // Completed is set even when some entries are null; those nulls are what
                // AnyFailures in FileUploader reports as a failure.
                uploadToS3Status = UploadToS3Status.Completed;
                return responses;
            }
            catch (Exception exception)
            {
                // The stages above overwrite the Cancelled status that a manual cancel sets early
                // in the upload; the caller's token still tells.
                if (cancellationToken.IsCancellationRequested)
                    uploadToS3Status = UploadToS3Status.Cancelled;
                // Cleanup runs before the error is reported, so the S3 upload is aborted in both
                // the cancelled and the failed case.
                this.Cleanup(pendingUploadPartTasks, uploadResult.uploadId, uploadResult.key, uploadResult.bucketName);
                if (uploadToS3Status != UploadToS3Status.Cancelled)
                {
                    _simpleAgentLogger.Error("exception from multipart upload Id- " + uploadResult.uploadId, exception);
                    var err = new DelegateUploadError
                    {
                        Message = exception.Message,
                        Exception = exception,
                        InnerException = exception.InnerException?.Message,
                        FilePath = fileInfo.FullName
                    };
                    _delegateUploadError.Invoke(err); //just let user know with one error message. Should not cancel user operation because it's not user action
                }

                // Null tells FileUploader the upload failed; the status then says whether it was
                // cancelled.
                return null;
            }
        }

        /// <summary>
        /// Waits up to 5000 ms for launched parts; WaitAll throws if any part faulted or was
        /// cancelled, which is only logged, and the abort is sent in every case.
        /// </summary>
        private void Cleanup(List<Task<UploadPartResponse>> tasks, string uploadId, string key, string bucketName)
        {
            _simpleAgentLogger.Info("cleanup tasks UploadPartAsync for uploadId- " + uploadId +  ", wait tasks to cancel and abort upload.");
            try
            {
                var tasksArray = tasks.ToArray();
                Task.WaitAll(tasksArray, 5000);
            }
            catch(Exception exp)
            {
                _simpleAgentLogger.Error("A timeout occured while waiting for all upload part request to complete as part of aborting the multipart upload due to- " + exp.Message, exp);
            }
            AbortMultipartUpload(uploadId, key, bucketName);
        }

        /// <summary>
        /// Blocks until S3 answers the abort; a failed abort is logged as a warning and not
        /// rethrown.
        /// </summary>
        public void AbortMultipartUpload(string uploadId, string key, string bucketName)
        {
            try
            {
                _clientS3.AbortMultipartUploadAsync(new AbortMultipartUploadRequest
                {
                    BucketName = bucketName,
                    Key = key,
                    UploadId = uploadId
                }).Wait();
                _simpleAgentLogger.Info("Abortorting upload having uploadId-" + uploadId);
            }
            catch (Exception exception)
            {
                // Let the MultipartUploadOperation fail. The Operation handle cleanup.
                _simpleAgentLogger.Warn("IA upload Abort error for uploadId-" + uploadId + ". Error:" + exception.InnerException?.Message + ", ErrorDetail:" + exception.Message, exception);
            }
        }

        // Subject to limit of 10,000 parts in a multipart upload
        private TransferRate CalculatePartSize(long fileSize)
        {
            var under95M = ByteConversion.ToByte(95, ByteConversion.ByteType.Mega);
            var under5M = ByteConversion.ToByte(5, ByteConversion.ByteType.Mega);
            var under9G = ByteConversion.ToByte(9, ByteConversion.ByteType.Giga);
            var under100M = ByteConversion.ToByte(100, ByteConversion.ByteType.Mega);
            var under40G = ByteConversion.ToByte(40, ByteConversion.ByteType.Giga);
            var under500M = ByteConversion.ToByte(500, ByteConversion.ByteType.Mega);
            var under100G = ByteConversion.ToByte(100, ByteConversion.ByteType.Giga);
            var under1G = ByteConversion.ToByte(1, ByteConversion.ByteType.Giga);
            var under3T = ByteConversion.ToByte(3, ByteConversion.ByteType.Tera);
            var under4G = ByteConversion.ToByte(4, ByteConversion.ByteType.Giga);
            var under5T = ByteConversion.ToByte(5, ByteConversion.ByteType.Tera);
            var under5G = ByteConversion.ToByte(5, ByteConversion.ByteType.Giga);
            List<KeyValuePair<long, TransferRate>> transferRateRangeList = new List<KeyValuePair<long, TransferRate>>();
            transferRateRangeList.Add(new KeyValuePair<long, TransferRate>(under95M, new TransferRate { PartSize = under5M, UpdateRate = 10 }));
            transferRateRangeList.Add(new KeyValuePair<long, TransferRate>(under100M, new TransferRate { PartSize = under5M, UpdateRate = 10 }));
            transferRateRangeList.Add(new KeyValuePair<long, TransferRate>(under9G, new TransferRate { PartSize = under100M, UpdateRate = 2 }));
            transferRateRangeList.Add(new KeyValuePair<long, TransferRate>(under40G, new TransferRate { PartSize = under500M, UpdateRate = 1 }));
            transferRateRangeList.Add(new KeyValuePair<long, TransferRate>(under100G, new TransferRate { PartSize = under1G, UpdateRate = 1 }));
            transferRateRangeList.Add(new KeyValuePair<long, TransferRate>(under3T, new TransferRate { PartSize = under4G, UpdateRate = 1 }));
            transferRateRangeList.Add(new KeyValuePair<long, TransferRate>(under5T, new TransferRate { PartSize = under5G, UpdateRate = 1 }));

            var defaultRate = new TransferRate { PartSize = under5M, UpdateRate = 10 };
            var transferRateRange = defaultRate;

            // Thresholds are in ascending order and the first one larger than the file size picks
            // the part size: a 50 MB file gets 5 MB parts (10 parts), a 2 GB file gets 100 MB
            // parts (21 parts), and a file of 5 TB or more runs through the whole loop and keeps
            // the last entry, 5 GB parts.
            foreach (var transferRate in transferRateRangeList)
            {
                transferRateRange = transferRate.Value;
                if (fileSize < transferRate.Key)
                    break;
            }

            return transferRateRange;
        }

        private UploadPartRequest ConstructUploadPartRequest(
            int index,
            long filePosition,
            long partSize,
            long contentLength,
            string filePath,
            MultipartUploadResultSM uploadResult)
        {
            UploadPartRequest uploadPartRequest = new UploadPartRequest
            {
                BucketName = uploadResult.bucketName,
                Key = uploadResult.key,
                UploadId = uploadResult.uploadId,
                PartNumber = index,
                PartSize = partSize,
                FilePosition = filePosition,
                FilePath = filePath
            };

            // A part is last when it reaches or passes the file end; with a 12 MB file and 5 MB
            // parts, the part at 10 MB qualifies because 10 + 5 ≥ 12.
            if (filePosition + partSize >= contentLength)
            {
                uploadPartRequest.IsLastPart = true;
                uploadPartRequest.PartSize = 0; // Enable post upload size checking
            }

            return uploadPartRequest;
        }

        private int CalculateConcurrentServiceRequests(int partsCount)
        {
            return Math.Min(partsCount, 10);
        }

        // Do this for each part.
        private async Task<UploadPartResponse> UploadPartAsync(
            IAmazonS3 client,
            UploadPartRequest uploadPartRequest,
            CancellationTokenSource internalCts,
            SemaphoreSlim asyncThrottler,
            string uploadData)
        {
            // Track upload progress
            var progressEventHandler = new EventHandler<StreamTransferProgressArgs>((sender, e) => {
                UploadPartProgressEventCallback(uploadPartRequest, e, uploadData);
            });

            try
            {
                // The handler is added per part and removed in the finally block, so a finished
                // request stops feeding progress.
                uploadPartRequest.StreamTransferProgress += progressEventHandler;
                var uploadPartResponse = await client.UploadPartAsync(uploadPartRequest, internalCts.Token)
                    .ConfigureAwait(false);
                return uploadPartResponse;
            }
            catch(Exception exp)
            {
                // After a manual cancel the status stays Cancelled; otherwise this part marks
                // Failure and cancels the linked source so the other parts stop and no new ones
                // start.
                if (uploadToS3Status != UploadToS3Status.Cancelled)
                {
                    uploadToS3Status = UploadToS3Status.Failure;
                    if (!internalCts.IsCancellationRequested)
                    {
                        internalCts.Cancel();
                    }
                }

                _simpleAgentLogger.Info($"UploadPartAsync- {asyncThrottler.CurrentCount}, - {exp.StackTrace}");
                // A failed part gives null instead of throwing, and AnyFailures later treats that
                // null as a failure.
                return null;
            }
            finally
            {
                uploadPartRequest.StreamTransferProgress -= progressEventHandler;
                // Frees the throttle slot whatever the outcome, letting the launch loop start the
                // next part.
                asyncThrottler?.Release();
            }
        }

        /// <summary>
        /// Awaits tasks one at a time as they finish and removes each; responses come back in
        /// finishing order, hence FileUploader's sort.
        /// </summary>
        private static async Task<List<T>> WhenAllOrFirstExceptionAsync<T>(
            List<Task<T>> pendingTasks,
            CancellationToken cancellationToken)
        {
            // At most looping for pendingTasks.Count times
            var processed = 0;
            var total = pendingTasks.Count;

            var responses = new List<T>();
            while (processed < total)
            {
                // A caller cancel is checked before each wait.
                cancellationToken.ThrowIfCancellationRequested();

                var completedTask = await Task.WhenAny(pendingTasks).ConfigureAwait(false);
                // Awaiting a faulted task rethrows its exception, ending the collection early; a
                // cancelled task is dropped without an entry.
                if (completedTask.Status == TaskStatus.RanToCompletion || completedTask.Status == TaskStatus.Faulted)
                {
                    var response = await completedTask.ConfigureAwait(false);
                    responses.Add(response);
                }

                pendingTasks.Remove(completedTask);
                ++processed;
            }

            return responses;
        }

        // Parts in parallel raise progress at once; they update the shared fields one at a time.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void UploadPartProgressEventCallback(UploadPartRequest request, StreamTransferProgressArgs e, string uploadData)
        {
            int requestPartNumber = request.PartNumber;

            int calculatedPercentDone = 0;
            long calculatedTransferredBytes = 0;

            // Each event replaces the part's entry with its latest counts, so summing gives
            // current totals.
            _partsProgress[requestPartNumber] = new UploadProgressData
            {
                TransferredBytes = e.TransferredBytes,
                PercentDone = e.PercentDone,
                TotalBytes = e.TotalBytes
            };

            for (int i = _partsProgress.Count - 1; i >= 0; i--)
            {
                var progressPair = _partsProgress.ElementAt(i);
                calculatedPercentDone += progressPair.Value.PercentDone;
                calculatedTransferredBytes += progressPair.Value.TransferredBytes;
            }

            // So no divide by zero
            if (calculatedPercentDone > 0)
            {
                // Integer average across all parts: four parts at 100, 50, 0 and 0 percent give
                // 150 / 4 = 37.
                calculatedPercentDone = calculatedPercentDone / _totalPartsToUpload;
            }

            // Repeated values are dropped, so the callback only sees changes in the whole
            // percentage.
            if (_lastPercentDone == calculatedPercentDone)
                return;           

            _lastPercentDone = calculatedPercentDone;
            // Reports bytes summed over all parts against the whole file size.
            var data = new UploadProgressData
            {
                TransferredBytes = calculatedTransferredBytes,
                TotalBytes = _fileSizeInBytes,
                PercentDone = calculatedPercentDone,
                FilePath = request.FilePath
            };

            if (_progressCallback != null)
            {
                _progressCallback.BeginInvoke(data, uploadData, null, null);
            }
        }
    }
}
