/*
 * Shared fixtures for the tray app tests: a per-process temporary folder for settings and logs,
 * helpers that start processes and poll for a condition, and two disposable wrappers around
 * external processes. ConcentratorStandIn makes a new self-signed certificate, trusts it in the
 * current user's root store and runs concentrator.py on port 8443. JalleRiaService runs the built
 * service under mono-service and waits for its pipe socket. Both wait through WaitFor, throw early
 * if their process exits, and kill the process on Dispose. Parallel runs are turned off for the
 * assembly because tests share environment variables, the settings file, the log folder, port 8443
 * and the pipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SecureEdge.Service;
using SecureEdgeShared.Logging;
using Serilog.Events;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecureEdge.Tests
{
    public static class TestEnvironment
    {
        /// <summary>
        /// The process id in the name keeps two test runs on one machine from sharing settings and
        /// logs.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "secure-edge-tests-" + Environment.ProcessId);
        public static readonly string TrayLogFolder = Path.Combine(Folder, "logs");

        /// <summary>
        /// Runs once when the assembly loads, before any test, so settings and logs point into
        /// Folder before any SettingsService or logger exists.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            // The settings live under ApplicationData, which is XDG_CONFIG_HOME here
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Folder, "config")).FullName);
            LogConfiguration.ConfigureFileLog(TrayLogFolder, "CalbeRix.log", LogEventLevel.Debug);
        }

        public static string RepositoryRoot
        {
            get
            {
                var folder = AppContext.BaseDirectory;
                // The trailing separator is trimmed first because GetDirectoryName of a path
                // ending in a separator returns that same folder. Without the trim, the loop would
                // never move up.
                while (!File.Exists(Path.Combine(folder, "SecureEdge.slnx")))
                    folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
                return folder;
            }
        }

        /// <summary>A settings service over a new, empty Configuration.json.</summary>
        public static SettingsService NewSettings()
        {
            // File.Delete does nothing when the file is missing, so this also works on the first
            // call, and the new SettingsService finds no saved file.
            File.Delete(Path.Combine(Directory.CreateDirectory(ISettingsService.SettingsBasePath).FullName, ISettingsService.ConfigurationFileName));
            return new SettingsService();
        }

        public static string TrayLog()
        {
            // Closing the logger first writes out buffered events and releases the files. Logging
            // is then set up again at the same place so later tests still log.
            Serilog.Log.CloseAndFlush();
            var text = "";
            // Every file in the folder is read, so the result covers however many log files the
            // logger has written.
            foreach (var file in Directory.GetFiles(TrayLogFolder))
                text += File.ReadAllText(file);
            LogConfiguration.ConfigureFileLog(TrayLogFolder, "CalbeRix.log", LogEventLevel.Debug);
            return text;
        }

        /// <summary>Starts a process whose output is read and dropped, so that it never blocks on a full pipe.</summary>
        public static Process Start(ProcessStartInfo startInfo)
        {
            // Both streams must be redirected before Process.Start, or the BeginRead calls throw;
            // with no handlers attached, the lines read are discarded.
            startInfo.RedirectStandardOutput = startInfo.RedirectStandardError = true;
            var process = Process.Start(startInfo);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            // Polls every 100 ms for up to 30 seconds. A condition may throw to end the wait
            // early, which is how callers report a process that has died.
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.Elapsed > TimeSpan.FromSeconds(30))
                    throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// The concentrator API stand-in (stubs/concentrator) on localhost:8443, the ApiHost that the
    /// app's settings name, with a certificate made for the run and trusted in the user's root store.
    /// </summary>
    public sealed class ConcentratorStandIn : IDisposable
    {
        public const string OrganizationCode = "DEMO";
        private readonly Process process;
        private readonly X509Certificate2 certificate;
        private readonly HttpClient adminClient = new HttpClient { BaseAddress = new Uri("https://localhost:8443/admin/") };

        public ConcentratorStandIn(bool approve = false)
        {
            Directory.CreateDirectory(TestEnvironment.Folder);
            var certFile = Path.Combine(TestEnvironment.Folder, "cert.pem");
            var keyFile = Path.Combine(TestEnvironment.Folder, "key.pem");
            using (var rsa = RSA.Create(2048))
            {
                // The CN and a DNS subject alternative name of localhost match the host that the
                // admin client and the app connect to.
                var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                // Marks the certificate as a CA with a critical extension, so a self-signed
                // certificate can serve as its own root.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                // OpenSSL takes a self-signed certificate as a trusted root only with its key identifiers
                var subjectKeyIdentifier = new X509SubjectKeyIdentifierExtension(request.PublicKey, false);
                request.CertificateExtensions.Add(subjectKeyIdentifier);
                request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(subjectKeyIdentifier));
                // Valid from one day before now to one day after, so the certificate works at once
                // and expires soon after the run.
                certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                File.WriteAllText(certFile, certificate.ExportCertificatePem());
                // The PEM certificate and the PKCS#8 key are the files that concentrator.py gets
                // through --cert and --key.
                File.WriteAllText(keyFile, rsa.ExportPkcs8PrivateKeyPem());
            }
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // Adds a copy loaded from the raw bytes, which holds only the public certificate,
                // to the current user's root store; Dispose removes it again.
                store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
            }

            var script = Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "concentrator", "concentrator.py");
            var startInfo = new ProcessStartInfo("python3")
            {
                ArgumentList = { script, "--cert", certFile, "--key", keyFile, "--org", OrganizationCode },
            };
            if (approve)
                startInfo.ArgumentList.Add("--approve");
            process = TestEnvironment.Start(startInfo);
            // Ready once a TCP connection to port 8443 succeeds. If python3 has already exited,
            // the wait throws at once instead of running out its 30 seconds.
            TestEnvironment.WaitFor(() =>
            {
                try { using (new TcpClient("localhost", 8443)) return true; }
                catch (SocketException) { return process.HasExited ? throw new InvalidOperationException("The stand-in exited") : false; }
            }, "the concentrator stand-in");
        }

        /// <summary>Tells the stand-in to approve, reject or ask every device for new keys.</summary>
        public void Admin(string action, string query = "")
        {
            // Blocks on a POST with no body, and any non-success status throws. The relative path
            // resolves under the admin/ base, so Admin("x", "?y") posts to admin/x?y on that host.
            adminClient.PostAsync(action + query, null).Result.EnsureSuccessStatusCode();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(certificate);
            }
        }
    }

    /// <summary>
    /// The built JalleRia service, run by mono-service with its EventLog in a folder of the run,
    /// and stopped by its pid.
    /// </summary>
    public sealed class JalleRiaService : IDisposable
    {
        /// <summary>
        /// Must equal the name the service's pipe listens on, since the constructor waits for the
        /// socket file built from it.
        /// </summary>
        public const string PipeName = "82A9C428-7674-45D7-9B05-CD5E05B0485A";
        private readonly string eventLogFolder = Path.Combine(TestEnvironment.Folder, "eventlog");
        private readonly Process process;

        public JalleRiaService()
        {
            // tests/SecureEdge.Tests/bin/<configuration>/<framework>/
            var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
            // For a base folder ending in bin/Debug/<framework>/, the line above yields Debug, so
            // the service is looked for in SecureEdgeService/bin/Debug/net48.
            var folder = Path.Combine(TestEnvironment.RepositoryRoot, "SecureEdgeService", "bin", configuration, "net48");
            // Off Windows, a .NET named pipe is a Unix domain socket named CoreFxPipe_ plus the
            // pipe name in the temp folder; when that file appears, the service is listening.
            var socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + PipeName);
            var lockFile = Path.Combine(TestEnvironment.Folder, "JalleRia.lock");
            // The socket and lock file from an earlier run are removed, so an old socket can't end
            // the wait before this service has started.
            File.Delete(socket);
            File.Delete(lockFile);
            // --no-daemon keeps mono-service in the foreground as the started process itself, so
            // the Kill in Dispose reaches it.
            var startInfo = new ProcessStartInfo("mono-service")
            {
                ArgumentList = { "--no-daemon", "-l:" + lockFile, "-d:" + folder, Path.Combine(folder, "SecureEdgeService.exe") },
            };
            // Sends the service's EventLog entries to files under eventLogFolder, which EventLog()
            // reads back.
            startInfo.Environment["MONO_EVENTLOG_TYPE"] = "local:" + eventLogFolder;
            process = TestEnvironment.Start(startInfo);
            TestEnvironment.WaitFor(() => File.Exists(socket) || (process.HasExited ? throw new InvalidOperationException("mono-service exited") : false), "JalleRia's pipe");
        }

        public string EventLog()
        {
            var text = "";
            foreach (var file in Directory.GetFiles(eventLogFolder, "*.log", SearchOption.AllDirectories))
                text += File.ReadAllText(file) + "\n";
            return text;
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
