using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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

        /// <summary>Blob account of the managed disks' SAS URLs; the code takes an "md-" account as managed.</summary>
        public const string ManagedBlobAccount = "md-standin";
        const string AzuriteKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        /// <summary>Storage accounts of the seed, with their keys; each also needs a hosts entry (.ci/run).</summary>
        static readonly string[] StorageAccounts = { "demostorage01:RGVtb0tleTFEZW1vS2V5MURlbW9LZXkxRGVtb0tleTFEZW1vS2V5MURlbW9LZXkxRGVtb0tleTE=:RGVtb0tleTJEZW1vS2V5MkRlbW9LZXkyRGVtb0tleTJEZW1vS2V5MkRlbW9LZXkyRGVtb0tleTI=",
            "demostorage02:RGVtb0tleTNEZW1vS2V5M0RlbW9LZXkzRGVtb0tleTNEZW1vS2V5M0RlbW9LZXkzRGVtb0tleTM=:RGVtb0tleTREZW1vS2V5NERlbW9LZXk0RGVtb0tleTREZW1vS2V5NERlbW9LZXk0RGVtb0tleTQ=",
            "backupsa:cHJpbWFyeS1rZXktZm9yLXRoZS1zdGFuZC1pbg==:c2Vjb25kYXJ5LWtleS1mb3ItdGhlLXN0YW5kLWlu" };

        public StandIn()
        {
            string stubs = Path.Combine(RepoRoot, "stubs");
            string certificate = TrustedCertificate(stubs);
            int blobPort = FreePort();
            BlobUrl = string.Format("https://{0}.blob.localhost:{1}", ManagedBlobAccount, blobPort);
            blobServer = Start(stubs, Path.Combine("BlobStandIn", "azurite.js"),
                string.Format("--blobHost 127.0.0.1 --blobPort {0} --inMemoryPersistence --skipApiVersionCheck --loose --cert {1}.pem --key {1}.key", blobPort, certificate), blobPort,
                new Dictionary<string, string> { { "AZURITE_ACCOUNTS", ManagedBlobAccount + ":" + AzuriteKey + ";" + string.Join(";", StorageAccounts) } });

            int port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            server = Start(Path.Combine(stubs, "AzureStandIn"), "server.js", "seed.example.json " + port, port,
                new Dictionary<string, string> { { "AZURE_STANDIN_BLOB_BASE_URL", BlobUrl }, { "AZURE_STANDIN_BLOB_ACCOUNT_KEY", AzuriteKey }, { "NODE_EXTRA_CA_CERTS", certificate + ".pem" },
                    { "AZURE_STANDIN_TLS_CERT", certificate + ".pem" }, { "AZURE_STANDIN_TLS_KEY", certificate + ".key" } });

            SetSetting("sCustomAzureStorageEndpointSuffix", "localhost:" + blobPort);
            SetSetting("sCustomAzureManagementEndpointURI", BaseUrl);
            SetSetting("sCustomAzureAuthorizationEndpointURI", "https://127.0.0.1:" + port + "/");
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

        /// <summary>
        /// A self-signed certificate for 127.0.0.1 and the blob stand-in's host names, made with
        /// openssl when there is none or it lacks a name, and put into this user's Mono trust store
        /// (the hashed folder that Mono's TLS reads), so that the wrapper's HTTPS checks pass.
        /// </summary>
        static string TrustedCertificate(string stubs)
        {
            string certificate = Path.Combine(stubs, ".tls", "standin");
            string names = "IP:127.0.0.1,DNS:127.0.0.1,DNS:" + ManagedBlobAccount + ".blob.localhost";
            foreach (string account in StorageAccounts)
                names += ",DNS:" + account.Split(':')[0] + ".blob.localhost";
            if (!File.Exists(certificate + ".pem") || names.Split(',').Skip(1)
                .Except(Run("openssl", "x509 -noout -ext subjectAltName -in " + certificate + ".pem").Split(' ', ',', '\n')).Any())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(certificate));
                Run("openssl", string.Format("req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1/O=standin-{2} -addext subjectAltName={0} -keyout {1}.key -out {1}.pem", names, certificate, Guid.NewGuid()));
            }
            string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trust);
            File.Copy(certificate + ".pem", Path.Combine(trust, Run("openssl", "x509 -hash -noout -in " + certificate + ".pem").Trim() + ".0"), true);
            return certificate;
        }

        static string Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static Process Start(string folder, string script, string arguments, int port, IDictionary<string, string> environment)
        {
            var info = new ProcessStartInfo("node", script + " " + arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var variable in environment)
                info.EnvironmentVariables[variable.Key] = variable.Value;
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
            return ExampleHost.Program.Run(Options(secret), job, JsonArguments(args));
        }

        /// <summary>The example host's options for the seeded service principal.</summary>
        static Dictionary<string, string> Options(string secret)
        {
            return new Dictionary<string, string> { { "subscription", Subscription + "\\" + Tenant }, { "app", AppId }, { "secret", secret } };
        }

        /// <summary>Each argument as the JSON text the example host takes.</summary>
        static string[] JsonArguments(IEnumerable<object> args)
        {
            return args.Select(a => JToken.FromObject(a ?? JValue.CreateNull()).ToString(Newtonsoft.Json.Formatting.None)).ToArray();
        }

        /// <summary>A container (made if missing) of a seeded storage account on the blob stand-in, with the account's key.</summary>
        public Microsoft.WindowsAzure.Storage.Blob.CloudBlobContainer BlobContainer(string account, string container)
        {
            string key = Array.Find(StorageAccounts, a => a.StartsWith(account + ":")).Split(':')[1];
            var client = new Microsoft.WindowsAzure.Storage.Blob.CloudBlobClient(new Uri(string.Format("https://{0}.blob.localhost:{1}", account, new Uri(BlobUrl).Port)),
                new Microsoft.WindowsAzure.Storage.Auth.StorageCredentials(account, key));
            var reference = client.GetContainerReference(container);
            reference.CreateIfNotExists();
            return reference;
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

        /// <summary>
        /// Runs several jobs on one connected wrapper, as the host does. Each step is a job,
        /// {name, args...}, or an Action run between the jobs (e.g. a change to the stand-in).
        /// </summary>
        public List<JObject> RunAll(params object[] steps)
        {
            IEnumerable<KeyValuePair<string, string[]>> Jobs()
            {
                foreach (object step in steps)
                {
                    if (step is Action action) { action(); continue; }
                    object[] job = (object[])step;
                    yield return new KeyValuePair<string, string[]>((string)job[0], JsonArguments(job.Skip(1)));
                }
            }
            return ExampleHost.Program.Run(Options(Secret), Jobs());
        }

        /// <summary>Sends one request to the Azure stand-in's ARM (e.g. PUT or DELETE of a resource; the body an object or JSON text) and returns the status.</summary>
        public HttpStatusCode Arm(string method, string path, object body = null)
        {
            using (var response = Send(method, path, body))
                return response.StatusCode;
        }

        /// <summary>A resource of the Azure stand-in's ARM, as JSON.</summary>
        public JObject ArmGet(string path)
        {
            using (var response = Send("GET", path, null))
                return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        System.Net.Http.HttpResponseMessage Send(string method, string path, object body)
        {
            var request = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(method), BaseUrl + path.TrimStart('/') + (path.Contains("?") ? "&" : "?") + "api-version=2022-01-01");
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer test");
            if (body != null)
                request.Content = new System.Net.Http.StringContent((body is string json ? JToken.Parse(json) : JToken.FromObject(body)).ToString(), System.Text.Encoding.UTF8, "application/json");
            return Http.SendAsync(request).Result;
        }

        static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient();
    }
}

namespace AzureSDKWrapper.Tests
{
    [Xunit.CollectionDefinition("StandIn")]
    public class StandInCollection : Xunit.ICollectionFixture<StandIn> { }
}
