/*
 * Runs FileUploader end to end. Each test writes a random temp file, uploads it through a GwClient
 * and an S3Client, and checks the result type and display text. It also checks the last gateway
 * request and the object bytes, read straight from the datamanager bucket with a separate
 * AmazonS3Client. Progress callbacks go into a locked list and then call a swappable hook, which
 * the cancel test points at AbortMultipartUpload. xUnit builds a fresh instance per test, while
 * the GatewayFixture is shared across the "gateway" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Brimerel.AgentApiClient.ObjectStore;
using Brimerel.ICSCommon.Model.Gw;
using Xunit;

namespace Brimerel.AgentApiClient.Tests
{
    /// <summary>
    /// Jobs 9 and 10: FileUploader with the real S3Client and GwClient, against the gateway
    /// stand-in and moto's S3 server.
    /// </summary>
    [Collection("gateway")]
    public class UploadTests : IDisposable
    {
        /// <summary>
        /// 5 MiB (5,242,880 bytes), used to size test files as whole parts plus a remainder.
        /// </summary>
        private const int PartSize = 5 * 1024 * 1024;
        private readonly GatewayFixture _gateway;
        private readonly TestLogger _logger = new TestLogger();
        private readonly List<string> _progress = new List<string>();
        private readonly S3Client _s3Client;
        private readonly FileUploader _uploader;
        private readonly List<string> _files = new List<string>();
        /// <summary>
        /// Fixed credentials for inspecting the bucket, apart from the credentials the uploader
        /// gets from the gateway.
        /// </summary>
        private readonly AmazonS3Client _s3 = new AmazonS3Client(new BasicAWSCredentials("test", "test"), RegionEndpoint.USEast1);
        /// <summary>
        /// Called after each recorded progress entry; a no-op unless a test replaces it before
        /// uploading.
        /// </summary>
        private Action _onProgress = () => { };

        public UploadTests(GatewayFixture gateway)
        {
            _gateway = gateway;
            // The error callback discards its argument, so tests judge failures by the returned
            // result or a thrown exception.
            _s3Client = new S3Client(OnProgress, error => { }, _logger);
            _uploader = new FileUploader(_s3Client, Gw(gateway.BaseUri));
        }

        private GwClient Gw(string baseUri)
        {
            return new GwClient(baseUri, TestToken.Valid, null, _logger, "svc", () => true, null);
        }

        private void OnProgress(UploadProgressData progress, string uploadData)
        {
            // Locked because the SpinUntil check in Job9 reads the list under the same lock;
            // entries look like "job9 100".
            lock (_progress)
                _progress.Add(uploadData + " " + progress.PercentDone);
            _onProgress();
        }

        private FileInfo MakeFile(int size)
        {
            var path = Path.Combine(Path.GetTempPath(), "upload-" + Guid.NewGuid().ToString("N") + ".bin");
            var bytes = new byte[size];
            // Seeding with the size gives the same bytes for the same size; size 0 writes an empty
            // file.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            // Recorded so Dispose deletes it, whether or not it was uploaded.
            _files.Add(path);
            return new FileInfo(path);
        }

        private byte[] ReadS3(string key)
        {
            using (var response = _s3.GetObject("datamanager", key))
            using (var content = new MemoryStream())
            {
                response.ResponseStream.CopyTo(content);
                return content.ToArray();
            }
        }

        private bool UploadPending(string key)
        {
            // True while a multipart upload for the key has been started but neither completed nor
            // aborted.
            return _s3.ListMultipartUploads("datamanager").MultipartUploads.Any(upload => upload.Key == key);
        }

        [Fact]
        public void Job9_EvidenceUploadsInPartsAndCompletes()
        {
            // 3 * 5,242,880 + 1000 = 15,729,640 bytes, more than three whole parts of PartSize.
            var file = MakeFile(3 * PartSize + 1000);

            var result = _uploader.UploadMultipartFile(file, "asset-1", UploadType.Evidence, "job9");

            Assert.Equal(UploadResultType.Success, result.ResultType);
            Assert.Equal("Success", result.ResultDisplay);
            Assert.StartsWith("POST /gw/inst/datamanagergw/CompleteMultipartUpload?uploadId=", _gateway.LastRequest());
            Assert.Equal(File.ReadAllBytes(file.FullName), ReadS3("asset-1/" + file.Name));
            // Waits up to 5 seconds for the 100 percent entry tagged with the upload data "job9".
            Assert.True(SpinWait.SpinUntil(() => { lock (_progress) return _progress.Contains("job9 100"); }, 5000));
            // An abort after the upload has ended has nothing to cancel.
            _uploader.AbortMultipartUpload();
        }

        [Fact]
        public void Job9_ServiceBundleUploadsToServiceFolder()
        {
            var file = MakeFile(1000);

            var result = _uploader.UploadMultipartFile(file, "asset-1", UploadType.ServiceBundle, null);

            Assert.Equal(UploadResultType.Success, result.ResultType);
            Assert.Equal(File.ReadAllBytes(file.FullName), ReadS3("servicefolder/" + file.Name));
        }

        [Fact]
        public void Job9_PartSizesUseBinaryUnits()
        {
            // One tera unit is 1024^4 = 1,099,511,627,776 bytes, not 10^12.
            Assert.Equal(1024L * 1024 * 1024 * 1024, ByteConversion.ToByte(1, ByteConversion.ByteType.Tera));
        }

        [Fact]
        public void Job10_AbortDuringUploadCancelsIt()
        {
            var file = MakeFile(12 * PartSize);
            // The first progress report calls abort, so the 62,914,560-byte upload is cancelled
            // before it can complete.
            _onProgress = _uploader.AbortMultipartUpload;

            var result = _uploader.UploadMultipartFile(file, "asset-1", UploadType.Evidence, null);

            Assert.Equal(UploadResultType.Fail_CancelUploadManually, result.ResultType);
            Assert.Equal("Fail_CancelUploadManually", result.ResultDisplay);
            // Neither a pending upload nor a finished object may remain for the key.
            Assert.False(UploadPending("asset-1/" + file.Name));
            Assert.Throws<AmazonS3Exception>(() => ReadS3("asset-1/" + file.Name));
        }

        [Fact]
        public void Job10_S3ClientAbortsMultipartUpload()
        {
            var file = MakeFile(1000);
            // Starts the upload through the gateway alone and hands S3Client the credentials it
            // returned, so the abort is tested without FileUploader.
            var initiated = Gw(_gateway.BaseUri).InitiateMultipartUpload(new MultipartUploadRequestSM { filename = file.Name, parentAssetId = "asset-2" }).Result;
            var credentials = initiated.credentials;
            _s3Client.ConfigS3Client(credentials.accessKeyId, credentials.secretAccessKey, credentials.sessionToken);
            Assert.True(UploadPending(initiated.key));

            _s3Client.AbortMultipartUpload(initiated.uploadId, initiated.key, initiated.bucketName);

            Assert.False(UploadPending(initiated.key));
        }

        [Fact]
        public void FailedUploadsSayWhereTheyEnded()
        {
            // The extra path segment makes the gateway answer 404 on initiate.
            var onInit = new FileUploader(_s3Client, Gw(_gateway.BaseUri + "/nowhere")).UploadMultipartFile(MakeFile(1000), "asset-1", UploadType.Evidence, null);
            Assert.Equal(UploadResultType.Fail_DataManagerWebServiceErrorOnInit, onInit.ResultType);
            Assert.Equal("Fail_DataManagerWebServiceErrorOnInit 404 NOT FOUND", onInit.ResultDisplay);

            // S3 refuses an upload with no parts.
            var onComplete = _uploader.UploadMultipartFile(MakeFile(0), "asset-1", UploadType.Evidence, null);
            Assert.Equal(UploadResultType.Fail_DataManagerWebServiceErrorOnComplete, onComplete.ResultType);
            Assert.Equal("Fail_DataManagerWebServiceErrorOnComplete DataManager Webservice call to CompleteMultipartUpload failed ", onComplete.ResultDisplay);

            // MakeFile(1) only supplies a fresh temp name; the ".missing" path does not exist.
            Assert.Throws<ApplicationException>(() => _uploader.UploadMultipartFile(new FileInfo(MakeFile(1).FullName + ".missing"), "asset-1", UploadType.Evidence, null));

            // Parts sent to a server that is not S3 are refused with 404.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", _gateway.BaseUri);
            try
            {
                var onParts = _uploader.UploadMultipartFile(MakeFile(1000), "asset-1", UploadType.Evidence, null);
                Assert.Equal(UploadResultType.Fail_S3Upload, onParts.ResultType);
                Assert.Equal("Fail_S3Upload Large file Upload failed", onParts.ResultDisplay);
            }
            finally
            {
                // Points the process-wide variable back at the fixture's S3 address even if an
                // assertion fails, because other tests in the collection share it.
                Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", _gateway.S3Uri);
            }
        }

        public void Dispose()
        {
            // Closes the inspection client and deletes every temp file made during this test.
            _s3.Dispose();
            foreach (var file in _files)
                File.Delete(file);
        }
    }
}
