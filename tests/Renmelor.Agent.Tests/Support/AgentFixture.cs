/*
 * Prepares one shared environment for every agent test. It picks two free loopback ports, sets the
 * variables the agent and the AWS SDK read, then starts the collector script and moto_server as
 * child processes. Start blocks until each child answers over HTTP, so tests only begin once both
 * servers are up. Items later reads what the collector stored and keeps the entries for one API
 * key. Dispose kills each child's process tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Renmelor.Agent.Examples.Lambda;
using Xunit;

// The agent has process-wide state (one config, the console shims): its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renmelor.Agent.Tests.Support
{
    /// <summary>
    /// Every test class that touches the agent belongs to this collection, so the fixture sets
    /// the environment before the agent first reads it.
    /// </summary>
    [CollectionDefinition(Name)]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
        /// <summary>
        /// Test classes refer to the collection through this constant in their Collection
        /// attribute.
        /// </summary>
        public const string Name = "Agent";
    }

    /// <summary>
    /// Sets the agent's and the Lambda runtime's environment, and runs the collector stand-in and
    /// moto_server on free 127.0.0.1 ports for the whole test run.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        /// <summary>
        /// One static client is used both for readiness polls and for item reads, and the timeout
        /// bounds each request to 10 seconds.
        /// </summary>
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Every started child is recorded here, so Dispose can kill it later.
        /// </summary>
        private readonly List<Process> processes = new List<Process>();

        /// <summary>
        /// The URL ends with a slash, so "items" is appended to it directly.
        /// </summary>
        public string CollectorUrl { get; }

        /// <summary>
        /// There is no trailing slash here; Start is given AwsEndpoint + "/" as its readiness URL.
        /// </summary>
        public string AwsEndpoint { get; }

        public AgentFixture()
        {
            // Tests block pool threads (a sleeping handler, a waiting send); more ready threads keep the
            // agent's timeout report from waiting for the pool to grow.
            ThreadPool.SetMinThreads(16, 16);
            CollectorUrl = "http://127.0.0.1:" + FreePort() + "/";
            AwsEndpoint = "http://127.0.0.1:" + FreePort();
            // The agent reads its API key and collector URL from these variables; the AWS
            // variables send SDK calls to the local endpoint with fixed test credentials and
            // region.
            Environment.SetEnvironmentVariable("renmelor_agent_apiKey", "renmelor-tests");
            Environment.SetEnvironmentVariable("renmelor_agent_report_rest_baseUrl", CollectorUrl);
            Environment.SetEnvironmentVariable("AWS_LAMBDA_FUNCTION_NAME", "renmelor-tests-function");
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", AwsEndpoint);
            Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "test");
            Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "test");
            Environment.SetEnvironmentVariable("AWS_REGION", "us-east-1");
            Program.SetRuntimeEnvironment();

            string collector = Path.Combine(RepoRoot(), "stubs", "collector", "collector.py");
            // A new file name per run keeps items from earlier runs out of this one's store.
            string store = Path.Combine(Path.GetTempPath(), "renmelor-tests-" + Guid.NewGuid().ToString("N") + ".jsonl");
            // The collector counts as ready once its items endpoint answers; the paths are quoted
            // so that spaces in them survive argument parsing.
            Start("python3", "\"" + collector + "\" --port " + new Uri(CollectorUrl).Port + " --file \"" + store + "\"", CollectorUrl + "items");
            Start("moto_server", "-H 127.0.0.1 -p " + new Uri(AwsEndpoint).Port, AwsEndpoint + "/");
        }

        /// <summary>
        /// The items the collector received with this API key, in arrival order.
        /// </summary>
        public List<JsonElement> Items(string apiKey)
        {
            // Blocks on the result because the tests calling this are synchronous.
            string text = http.GetStringAsync(CollectorUrl + "items").GetAwaiter().GetResult();
            using (JsonDocument document = JsonDocument.Parse(text))
            {
                // Each stored line has an apiKey and an item; a line whose apiKey is not a string
                // is skipped before GetString could throw.
                return document.RootElement.EnumerateArray()
                    .Where(line => line.GetProperty("apiKey").ValueKind == JsonValueKind.String && line.GetProperty("apiKey").GetString() == apiKey)
                    .Select(line => line.GetProperty("item").Clone())
                    .ToList();
            }
        }

        public void Dispose()
        {
            foreach (Process process in processes)
            {
                try
                {
                    // Kill(true) ends the child's descendants too; a throw is caught so the
                    // remaining processes are still killed and disposed.
                    process.Kill(true);
                    // Waits at most 5 seconds for each child to exit.
                    process.WaitForExit(5000);
                }
                catch (InvalidOperationException)
                {
                }
                process.Dispose();
            }
        }

        private void Start(string program, string arguments, string readyUrl)
        {
            // Standard output and error are gathered together, so a failed start can report
            // everything the child printed.
            var output = new StringBuilder();
            // Redirecting standard output and error requires UseShellExecute to be false.
            var start = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // moto_server imports flask_cors, which Debian installs outside this Python's path.
            string flaskCors = "/usr/lib/python3/dist-packages/flask_cors";
            // The link folder lives in the temp directory and is created once, then reused by
            // later starts; PYTHONPATH is set for both children whenever the directory exists.
            if (Directory.Exists(flaskCors))
            {
                string links = Path.Combine(Path.GetTempPath(), "renmelor-pylinks");
                Directory.CreateDirectory(links);
                if (!Directory.Exists(Path.Combine(links, "flask_cors")))
                {
                    Directory.CreateSymbolicLink(Path.Combine(links, "flask_cors"), flaskCors);
                }
                start.Environment["PYTHONPATH"] = links;
            }
            Process process = Process.Start(start);
            // The two handlers can run on different threads, so both lock the same builder.
            process.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.ErrorDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
            // Asynchronous reads drain both pipes, so a child that prints a lot cannot stall on a
            // full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                try
                {
                    // Any HTTP response, even an error status, counts as ready; only a failed
                    // connection is retried.
                    http.GetAsync(readyUrl).GetAwaiter().GetResult().Dispose();
                    return;
                }
                catch (HttpRequestException)
                {
                }
                // A child that has exited fails at once instead of waiting out the 60-second
                // deadline.
                if (process.HasExited || DateTime.UtcNow > deadline)
                {
                    lock (output)
                    {
                        throw new InvalidOperationException(program + " " + arguments + " did not answer at " + readyUrl + ":\n" + output);
                    }
                }
                // Polling every 200 ms allows about 300 attempts before the deadline.
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port, and the listener is stopped so the
        /// server can bind that port.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Walks up from the output directory until a folder holds RenmelorAgent.csproj; reaching
        /// the filesystem root throws.
        /// </summary>
        private static string RepoRoot()
        {
            DirectoryInfo directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (directory != null && !File.Exists(Path.Combine(directory.FullName, "RenmelorAgent.csproj")))
            {
                directory = directory.Parent;
            }
            return directory?.FullName ?? throw new DirectoryNotFoundException("RenmelorAgent.csproj above " + AppContext.BaseDirectory);
        }
    }
}
