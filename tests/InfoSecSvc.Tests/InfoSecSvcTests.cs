/*
 * Tests the InfoSecSvc service under Mono by calling its protected lifecycle callbacks through a
 * subclass and reading its private timer by reflection. Some tests send Mono's event log to a
 * temporary directory, or add self-signed certificates to the LocalMachine My store with openssl
 * and certmgr, and undo those changes in finally blocks. Run shells out to these tools and fails
 * the test on a nonzero exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Timers;
using Xunit;

namespace InfoSecSvc.Tests
{
    public class InfoSecSvcTests
    {
        /// <summary>
        /// Makes the protected ServiceBase callbacks public so a test can drive start, stop, pause,
        /// shutdown and power events directly.
        /// </summary>
        class TestSvc : InfoSecSvc
        {
            /// <summary>
            /// The base class keeps its timer in the private _timer field, so a rename there breaks
            /// this lookup.
            /// </summary>
            public Timer Timer => (Timer)typeof(InfoSecSvc).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
            public void Start() => OnStart(new string[0]);
            public void Stop() => OnStop();
            public void Pause() => OnPause();
            public void Continue() => OnContinue();
            public void Shutdown() => OnShutdown();
            public bool Power(PowerBroadcastStatus status) => OnPowerEvent(status);
        }

        [Fact]
        public void StartRunsThePassAndStartsTheTimerStopStopsIt()
        {
            var svc = new TestSvc();
            svc.Start();
            Assert.True(svc.Timer.Enabled);
            // 300000 milliseconds is five minutes between passes.
            Assert.Equal(300000, svc.Timer.Interval);
            svc.Stop();
            Assert.False(svc.Timer.Enabled);
        }

        [Fact]
        public void PauseAndSuspendStopTheTimerContinueAndResumeRestartIt()
        {
            var svc = new TestSvc();
            svc.Start();
            svc.Pause();
            Assert.False(svc.Timer.Enabled);
            svc.Continue();
            Assert.True(svc.Timer.Enabled);
            // The test expects OnPowerEvent to return true for both suspend and resume.
            Assert.True(svc.Power(PowerBroadcastStatus.Suspend));
            Assert.False(svc.Timer.Enabled);
            Assert.True(svc.Power(PowerBroadcastStatus.ResumeSuspend));
            Assert.True(svc.Timer.Enabled);
            svc.Stop();
        }

        [Fact]
        public void ShutdownStopsTheTimerAndWritesToTheApplicationLog()
        {
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // With a "local:" value, Mono's EventLog keeps entries as files under this directory,
            // so the test can read the shutdown entry back without touching the system log.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
            try
            {
                var svc = new TestSvc();
                svc.Start();
                svc.Shutdown();
                Assert.False(svc.Timer.Enabled);
                Assert.Contains(new EventLog("Application").Entries.Cast<EventLogEntry>(),
                    e => e.Source == "InfoSec_ClientService" && e.Message == "Service being Shutdown");
            }
            finally
            {
                // Clearing the variable keeps later tests on the default event log.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void OnlyThisComputersCertificateIsActedOn()
        {
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            var keypairs = "/etc/mono/certstore/keypairs";
            // Key files that exist now are kept; cleanup deletes only the key files this test
            // adds.
            var keysBefore = Directory.Exists(keypairs) ? Directory.GetFiles(keypairs) : new string[0];
            var added = new List<string>();
            try
            {
                var name = Environment.MachineName;
                // None of these three certificates has a private key, and the service starts
                // normally with them in the store.
                AddCertificate(added, dir, "/O=T/CN=not-" + name, false);
                AddCertificate(added, dir, "/CN=" + name, false);
                AddCertificate(added, dir, "/O=T/CN=" + name, false);
                var svc = new TestSvc();
                svc.Start();
                Assert.True(svc.Timer.Enabled);
                svc.Stop();

                // Once a certificate with O=T and CN equal to the machine name also has a private
                // key, Start throws a CryptographicException.
                AddCertificate(added, dir, "/O=T/CN=" + name, true);
                var ex = Assert.Throws<CryptographicException>(() => new TestSvc().Start());
                Assert.Contains("Keyset does not exist", ex.Message);
            }
            finally
            {
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                // ToList copies the matches so the store can be changed while looping; every
                // thumbprint from AddCertificate is removed, including those from retries.
                foreach (var c in store.Certificates.Cast<X509Certificate2>().Where(c => added.Contains(c.Thumbprint)).ToList())
                {
                    store.Remove(c);
                }
                store.Close();
                if (Directory.Exists(keypairs))
                {
                    foreach (var f in Directory.GetFiles(keypairs).Except(keysBefore))
                    {
                        File.Delete(f);
                    }
                }
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Each call reuses the same four file names in dir, so each new certificate overwrites the
        /// files of the last one.
        /// </summary>
        static void AddCertificate(List<string> added, string dir, string subject, bool withKey)
        {
            var pem = Path.Combine(dir, "c.pem");
            var key = Path.Combine(dir, "k.pem");
            var cer = Path.Combine(dir, "c.cer");
            var pfx = Path.Combine(dir, "c.pfx");
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 1 -subj {subject} -keyout {key} -out {pem}");
            Run("openssl", $"x509 -in {pem} -outform DER -out {cer}");
            // The thumbprint is recorded before certmgr runs, so cleanup removes the certificate
            // even if a later step fails.
            added.Add(new X509Certificate2(cer).Thumbprint);
            Run("certmgr", $"-add -c -m My {cer}");
            if (withKey)
            {
                // Wraps the certificate and key in a PKCS#12 file with password p, which the next
                // certmgr call imports into the machine store.
                Run("openssl", $"pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -in {pem} -inkey {key} -out {pfx} -passout pass:p");
                Run("certmgr", $"-importKey -c -m -p p My {pfx}");
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                // Mono loads no key with a part a byte shorter than the rest (a few keys in a hundred): make another
                if (!store.Certificates.Find(X509FindType.FindByThumbprint, added.Last(), false)[0].HasPrivateKey)
                {
                    // The keyless copy stays in the store and in added, and the finally block
                    // removes it; a new key pair is made until one loads.
                    AddCertificate(added, dir, subject, true);
                }
                store.Close();
            }
        }

        static void Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard output is read to its end before standard error, and both go into the
            // failure message.
            var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, file + " " + args + ": " + output);
        }
    }
}
