/*
 * Declares an S3 client contract: set temporary credentials, upload one file as parallel multipart
 * parts, and abort a multipart upload.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3.Model;
using Brimerel.ICSCommon.Model.Gw;

namespace Brimerel.AgentApiClient.ObjectStore
{
    public interface IS3Client
    {
        void ConfigS3Client(string accessKeyId, string secretAccessKey, string sessionToken);

        Task<List<UploadPartResponse>> UploadObjectMultipartParallel(FileInfo fileInfo, MultipartUploadResultSM uploadResult, CancellationToken cancellationToken, string uploadData);

        /// <summary>
        /// Aborting lets S3 discard parts already stored under that upload id.
        /// </summary>
        void AbortMultipartUpload(string uploadId, string key, string bucketName);
    }
}
