/*
 * A Windows service that scans the local machine's personal certificate store and rewrites the
 * access rules on the RSA private key of every certificate whose subject begins with "CN=<machine
 * name>,". The scan runs once at start and then every 300000 ms (five minutes) from a shared
 * timer. Stop, pause, shutdown and suspend stop that timer, and continue and resume start it
 * again. Event-log entries are written only when debugMode is true, except the shutdown entry,
 * which is always written.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;

namespace InfoSecSvc
{
    public class InfoSecSvc : ServiceBase
    {
        /// <summary>
        /// Gates the diagnostic event-log entries; only the constructor sets it, to false.
        /// </summary>
        private bool debugMode;
        private EventLog appLog;
        /// <summary>
        /// Raises Elapsed every 300000 ms while enabled; the handler runs on a thread-pool thread,
        /// not the service's control thread.
        /// </summary>
        private System.Timers.Timer _timer;
        private IContainer components;

        public InfoSecSvc()
        {
            // Runs first so that ServiceName and the components container exist before the
            // capability flags below are set.
            InitializeComponent();
            debugMode = false;
            CanHandlePowerEvent = true;
            CanPauseAndContinue = true;
            CanShutdown = true;
            CanStop = true;
            appLog = new EventLog("Application");
            appLog.Source = "InfoSec_ClientService";
            _timer = new System.Timers.Timer(300000);
            _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
        }

        protected override void OnStart(string[] args)
        {
            if (debugMode)
            {
                appLog.WriteEntry("Service being Started", EventLogEntryType.Information);
            }
            // Runs one scan synchronously before the timer starts, so matching keys get their
            // rules at startup rather than five minutes later; the null event args are never read
            // by the handler.
            _timer_Elapsed(this, null);
            _timer.Start();
        }

        protected override void OnStop()
        {
            if (debugMode)
            {
                appLog.WriteEntry("Service being Stopped", EventLogEntryType.Information);
            }
            if (_timer.Enabled)
            {
                _timer.Stop();
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            if (debugMode)
            {
                appLog.WriteEntry("OnPowerEvent - " + powerStatus.ToString(), EventLogEntryType.Information);
            }

            switch (powerStatus)
            {
                case PowerBroadcastStatus.Suspend:
                    if (debugMode)
                    {
                        appLog.WriteEntry("Service being Suspended", EventLogEntryType.Information);
                    }
                    if (_timer.Enabled)
                    {
                        _timer.Stop();
                    }
                    break;

                case PowerBroadcastStatus.ResumeSuspend:
                    if (debugMode)
                    {
                        appLog.WriteEntry("Service being Resumed from Suspension", EventLogEntryType.Information);
                    }
                    _timer.Start();
                    break;

            }

            return base.OnPowerEvent(powerStatus);
        }

        protected override void OnContinue()
        {
            base.OnContinue();
            if (debugMode)
            {
                appLog.WriteEntry("Service being Continued", EventLogEntryType.Information);
            }
            _timer.Start();
        }

        protected override void OnPause()
        {
            base.OnPause();
            if (debugMode)
            {
                appLog.WriteEntry("Service being Paused", EventLogEntryType.Information);
            }
            if (_timer.Enabled)
            {
                _timer.Stop();
            }
        }

        protected override void OnShutdown()
        {            
            base.OnShutdown();            
            // Unlike the other lifecycle hooks, this entry is written whatever debugMode holds.
            appLog.WriteEntry("Service being Shutdown", EventLogEntryType.Information);            
            if (_timer.Enabled)
            {
                _timer.Stop();
            }
        }

        protected void _timer_Elapsed(object sender, ElapsedEventArgs e)
        { 
            if (debugMode)
            {
                appLog.WriteEntry("Timer Elapsed", EventLogEntryType.Information);
            }
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            X509Certificate2Enumerator CertEnum = store.Certificates.GetEnumerator();
            while (CertEnum.MoveNext())
            {
                X509Certificate2 c = CertEnum.Current;
                if (debugMode)
                {
                    appLog.WriteEntry("Cert Subject:  (" + c.Subject.ToUpper() + ")" + Environment.NewLine + "Machine Name:  (CN=" + Environment.MachineName.ToUpper() + ",)");
                }
                // Matches only subjects that start with "CN=", the upper-cased machine name and a
                // comma. For machine "ws01", "CN=WS01, O=Corp" matches, but "CN=WS01.corp,
                // O=Corp", "O=Corp, CN=WS01, ..." and a bare "CN=WS01" do not.
                if (c.Subject.ToUpper().IndexOf("CN=" + Environment.MachineName.ToUpper() + ",") == 0)
                {
                    if (debugMode)
                    {
                        appLog.WriteEntry("Resetting ACLs on computer certificate", EventLogEntryType.Information);
                    }
                    // Yields null when the key is not held by a CAPI RSA provider, so such
                    // certificates are skipped.
                    RSACryptoServiceProvider rsa = c.PrivateKey as RSACryptoServiceProvider;
                    if (rsa == null)
                    {
                        continue;
                    }
                    // Points new parameters at the same provider and machine-store container as
                    // the certificate's key; UseExistingKey makes opening fail instead of creating
                    // a fresh key when the container is missing.
                    CspParameters cspParams = new CspParameters(
                        rsa.CspKeyContainerInfo.ProviderType, 
                        rsa.CspKeyContainerInfo.ProviderName, 
                        rsa.CspKeyContainerInfo.KeyContainerName);
                    cspParams.Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey;

                    // Builds the new rule set: Administrators and LocalSystem get full control,
                    // and Users get generic read.
                    CryptoKeySecurity cks = new CryptoKeySecurity();
                    SecurityIdentifier sdAdministratorsSID = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                    SecurityIdentifier sdLocalSystemSID = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                    SecurityIdentifier sdUsersSID = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    CryptoKeyAccessRule cka1 = new CryptoKeyAccessRule(sdAdministratorsSID, CryptoKeyRights.FullControl, AccessControlType.Allow);
                    CryptoKeyAccessRule cka2 = new CryptoKeyAccessRule(sdLocalSystemSID, CryptoKeyRights.FullControl, AccessControlType.Allow);
                    CryptoKeyAccessRule cka3 = new CryptoKeyAccessRule(sdUsersSID, CryptoKeyRights.GenericRead, AccessControlType.Allow);
                    cks.AddAccessRule(cka1);
                    cks.AddAccessRule(cka2);
                    cks.AddAccessRule(cka3);
                    // Attaches the rules to the parameters, so they take effect when the provider
                    // below opens the container.
                    cspParams.CryptoKeySecurity = cks;

                    // Opening the container is the step that applies the rules; the provider
                    // object is not otherwise used.
                    RSACryptoServiceProvider securedRsa = new RSACryptoServiceProvider(cspParams);
                    // Releases the provider's resources once the rules are applied.
                    securedRsa.Clear();
                }
            }
            store.Close();
        }

        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on an explicit Dispose call, not on
            // finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name under which the service control manager addresses this service.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
