/*
 * Checks server certificate chains sent by the dispatcher against pinning rules, then shows and
 * logs each rejection or exception and can send a Windows Error Reporting telemetry report.
 * Initialize must run at the third-party-objects or final stage before requests arrive. It loads
 * the configuration, the reporting interfaces, the pinned sites and rules, and a copy of the
 * current user's root store. Execute decodes the chain in CheckCertificate, turns the decision
 * into tray and event-log output, and then calls SendPKITelemetryData. Chains accepted for the
 * same server are kept in a small locked cache, so a repeat check within a time threshold skips
 * rule evaluation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HelperLib;
using System.Xml;
using System.Threading;
using TelemetrySubsystem;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PKISubsystem;
using System.IO;
using RuleResultCode = PKIPinningSubsystem.RuleResultCode;
using TelemetryRuleResult = PKIPinningSubsystem.TelemetryRuleResult;
using X509Certificate3 = PKIPinningSubsystem.X509Certificate3;
using PKIConfigManager = PKIPinningSubsystem.PKIConfigManager;

namespace HelperProcess
{
    public class PKIPinningSubsystemClass : IHelperSubsystem
    {
        private ITrayIconActions TrayIcon;
        private IReportingActions Reporting;
        private IDispatcherActions Dispatcher;
        /// <summary>
        /// Only the Telemetry flag is read here; it stays at the EventLog default until Initialize
        /// reads the configured settings.
        /// </summary>
        private ReportingSettings RepSet = ReportingSettings.EventLog;
        private Config Cfg;
        /// <summary>
        /// Every telemetry report built in SendPKITelemetryData uses these options.
        /// </summary>
        private WerReportOptions ReportOptions = new WerReportOptions("EMET_40_PKI");
        private PKIConfigManager ConfigurationManager;
        /// <summary>
        /// Replaced as a whole by Initialize; CheckCertificate copies the reference once, so one
        /// check never mixes sites and store certificates from two loads.
        /// </summary>
        private PinParams Params;
        /// <summary>
        /// When non-empty, this configured text replaces the formatted rejection message on the
        /// tray.
        /// </summary>
        private string TrayIconMsg;

        /// <summary>
        /// Groups the loaded rules, sites and root certificates so they can be published together
        /// by a single assignment.
        /// </summary>
        private class PinParams
        {
            public PinnedSiteListClass PinnedSites;
            public PinRuleListClass PinnedRules;
            public X509Certificate2Collection CertCollection;
        }

        public bool Initialize(IDispatcherActions DispActions, SubsystemInitStage Stage)
        {
            Dispatcher = DispActions;

            // At any other stage nothing is loaded and success is reported.
            if (Stage == SubsystemInitStage.SubsystemInitGet3rdPartyObjects || Stage == SubsystemInitStage.SubsystemInitFinal)
            {
                Cfg = DispActions.GetMachineConfig();
                // If reading the tray message or reporting settings throws, the exception is
                // swallowed and the earlier values stay in effect.
                if (Cfg != null) lock (Cfg)
                {
                    try
                    {
                        if (Cfg != null)
                        {
                            TrayIconMsg = Cfg.GetTrayIconMsg();
                            RepSet = Cfg.GetReportingSettings();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // Either interface may be null; Execute checks both before tray and event-log
                // output.
                TrayIcon = (ITrayIconActions)Dispatcher.daFindSubsystemInterface(typeof(ITrayIconActions));
                Reporting = (IReportingActions)Dispatcher.daFindSubsystemInterface(typeof(IReportingActions));

                ConfigurationManager = new PKIConfigManager(Reporting);

                // Filled in a local object and published only at the end, so a failed registry or
                // store read returns false and leaves the previous Params in place.
                PinParams pparams = new PinParams();

                if (!ConfigurationManager.ReadRegistryConfiguration(out pparams.PinnedSites, out pparams.PinnedRules))
                {
                    return false;
                }

                // Expired-rule warnings are written only at the final stage, not at the earlier
                // stage that loads the same rules.
                if (Stage == SubsystemInitStage.SubsystemInitFinal)
                {
                    foreach (var rule in pparams.PinnedRules)
                    {
                        // Compared with local time; an expired rule is only reported here and is
                        // still loaded with the others.
                        if (rule.Expiration < DateTime.Now)
                        {
                            // The rule has expired, report this
                            Reporting.LogEvent(EventLogClientSender.PKISubsystem, EventLogClientLevel.Warning, String.Format(Strings.STR_PinnedRuleExpired, rule.Name, rule.Expiration));
                        }
                    }
                }

                // This copy of the current user's trusted roots is passed, with the pinned sites,
                // to every rule evaluation.
                pparams.CertCollection = CertificateStoreManager.GetCertsInStore(StoreName.Root, StoreLocation.CurrentUser);

                if (pparams.CertCollection == null)
                {
                    return false;
                }

                Params = pparams;
            }

            return true;
        }

        public void Deinitialize()
        {
        }

        /// <summary>
        /// Only crypto events are taken, and they are handled synchronously on the requesting
        /// thread.
        /// </summary>
        public RequestHandlingKind CanHandleRequest(RequestStruct Request)
        {
            if (Request.Code == RequestCodes.DO_CRYPTO_EVENT)
                return RequestHandlingKind.HandleSynchInRequestorThread;
            else
                return RequestHandlingKind.DontHandle;
        }

        public void Execute(RequestStruct Request)
        {
            // The first body node must be the Certificate element; if it is not, an error is
            // logged and nothing else happens.
            var xnChain = Request.Body[0];

            if (xnChain.Name != "Certificate")
            {
                Reporting.LogEvent(EventLogClientSender.PKISubsystem, EventLogClientLevel.Error, Strings.STR_BadRequestNoCert);
                return;
            }

            var ns = Request.Body;
            // Status and Params are optional and identified by position; if either is missing or
            // has the wrong name, the policy error or server name stays empty.
            var xnStatus = ns.Count > 1 ? ns[1] : null;
            var xnParams = ns.Count > 2 ? ns[2] : null;
            var policyError = (xnStatus == null) || xnStatus.Name != "Status" ? null : xnStatus.SelectSingleNode("PolicyError");
            var policyErrorVal = policyError == null ? String.Empty : policyError.InnerText;
            var endpointNode = (xnParams == null || xnParams.Name != "Params") ? null : xnParams.SelectSingleNode("ServerName");
            var endpointname = endpointNode == null ? String.Empty : endpointNode.InnerText;

            X509Certificate2 endEntityCert = null;
            X509Certificate3 rootCert = null;
            PinRule rule = null;
            PinnedSite pinnedsite = null;
            TelemetryRuleResult pkiTelemResult = TelemetryRuleResult.None;
            string matchingTLD = String.Empty;
            string resolvedIP = String.Empty;

            var certCheckDecision = this.CheckCertificate(xnChain, endpointname, out endEntityCert, out rule, out rootCert, out pinnedsite, out pkiTelemResult, out matchingTLD, out resolvedIP);

            // Only the No and Exception decisions produce tray or event-log output; Yes and Error
            // leave both silent.
            if (certCheckDecision == CertCheckDecision.Exception || certCheckDecision == CertCheckDecision.No)
            {
                StringBuilder extraDataToSend = new StringBuilder();

                string hostname = Strings.STR_UNKNOWN;
                string pinnedRuleName = Strings.STR_UNKNOWN;
                string pinnedSiteDomainName = Strings.STR_UNKNOWN;

                // Determine Hostname
                if (endEntityCert != null && rootCert != null)
                {
                    // The hostname comes first from the request's server name, then the subject's
                    // simple name, then its DNS name, and finally the DNS name from the
                    // alternative names.
                    if (!String.IsNullOrEmpty(endpointname))
                    {
                        hostname = endpointname;
                    }
                    else if (!String.IsNullOrEmpty(endEntityCert.GetNameInfo(X509NameType.SimpleName, false)))
                    {
                        hostname = endEntityCert.GetNameInfo(X509NameType.SimpleName, false);
                    }
                    else if (!String.IsNullOrEmpty(endEntityCert.GetNameInfo(X509NameType.DnsName, false)))
                    {
                        hostname = endEntityCert.GetNameInfo(X509NameType.DnsName, false);
                    }
                    else
                    {
                        hostname = endEntityCert.GetNameInfo(X509NameType.DnsFromAlternativeName, false);
                    }

                    string endEntityPublicKeyString = Strings.STR_UNKNOWN;
                    string rootCertPublicKeyString = Strings.STR_UNKNOWN;

                    // If either key string cannot be read, both fields may stay "unknown" and the
                    // report is still built.
                    try
                    {
                        endEntityPublicKeyString = endEntityCert.GetPublicKeyString();
                        rootCertPublicKeyString = rootCert.GetPublicKeyString();
                    }
                    catch (Exception)
                    {
                    }

                    // This certificate detail block goes only into the event-log text; the tray
                    // message receives an empty last argument.
                    extraDataToSend.Append("\n[SSL CERTIFICATE]\nSubjectName   : " + endEntityCert.Subject +
                        "\nIssuer CA     : " + endEntityCert.Issuer +
                        "\nSerialNumber  : " + endEntityCert.SerialNumber +
                        "\nThumbprint    : " + endEntityCert.Thumbprint +
                        "\nSignatureAlg  : " + endEntityCert.SignatureAlgorithm.FriendlyName +
                        "\nNotAfter      : " + endEntityCert.NotAfter +
                        "\nNotBefore     : " + endEntityCert.NotBefore +
                        "\nPublicKey     : " + endEntityPublicKeyString +

                        "\n\n[ROOTCA CERTIFICATE]\nSubjectName   : " + rootCert.Subject +
                        "\nIssuer CA     : " + rootCert.Issuer +
                        "\nSerialNumber  : " + rootCert.SerialNumber +
                        "\nThumbprint    : " + rootCert.Thumbprint +
                        "\nSignatureAlg  : " + rootCert.SignatureAlgorithm.FriendlyName +
                        "\nNotAfter      : " + rootCert.NotAfter +
                        "\nNotBefore     : " + rootCert.NotBefore +
                        "\nPublicKey     : " + rootCertPublicKeyString + "\n\n"
                        );
                }

                // Determine Applied Pinning Rule Name
                if (rule != null)
                {
                    pinnedRuleName = rule.Name;
                }

                // Determine Pinned Site Domain Name
                if (pinnedsite != null)
                {
                    pinnedSiteDomainName = pinnedsite.DomainName;
                }

                // Tray message
                if (certCheckDecision == CertCheckDecision.No && TrayIcon != null)
                {
                    string trayiconMsg = String.Empty;
                    // A null or empty configured message falls back to the formatted text with
                    // hostname, rule name and site domain.
                    if (String.IsNullOrEmpty(TrayIconMsg))
                    {
                        trayiconMsg = String.Format(Strings.STR_EMET_REPORTING_PKI_NO_FMT, hostname, pinnedRuleName, pinnedSiteDomainName, String.Empty);
                    }
                    else
                    {
                        trayiconMsg = TrayIconMsg;
                    }
                    TrayIcon.TrayIconDisplayMessage(trayiconMsg);
                }

                // Event Log message
                if (Reporting != null)
                {
                    // A rejection is logged at Error level; an accepted exception is logged at
                    // Warning level.
                    if (certCheckDecision == CertCheckDecision.No)
                    {
                        Reporting.LogEvent(EventLogClientSender.PKISubsystem, EventLogClientLevel.Error,
                            String.Format(Strings.STR_EMET_REPORTING_PKI_NO_FMT, hostname, pinnedRuleName, pinnedSiteDomainName, "\n\nCertificates details: \n" + extraDataToSend.ToString()));
                    }
                    else if (certCheckDecision == CertCheckDecision.Exception)
                    {
                        Reporting.LogEvent(EventLogClientSender.PKISubsystem, EventLogClientLevel.Warning,
                            String.Format(Strings.STR_EMET_REPORTING_PKI_EXC_FMT, hostname, pinnedRuleName, pinnedSiteDomainName, "\n\nCertificates details: \n" + extraDataToSend.ToString()));
                    }
                }
            }

            // pkiTelemResult is non-None only when the telemetry flag was set and both
            // certificates decoded, so rootCert is assigned here; chains whose policy error is an
            // untrusted root are never sent.
            if (pkiTelemResult != TelemetryRuleResult.None &&
                !policyErrorVal.Equals("CERT_E_UNTRUSTEDROOT", StringComparison.OrdinalIgnoreCase))
            {
                SendPKITelemetryData(xnChain, xnStatus, xnParams, (int)pkiTelemResult, matchingTLD, resolvedIP, rootCert.Thumbprint);
            }
        }

        /// <summary>
        /// Builds one Windows Error Reporting report with seven fixed parameters and an XML
        /// attachment holding the rule result, TLD, raw request nodes and resolved IP.
        /// </summary>
        private void SendPKITelemetryData(XmlNode xnCertificateChain, XmlNode xnStatus, XmlNode xnParams, int pkiTelemResult, string matchingTLD, string resolvedIP, string rootCAThumbPrint)
        {
            // Telemetry is sent only when the Telemetry reporting flag is set.
            if (!RepSet.HasFlag(ReportingSettings.Telemetry)) return;

            string tempCertChainFilePath = String.Empty; // This is where we want to report the certificates involved in PKI issue

            try
            {
                string AppName = string.Empty;
                string AppVersion = string.Empty;
                // Without an App node in Params, the application name and version are reported
                // empty.
                XmlNode appNode = xnParams == null ? null : xnParams.SelectSingleNode("App");
                if (appNode != null)
                {
                    AppName = appNode.InnerText;
                    AppVersion = HelperLib.Util.GetModuleVersion(AppName, 24, "UNKNOWN");
                }
                // The executing assembly's version and the current thread's culture name are also
                // sent as report parameters.
                string EMETBuild = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                string usCulture = System.Threading.Thread.CurrentThread.CurrentCulture.Name;

                using (var rw = new WerReport(ReportOptions, "", System.IO.Path.GetFileName(AppName), AppName, ""))
                {
                    // The parameter indexes 0 through 6 fix the order of the fields in the report.
                    rw.SetParam(0, "ApplicationName", System.IO.Path.GetFileName(AppName));
                    rw.SetParam(1, "ApplicationVersion", AppVersion);
                    rw.SetParam(2, "EMET_Build", EMETBuild);
                    rw.SetParam(3, "Type", pkiTelemResult.ToString());
                    rw.SetParam(4, "TLD", matchingTLD);
                    rw.SetParam(5, "LocaleID", usCulture);
                    rw.SetParam(6, "RootCAThumbprint", rootCAThumbPrint);

                    // A unique temp name with its extension changed to .xml; the empty file that
                    // reserved the name is deleted. The file is handed to the report with the
                    // delete-when-done flag.
                    string tempFileName = System.IO.Path.GetTempFileName();
                    tempCertChainFilePath = System.IO.Path.ChangeExtension(tempFileName, ".xml");
                    File.Delete(tempFileName);
                    // The attachment wraps the rule result, TLD, the chain, optional Status and
                    // Params nodes as received, and the IP under one PKI root, indented by
                    // ToIndentedXml.
                    File.WriteAllText(tempCertChainFilePath, HelperLib.Util.ToIndentedXml("<PKI><Rule>" + pkiTelemResult.ToString() + "</Rule><Tld>" + matchingTLD + "</Tld>" +
                        xnCertificateChain.OuterXml + (xnStatus == null ? "" : xnStatus.OuterXml) + (xnParams == null ? "" : xnParams.OuterXml) + "<Ip>" + resolvedIP + "</Ip></PKI>"));
                    rw.AddFile(tempCertChainFilePath, NativeMethods.WER_FILE_TYPE.WerFileTypeOther, NativeMethods.WER_FILE_FLAGS.WER_FILE_DELETE_WHEN_DONE);
                    rw.Submit();
                    rw.Close();
                }
            }
            catch (Exception)
            {
                // On any failure the attachment is deleted if its path was already chosen, and
                // cleanup errors are ignored, so telemetry problems never reach Execute.
                try
                {
                    if (!String.IsNullOrEmpty(tempCertChainFilePath))
                        File.Delete(tempCertChainFilePath);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Cheks the valididty of a certificate against the certificates trusted by the client and a set of pinning rules
        /// and pinned sites.
        /// </summary>
        /// <param name="xnCertificateChain">The certificates being checked. The End-Entity certificate is the first
        /// on the list, while the Root CA certificate is the last containd in the chain.</param>
        /// <param name="CAPIServerName">The name of the end endpoint that originated the certificates.</param>
        /// <param name="certEndEntity">Out reference. Contains the End-Entity certificate being checked.</param>
        /// <param name="domainRule">Out reference. The pinning rule that applied to the given end endpoint, if any.</param>
        /// <param name="certRootCA">Out reference. The Root CA certificate being checked.</param>
        /// <param name="pinnedsite">Out reference. The pinned site matching the end endpoint, if any.</param>
        /// <param name="pkiTelemResult">Out reference. The telemetry result, if reporting is enabled.</param>
        /// <param name="matchingTLD">Out reference. The top level domain matched for telemetry.</param>
        /// <param name="resolvedIP">Out reference. The resolved address reported with telemetry.</param>
        /// <returns></returns>
        private CertCheckDecision CheckCertificate(XmlNode xnCertificateChain, String CAPIServerName, out X509Certificate2 certEndEntity, out PinRule domainRule, out X509Certificate3 certRootCA, out PinnedSite pinnedsite, out TelemetryRuleResult pkiTelemResult, out string matchingTLD, out string resolvedIP)
        {
            // Each out value is set first, because Execute reads them after every return,
            // including Error.
            certEndEntity = null;
            certRootCA = null;
            domainRule = null;
            pinnedsite = null;
            matchingTLD = string.Empty;
            resolvedIP = string.Empty;
            pkiTelemResult = TelemetryRuleResult.None;

            // DotNet returns only one certificate, so we know *FirstChild* is the end entity certificate and *LastChild* is the root CA cert.
            if (xnCertificateChain.FirstChild == xnCertificateChain.LastChild)
                return CertCheckDecision.Error;
            // Each child's text is a hex string that is converted into certificate bytes after the
            // cache lookup.
            string certEndEntityBytesStr = xnCertificateChain.FirstChild.InnerText;
            string certRootCABytesStr = xnCertificateChain.LastChild.InnerText;

            // Accept a certificate chain that recently passed the check for the same server without checking it again.
            string cacheKey = CAPIServerName + "\n" + certEndEntityBytesStr + "\n" + certRootCABytesStr;
            lock (cachedCerts)
            {
                // A key matches only for the same server name and the same two hex strings; a
                // stale match stops the scan and falls through to a full check.
                foreach (var item in this.cachedCerts)
                {
                    if (item.cacheKey.Equals(cacheKey))
                    {
                        var elapsed = DateTime.Now - item.lastCheckedTimestamp;
                        if (elapsed < Consts.CACHED_CERT_CHECK_THRESHOLD)
                        {
                            // A cache hit returns before parsing, so the certificates, rule and
                            // site outs stay null and no telemetry result is produced.
                            return CertCheckDecision.Yes;
                        }
                        break;
                    }
                }
            }

            // A hex string that cannot be converted yields null and the chain is classed as Error.
            var certEndEntityBytes = Util.HexStringToByteArray(certEndEntityBytesStr);
            var certRootCABytes = Util.HexStringToByteArray(certRootCABytesStr);

            if (certEndEntityBytes == null || certRootCABytes == null)
                return CertCheckDecision.Error;

            // Bytes that do not parse as certificates are also classed as Error rather than
            // rejected.
            try
            {
                certEndEntity = new X509Certificate2(certEndEntityBytes);
                certRootCA = new X509Certificate3(certRootCABytes);
            }
            catch
            {
                return CertCheckDecision.Error;
            }

            // Telemetry rules run only when telemetry reporting is enabled and produce the TLD and
            // IP values used in the report.
            if (RepSet.HasFlag(ReportingSettings.Telemetry))
            {
                pkiTelemResult = PKISubsystem.RuleExecutive.ExecutePKITelemetryRules(certEndEntityBytes, certRootCABytes, CAPIServerName, out matchingTLD, out resolvedIP);
            }

            // The local copy keeps this evaluation on a single loaded set even if Initialize
            // publishes a new one meanwhile.
            var pparams = Params;
            var ruleResult = PKISubsystem.RuleExecutive.ExecuteRules(CAPIServerName, certEndEntity, certRootCA, pparams.PinnedSites, pparams.CertCollection, out domainRule, out pinnedsite);

            // All OK codes, and also a found but expired pinned rule, count as acceptance.
            if (ruleResult == RuleResultCode.OK_PINNED || ruleResult == RuleResultCode.OK_EXCEPTION_PUBLICKEY ||
                ruleResult == RuleResultCode.OK_EXCEPTION_OTHERS || ruleResult == RuleResultCode.OK_NOT_FOUND ||
                ruleResult == RuleResultCode.E_EXPIRED_PINNED_RULE_FOUND)
            {
                // An accepted exception is not cached, so the same chain is evaluated and warned
                // about again on each request.
                if (ruleResult == RuleResultCode.OK_EXCEPTION_OTHERS)
                {
                    return CertCheckDecision.Exception;
                }
                // Only Yes results are remembered, so the cache skips nothing but accepted chains.
                RememberCertCheck(cacheKey);
                return CertCheckDecision.Yes;
            }

            // Any other rule result code rejects the chain.
            return CertCheckDecision.No;
        }

        /// <summary>
        /// Records an accepted check under the lock, refreshing the timestamp of an existing key or
        /// inserting the key at the front of the list.
        /// </summary>
        private void RememberCertCheck(string cacheKey)
        {
            lock (cachedCerts)
            {
                foreach (var item in this.cachedCerts)
                {
                    if (item.cacheKey.Equals(cacheKey))
                    {
                        // A refresh updates the time in place and does not move the item, so
                        // eviction order follows first insertion.
                        item.lastCheckedTimestamp = DateTime.Now;
                        return;
                    }
                }
                // Eviction happens before the insert: with 11 items the last one is removed and
                // the new one added, so the list holds at most 11 entries.
                if (this.cachedCerts.Count > 10)
                {
                    cachedCerts.RemoveLast();
                }
                this.cachedCerts.AddFirst(new CachedCertCheckItem(cacheKey, DateTime.Now));
            }
        }

        /// <summary>
        /// The list is also the lock object shared by CheckCertificate and RememberCertCheck; newer
        /// keys sit at the front.
        /// </summary>
        private LinkedList<CachedCertCheckItem> cachedCerts = new LinkedList<CachedCertCheckItem>();

        /// <summary>
        /// The timestamp is mutable so RememberCertCheck can refresh an entry without replacing it.
        /// </summary>
        private class CachedCertCheckItem
        {
            public string cacheKey;
            public DateTime lastCheckedTimestamp;

            public CachedCertCheckItem(string cacheKey, DateTime datetime)
            {
                this.cacheKey = cacheKey;
                this.lastCheckedTimestamp = datetime;
            }
        }

        /// <summary>
        /// Yes accepts silently, Exception accepts with a warning, No rejects with tray and error
        /// output, and Error marks an undecodable chain with no output.
        /// </summary>
        private enum CertCheckDecision
        {
            Yes,
            Exception,
            No,
            Error
        };
    }
}
