using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Mellera.Sync.Tests.Api4Wrapper
{
    /// <summary>
    /// Starts the built web service stand-in (stubs/MelleraServer, built with the tests) on a free loopback port
    /// for the tests that use it, and stops it afterwards.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public const string User = "tester@example.com";
        public const string Password = "Secret-1";

        private Process m_Server;

        public Uri BaseUri { get; private set; }

        public ServerFixture()
        {
            // The tests run from <repo>/tests/Mellera.Sync.Tests/bin/<Configuration>/net48 (the assembly itself may be a shadow copy).
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            var root = bin;
            while (root != null && !Directory.Exists(Path.Combine(root.FullName, "stubs", "MelleraServer")))
                root = root.Parent;
            if (root == null)
                throw new DirectoryNotFoundException("stubs/MelleraServer not found above " + bin.FullName);
            var dll = Path.Combine(root.FullName, "stubs", "MelleraServer", "bin", bin.Parent.Name, "net10.0", "MelleraServer.dll");

            // A port found free may be taken before the server binds it: then the server exits and starts again on another.
            var errors = new StringBuilder();
            for (var start = 1; ; start++)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                BaseUri = new Uri($"http://127.0.0.1:{port}/");

                var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
                m_Server = Process.Start(new ProcessStartInfo(dotnet, $"\"{dll}\" --urls http://127.0.0.1:{port} --user {User} --password {Password}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                m_Server.OutputDataReceived += (s, e) => { };
                m_Server.ErrorDataReceived += (s, e) => { lock (errors) errors.AppendLine(e.Data); };
                m_Server.BeginOutputReadLine();
                m_Server.BeginErrorReadLine();

                // Ready once it answers at all (401 without a token); a loaded machine may take a while to start it.
                using (var http = new HttpClient())
                {
                    for (var end = DateTime.Now.AddMinutes(2); DateTime.Now < end && !m_Server.HasExited; Thread.Sleep(200))
                    {
                        try
                        {
                            http.GetAsync(new Uri(BaseUri, "v4/users/me")).Result.Dispose();
                            return;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                if (!m_Server.HasExited)
                    m_Server.Kill();
                if (start == 3)
                    throw new InvalidOperationException("The server stand-in did not start: " + errors);
            }
        }

        public void Dispose()
        {
            if (!m_Server.HasExited)
                m_Server.Kill();
            m_Server.Dispose();
        }
    }
}
