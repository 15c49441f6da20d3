/*
 * Sets up and runs the ZenveRio program for tests. The constructor makes two HOME folders in the
 * temp path, creates a self-signed RSA certificate with openssl, and loads it with its key into
 * the Mono store under CertHome via certmgr. Use starts mono ZenveRio.exe with a chosen HOME and
 * waits for /ping. After that, the shared Http client reaches it on the fixed local port, and
 * Dispose kills it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace ZenveRio.Tests
{
    // Starts the built ZenveRio.exe with Mono, its HOME at a folder whose Mono store holds a test certificate.
    public sealed class ProgramFixture : IDisposable
    {
        public readonly string CertHome, EmptyHome, CertFile;
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:54321/") };
        Process _process;
        string _home;

        public ProgramFixture()
        {
            string root = Path.Combine(Path.GetTempPath(), "zenverio-" + Guid.NewGuid().ToString("N"));
            CertHome = Directory.CreateDirectory(Path.Combine(root, "cert")).FullName;
            EmptyHome = Directory.CreateDirectory(Path.Combine(root, "empty")).FullName;
            CertFile = Path.Combine(CertHome, "cert.cer");
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 365 -subj \"/CN=Test Potpisnik\" -addext keyUsage=digitalSignature -keyout key.pem -out cert.pem");
            Run("openssl", "x509 -in cert.pem -outform der -out cert.cer");
            Run("openssl", "pkcs12 -export -inkey key.pem -in cert.pem -out cert.pfx -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            Run("certmgr", "-add -c My cert.cer");
            // The -p password must match -passout pass:test above. Run sets HOME to CertHome, so
            // this store is the one that Use later hands to the program.
            Run("certmgr", "-importKey -c -p test My cert.pfx");
        }

        void Run(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = CertHome, RedirectStandardInput = true };
            start.EnvironmentVariables["HOME"] = CertHome;
            using (var process = Process.Start(start))
            {
                // Closing stdin makes any prompt read end of input instead of waiting forever.
                process.StandardInput.Close();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(file + " " + arguments + " failed");
            }
        }

        // Runs the program with the given HOME, restarting it when it runs with another.
        public void Use(string home)
        {
            if (_home == home) return;
            Stop();
            var start = new ProcessStartInfo("mono", "ZenveRio.exe") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            _process = Process.Start(start);
            _home = home;
            // Polls up to 120 times. A refused connection surfaces as an AggregateException from
            // .Result and costs a 250 ms sleep, so there is about 30 s of sleep before giving up.
            for (int i = 0; i < 120; i++)
            {
                try { if (Http.GetStringAsync("ping").Result == "OK") return; }
                catch (AggregateException) { Thread.Sleep(250); }
            }
            throw new TimeoutException("ZenveRio does not answer /ping");
        }

        void Stop()
        {
            if (_process == null) return;
            _process.Kill();
            _process.WaitForExit();
            _process = null;
            _home = null;
        }

        public void Dispose() => Stop();
    }
}
