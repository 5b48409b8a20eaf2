using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper.Tests
{
    /// <summary>
    /// Starts the Azure stand-in (stubs/AzureStandIn) on a free port of 127.0.0.1 with the example
    /// seed, points the wrapper's settings at it, and runs jobs as the example host does.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string Subscription = "6f1c2a3b-4d5e-4f60-8a7b-9c0d1e2f3a4b";
        public const string Tenant = "0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d";
        public const string AppId = "3c9e8a71-5b2d-4e6f-9a1b-2c3d4e5f6a7b";
        public const string Secret = "demo-client-secret";

        readonly Process server;
        readonly Process blobServer;
        public string BaseUrl { get; }
        public string BlobUrl { get; }

        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "README.md")))
                    dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                return dir;
            }
        }

        public StandIn()
        {
            string stubs = Path.Combine(RepoRoot, "stubs");
            int blobPort = FreePort();
            BlobUrl = "http://127.0.0.1:" + blobPort + "/devstoreaccount1";
            blobServer = Start(stubs, Path.Combine("node_modules", "azurite", "dist", "src", "blob", "main.js"),
                string.Format("--blobHost 127.0.0.1 --blobPort {0} --inMemoryPersistence --skipApiVersionCheck --loose", blobPort), blobPort);

            int port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            server = Start(Path.Combine(stubs, "AzureStandIn"), "server.js", "seed.example.json " + port, port, BlobUrl);

            SetSetting("sCustomAzureManagementEndpointURI", BaseUrl);
            SetSetting("sCustomAzureAuthorizationEndpointURI", BaseUrl);
            SetSetting("sCustomAzureInstanceMetadataEndpointURI", BaseUrl.TrimEnd('/'));
            SetSetting("sCustomAzureMicrosoftGraphEndpointURI", BaseUrl);
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Process Start(string folder, string script, string arguments, int port, string blobUrl = null)
        {
            var info = new ProcessStartInfo("node", script + " " + arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (blobUrl != null)
                info.EnvironmentVariables["AZURE_STANDIN_BLOB_BASE_URL"] = blobUrl;
            Process process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return process;
        }

        public static void SetSetting(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(CVVSWrapperLibManaged.TalleVik.RootKey))
            {
                if (value == null)
                    key.DeleteValue(name, false);
                else
                    key.SetValue(name, value);
            }
        }

        /// <summary>Runs one job through the example host with the seeded service principal.</summary>
        public JObject Run(string job, params object[] args)
        {
            return RunAs(Secret, job, args);
        }

        public JObject RunAs(string secret, string job, params object[] args)
        {
            var options = new Dictionary<string, string>
            {
                { "subscription", Subscription + "\\" + Tenant },
                { "app", AppId },
                { "secret", secret }
            };
            string[] jobArgs = Array.ConvertAll(args, a => JToken.FromObject(a ?? JValue.CreateNull()).ToString(Newtonsoft.Json.Formatting.None));
            return ExampleHost.Program.Run(options, job, jobArgs);
        }

        public void Dispose()
        {
            foreach (Process process in new[] { server, blobServer })
            {
                if (!process.HasExited)
                    process.Kill();
                process.Dispose();
            }
        }

        /// <summary>Sends one request to the Azure stand-in (path below BaseUrl, optional JSON body); returns the HTTP status.</summary>
        public int Send(string method, string path, string json = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            request.Method = method;
            request.Headers["Authorization"] = "Bearer test";
            if (json != null)
            {
                request.ContentType = "application/json";
                using (var writer = new StreamWriter(request.GetRequestStream()))
                    writer.Write(JToken.Parse(json).ToString());
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse()) return (int)response.StatusCode;
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                return (int)response.StatusCode;
            }
        }
    }
}

namespace AzureSDKWrapper.Tests
{
    [Xunit.CollectionDefinition("StandIn")]
    public class StandInCollection : Xunit.ICollectionFixture<StandIn> { }
}
