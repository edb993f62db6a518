using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Brimerel.AgentApiClient.Tests
{
    /// <summary>
    /// Starts the gateway stand-in from stubs/, with moto's S3 server beside it, on free ports for
    /// the tests of the "gateway" collection, and stops it afterwards. The AWS SDK finds S3 through
    /// AWS_ENDPOINT_URL_S3.
    /// </summary>
    public class GatewayFixture : IDisposable
    {
        private readonly Process _process;

        public GatewayFixture()
        {
            var port = FreePort();
            var s3Port = FreePort();
            BaseUri = "http://127.0.0.1:" + port;
            S3Uri = "http://127.0.0.1:" + s3Port;
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", S3Uri);
            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
                stubs = Path.GetDirectoryName(stubs.TrimEnd(Path.DirectorySeparatorChar));
            _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(stubs, "stubs", "gateway.py")}\" {port} {s3Port}") { UseShellExecute = false });
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException) when (attempt < 200)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string BaseUri { get; }

        public string S3Uri { get; }

        /// <summary>
        /// The stand-in's line for the last request: method, path with query, token=yes|no, body=n.
        /// </summary>
        public string LastRequest()
        {
            using (var client = new WebClient())
                return client.DownloadString(BaseUri + "/_stub/last");
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }

    [CollectionDefinition("gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture>
    {
    }
}
