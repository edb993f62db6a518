/*
 * Runs the client library end to end from the command line. It builds one fixed instrument token,
 * creates a GwClient for the gateway address given as the first argument, and prints each of three
 * gateway calls' error or "ok". It then uploads the file named by the second argument through a
 * FileUploader that pairs an S3Client with the same GwClient. The process exit code reports
 * whether that upload succeeded.
 */
using System;
using System.IO;
using Brimerel.AgentApiClient;
using Brimerel.AgentApiClient.ObjectStore;
using Brimerel.ApiClientBase;
using Brimerel.ICSCommon.ApiClient;
using Brimerel.ICSCommon.Model.Gw;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Security;

namespace UploadExample
{
    /// <summary>
    /// A caller of the library: links a user, reports the instrument's state, lists the root
    /// folders, then uploads a file. Usage: UploadExample.exe GATEWAY_URI FILE
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Writes every log level to the console; the exception passed to Warn and Error is dropped
        /// and only the message is printed.
        /// </summary>
        private class ConsoleLogger : ISimpleAgentLogger
        {
            public void Info(string message) => Console.WriteLine("info: " + message);

            public void Warn(string message, Exception exception) => Console.WriteLine("warn: " + message);

            public void Error(string message, Exception exception) => Console.WriteLine("error: " + message);
        }

        public static int Main(string[] args)
        {
            var logger = new ConsoleLogger();
            // One token object is captured by the token function below, so every gateway call sees
            // these same field values.
            var token = new AdaptUserNameInstrumentToken
            {
                DeviceId = "3f2504e0-4f89-11d3-9a0c-0305e82c3301",
                UserPrincipalId = "principal-1",
                MasterToken = "master-token",
                Username = "technician"
            };
            // The network check is a lambda returning true, so the client always treats the
            // network as available.
            var gwClient = new GwClient(args[0], () => token, (key, message) => Console.WriteLine(key + ": " + message),
                logger, "example", () => true, new ClientInfo());

            // IsSuccess means Error == null, so ?? prints "ok" for a successful call. Because
            // failures come back in the result instead of being thrown, a failed call here does
            // not stop the next two.
            Console.WriteLine("LinkUser: " + (gwClient.LinkUser(new UserRegistrationRequestSM()).Error ?? "ok"));
            Console.WriteLine("Update: " + (gwClient.Update(new UpdateInstrumentState()).Error ?? "ok"));
            Console.WriteLine("ListRootFolders: " + (gwClient.ListRootFolders().Error ?? "ok"));

            // The first callback prints upload progress as a percentage for the named file; the
            // second prints any upload error's message.
            var s3Client = new S3Client((progress, file) => Console.WriteLine($"progress: {progress.PercentDone}% of {file}"),
                error => Console.WriteLine("upload error: " + error.Message), logger);
            // args[1] is used twice: once as the local file to read and once as the last argument
            // to UploadMultipartFile.
            var result = new FileUploader(s3Client, gwClient).UploadMultipartFile(new FileInfo(args[1]), "example-asset", UploadType.Evidence, args[1]);
            Console.WriteLine("Upload: " + result.ResultDisplay);
            // Exit code 0 only for UploadResultType.Success; any other result type exits with 1.
            return result.ResultType == UploadResultType.Success ? 0 : 1;
        }
    }
}
