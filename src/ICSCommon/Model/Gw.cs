/*
 * Declares the upload and data-manager models exchanged with the gateway. Sent through JsonConvert
 * with default settings, they keep their lower-case property names exactly as written. The
 * multipart request types carry a file name and size. MultipartUploadResultSM returns an upload
 * id, object key, bucket and credentials, and MultipartUploadCompleteRequestSM carries a
 * string-to-string etags map. Most other types here have no members.
 */
using System.Collections.Generic;

namespace Brimerel.ICSCommon.Model.Gw
{
    /// <summary>
    /// With default Json.NET settings an enum is written as its number, so Evidence is 0 and
    /// ServiceBundle is 1.
    /// </summary>
    public enum UploadType
    {
        Evidence,
        ServiceBundle
    }

    public class MultipartUploadRequestSM
    {
        public string filename { get; set; }

        /// <summary>
        /// A long, so sizes above int.MaxValue bytes (about 2 GB) fit.
        /// </summary>
        public long size { get; set; }

        public int durationInSeconds { get; set; }

        public string parentAssetId { get; set; }
    }

    public class ServiceBundleMultipartUploadRequestSM
    {
        public string filename { get; set; }

        public long size { get; set; }

        public UploadType type { get; set; }
    }

    public class MultipartUploadResultSM
    {
        public string uploadId { get; set; }

        public string key { get; set; }

        public string bucketName { get; set; }

        public UploadCredentialsSM credentials { get; set; }
    }

    /// <summary>
    /// Temporary S3 session credentials for one upload.
    /// </summary>
    public class UploadCredentialsSM
    {
        public string accessKeyId { get; set; }

        public string secretAccessKey { get; set; }

        public string sessionToken { get; set; }
    }

    public class MultipartUploadCompleteRequestSM
    {
        /// <summary>
        /// Maps string keys to ETag strings; a Dictionary cannot hold duplicate keys.
        /// </summary>
        public Dictionary<string, string> etags { get; set; }

        public bool isServiceFolder { get; set; }
    }

    public class UploadCompleteResultSM
    {
    }

    public class QuotaUsageSM
    {
    }

    public class FolderAssetTreeSM
    {
    }

    public class AssetIdAndNameSM
    {
    }

    public class FileFolderAssetTreeSM
    {
    }

    public class AssetDetailInfoSM
    {
    }

    public class DownloadURLDetailSM
    {
    }

    public class DownloadURLResultSM
    {
    }

    public class NewDMFolderInfoSM
    {
    }

    public class CreateFolderResultSM
    {
    }

    public class UpdateFileMetadataRequestSM
    {
    }
}
