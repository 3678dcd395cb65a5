/*
 * Answers certificate-pinning requests from the dispatcher. Initialize loads the pinned sites, the
 * rules and the current user's root store into one static parameter set, then empties the decision
 * cache. Execute reads the end-entity and root certificates from the request XML, gets a decision
 * through CertCheckItem.Parse and writes it into the reply. Decisions sit in a static concurrent
 * cache keyed by both certificate blobs and the server name, so all instances share them and each
 * key is evaluated once until it ages out or is evicted. Only the first request for a key starts a
 * background task that logs No and Exception decisions, shows a tray message for No, and sends
 * telemetry when a telemetry rule matched.
 */
namespace PKIPinningSubsystem
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;
    using HelperLib;
    using PKISubsystem;

    public class PKIPinningSubsystemClass : ISubsystem, IDisposable
    {
        #region Private Data Members
        private const uint CERT_E_INVALID_POLICY                    = 0x800B0113U;
        private const uint CERT_E_UNTRUSTEDROOT                     = 0x800B0109U;
        private const uint S_OK                                     = 0;

        /// <summary>
        /// Indexed by the numeric value of CertCheckDecision: Yes (0) gives S_OK, Exception (1)
        /// gives S_OK, No (2) gives CERT_E_INVALID_POLICY and Error (3) gives S_OK. Only a No
        /// decision maps to a failing code, and reordering the enum would change this mapping.
        /// </summary>
        private readonly uint[] CERT_CHECK_DECISION_CODE            = { S_OK,                               S_OK,                   CERT_E_INVALID_POLICY,  S_OK };

        private IDispatcherActions DispatcherActions;
        /// <summary>
        /// Static and replaced as a whole by Initialize. Readers take one reference to it, so they
        /// never combine sites from one configuration with a certificate collection from another.
        /// </summary>
        private static PinParams PinningParameters;

        private static WerReportOptions ReportOptions               = new WerReportOptions("EMET_40_PKI");
        /// <summary>
        /// Defaults to EventLog only. Initialize overwrites it from the machine config, and the
        /// CertCheckItem constructor reads it to decide whether telemetry rules run.
        /// </summary>
        private static ReportingSettings ReportSettings             = ReportingSettings.EventLog;
        /// <summary>
        /// Shared by every instance. Values are Lazy so that, even when GetOrAdd runs its factory
        /// on two threads for the same key, only the stored Lazy builds a CertCheckItem, and the
        /// rule evaluation in its constructor runs once per key.
        /// </summary>
        private static ConcurrentDictionary<CertCheckKey, Lazy<CertCheckItem>> CachedCertItems = new ConcurrentDictionary<CertCheckKey, Lazy<CertCheckItem>>(
                    concurrencyLevel:           4,
                    capacity:                   64,
                    comparer:                   new CertCheckKey.EqualityComparer());

        private Config MachineConfig;
        private PKIConfigManager ConfigurationManager;
        private IReportingActions Reporting;

        /// <summary>
        /// Custom tray text from the machine config. When it is empty, the tray message is
        /// formatted from host, rule and site instead.
        /// </summary>
        private string TrayIconMsg;

        private class PinParams
        {
            public PinnedSiteListClass PinnedSites;
            public PinRuleListClass PinnedRules;
            public X509Certificate2Collection CertCollection;
        }

        #region "Certificate Check Cache"
        /// <summary>
        /// Identity of one check: the hex blobs of the first and last certificate of the chain,
        /// plus the server name sent with the request.
        /// </summary>
        private class CertCheckKey
        {
            public readonly string CertEndEntityBlob;
            public readonly string CertRootCABlob;
            public readonly string CAPIServerName;

            public CertCheckKey(string certEndEntityBlob, string certRootCABlob, string capiServerName)
            {
                CertEndEntityBlob = certEndEntityBlob;
                CertRootCABlob = certRootCABlob;
                CAPIServerName = capiServerName;
            }

            public class EqualityComparer : IEqualityComparer<CertCheckKey>
            {
                public bool Equals(CertCheckKey x, CertCheckKey y)
                {
                    // Compares all three parts ordinally and ignores case, so hex blobs written in
                    // upper or lower case address the same cache entry.
                    return string.Equals(x.CertEndEntityBlob, y.CertEndEntityBlob, StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(x.CertRootCABlob, y.CertRootCABlob, StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(x.CAPIServerName, y.CAPIServerName, StringComparison.OrdinalIgnoreCase);
                }

                public int GetHashCode(CertCheckKey obj)
                {
                    unchecked
                    {
                        // Null parts hash as empty strings, in line with string.Equals treating
                        // two nulls as equal. Each step multiplies by 31 and adds the next part,
                        // and unchecked lets the product wrap instead of throwing on overflow.
                        int hash = StringComparer.OrdinalIgnoreCase.GetHashCode(obj.CertEndEntityBlob ?? string.Empty);
                        hash = (hash * 31) + StringComparer.OrdinalIgnoreCase.GetHashCode(obj.CertRootCABlob ?? string.Empty);
                        hash = (hash * 31) + StringComparer.OrdinalIgnoreCase.GetHashCode(obj.CAPIServerName ?? string.Empty);
                        return hash;
                    }
                }
            }
        }

        /// <summary>
        /// Result of evaluating one key. It is built once and then read by all concurrent requests,
        /// and every field except the timestamp is fixed after construction.
        /// </summary>
        private class CertCheckItem : IComparable<CertCheckItem>
        {
            public readonly CertCheckKey CheckItemKey;
            public readonly CertCheckDecision CheckDecision;
            public readonly X509Certificate2 CertEndEntity;
            public readonly PinRule DomainRule;
            public readonly X509Certificate3 CertRootCA;
            public readonly PinnedSite PinnedSite;
            public readonly TelemetryRuleResult PkiTelemResult;
            public readonly string MatchingTLD;
            public readonly string ResolvedIP;
            
            /// <summary>
            /// Stored as ticks in a long so Parse can stamp it atomically with
            /// Interlocked.CompareExchange. DateTime.MinValue ticks mean no request has claimed the
            /// item yet.
            /// </summary>
            private long _CheckTimestamp;
            public DateTime CheckTimestamp => new DateTime(_CheckTimestamp);

            /// <summary>
            /// Sets every field to the Error outcome first, so any early return below leaves an
            /// item whose decision is Error and whose certificates may be null.
            /// </summary>
            private CertCheckItem(CertCheckKey certCheckKey)
            {
                CheckItemKey = certCheckKey;
                CheckDecision = CertCheckDecision.Error;
                _CheckTimestamp = DateTime.MinValue.Ticks;
                CertEndEntity = null;
                CertRootCA = null;
                DomainRule = null;
                PinnedSite = null;
                MatchingTLD = string.Empty;
                ResolvedIP = string.Empty;
                PkiTelemResult = TelemetryRuleResult.None;

                byte[] bin_certEndEntity = Util.HexStringToByteArray(CheckItemKey.CertEndEntityBlob);
                byte[] bin_certRootCA = Util.HexStringToByteArray(CheckItemKey.CertRootCABlob);

                // If either hex conversion returned null, the item stays Error and no certificate
                // parsing is attempted.
                if ((null == bin_certEndEntity) || (null == bin_certRootCA))
                {
                    return;
                }

                // A constructor exception is swallowed and the decision stays Error. CertEndEntity
                // may already hold a certificate if only the root failed to parse.
                try
                {
                    CertEndEntity = new X509Certificate2(bin_certEndEntity);
                    CertRootCA = new X509Certificate3(bin_certRootCA);
                }
                catch
                {
                    return;
                }

                // Telemetry rules run only when the reporting settings include the Telemetry flag.
                // Otherwise PkiTelemResult stays None and Execute sends no telemetry.
                if (ReportSettings.HasFlag(ReportingSettings.Telemetry))
                {
                    PkiTelemResult = RuleExecutive.ExecutePKITelemetryRules(bin_certEndEntity, bin_certRootCA, CheckItemKey.CAPIServerName, out MatchingTLD, out ResolvedIP);
                }                

                // Reads the static parameters once, so sites and collection come from the same set
                // even if Initialize replaces it during evaluation.
                var pinParams = PinningParameters;

                RuleResultCode execResult = RuleExecutive.ExecuteRules(CheckItemKey.CAPIServerName, CertEndEntity, CertRootCA, pinParams.PinnedSites, pinParams.CertCollection, out DomainRule, out PinnedSite);
                // Five codes count as acceptable. OK_EXCEPTION_OTHERS becomes Exception, the other
                // four (including an expired pinned rule) become Yes, and any other code becomes
                // No. Because CERT_CHECK_DECISION_CODE maps only No to a failure, an expired rule
                // never blocks.
                if ((RuleResultCode.OK_PINNED == execResult) ||
                    (RuleResultCode.OK_EXCEPTION_PUBLICKEY == execResult) ||
                    (RuleResultCode.OK_EXCEPTION_OTHERS == execResult) ||
                    (RuleResultCode.OK_NOT_FOUND == execResult) ||
                    (RuleResultCode.E_EXPIRED_PINNED_RULE_FOUND == execResult))
                {
                    if (RuleResultCode.OK_EXCEPTION_OTHERS == execResult)
                    {
                        CheckDecision = CertCheckDecision.Exception;
                    }
                    else
                    {
                        CheckDecision = CertCheckDecision.Yes;
                    }
                }
                else
                {
                    CheckDecision = CertCheckDecision.No;
                }
            }

            /// <summary>
            /// Finds or creates the item for the request's chain and reports through cachedItem
            /// whether an earlier request already claimed it. The first caller for a key stamps the
            /// item and gets false, which tells Execute to do the logging and telemetry; later
            /// callers get true.
            /// </summary>
            public static CertCheckItem Parse(XmlNode xnCertificateChain, string capiServerName, out bool cachedItem)
            {
                cachedItem = false;
                // At least two children are needed. With one child, FirstChild and LastChild are
                // the same node; with none, both are null. Either case returns null, and Execute
                // then fails the request.
                if (xnCertificateChain.FirstChild == xnCertificateChain.LastChild)
                {
                    return null;
                }

                // The first child is taken as the end-entity certificate and the last as the root;
                // any nodes between them are not read.
                string certEndEntityBlob = xnCertificateChain.FirstChild.InnerText;
                string certRootCABlob = xnCertificateChain.LastChild.InnerText;

                CertCheckKey certCheckKey = new CertCheckKey(certEndEntityBlob, certRootCABlob, capiServerName);
                CertCheckItem certCheckItem = CachedCertItems.GetOrAdd(certCheckKey, (key) => {
                    return new Lazy<CertCheckItem>(() => new CertCheckItem(key));
                }).Value;

                // Sets the timestamp to now only if it still holds MinValue, and returns the
                // previous value. Exactly one caller per item gets MinValue back, even when many
                // requests arrive together.
                long checkTimestamp = Interlocked.CompareExchange(ref certCheckItem._CheckTimestamp, DateTime.Now.Ticks, DateTime.MinValue.Ticks);
                if (checkTimestamp != DateTime.MinValue.Ticks)
                {
                    cachedItem = true;

                    // if this cached item is old, purge it from the cache
                    Lazy<CertCheckItem> itemToRemove;
                    // An entry older than CACHED_CERT_CHECK_THRESHOLD is dropped from the
                    // dictionary but still returned for this request. The next request for the key
                    // then builds a fresh item and is treated as new.
                    if (DateTime.Now - certCheckItem.CheckTimestamp > Consts.CACHED_CERT_CHECK_THRESHOLD)
                    {
                        CachedCertItems.TryRemove(certCheckKey, out itemToRemove);
                    }                    
                }
                else
                {
                    // maintain the cache at 32 items
                    if (CachedCertItems.Count > 32)
                    {
                        // With more than 32 entries, removes the item with the smallest timestamp
                        // through CompareTo. For example, adding a 33rd key evicts one entry and
                        // brings the count back to 32. Unstamped items carry MinValue ticks and so
                        // sort first.
                        CertCheckItem certItemToRemove = (from item in CachedCertItems.Values
                                                          select item.Value).Min();
                        if (null != certItemToRemove)
                        {
                            Lazy<CertCheckItem> itemToRemove;
                            CachedCertItems.TryRemove(certItemToRemove.CheckItemKey, out itemToRemove);
                        }
                    }
                }

                return certCheckItem;
            }

            /// <summary>
            /// Orders items by raw tick value, oldest first; Min in Parse uses this to pick the
            /// eviction candidate.
            /// </summary>
            public int CompareTo(CertCheckItem other)
            {
                return _CheckTimestamp.CompareTo(other._CheckTimestamp);
            }
        }
        #endregion

        /// <summary>
        /// Member order sets the numeric values that index CERT_CHECK_DECISION_CODE, and the member
        /// name becomes the reply text.
        /// </summary>
        enum CertCheckDecision
        {
            Yes,
            Exception,
            No,
            Error
        }
        #endregion

        #region Public Interfaces
       /**
        * @fn Initialize
        * @brief Initialize this instance by passing in an IDispatcherActions interface.  A reference to this
        *        will be kept and methods called on the interface as needed.
        * @param[in,out] dispatcherActions ISubsystem dispatcher actions interface (see);
        * @return True on success.
        */
        public bool Initialize(IDispatcherActions dispatcherActions=null, SubsystemInitStage stage=0)
        {
            // With a null dispatcher nothing is loaded and the call still returns true, leaving
            // PinningParameters and the cache as they were.
            DispatcherActions = dispatcherActions;

            if (null != DispatcherActions)
            {
                MachineConfig = DispatcherActions.GetMachineConfig();

                // Tray text and reporting settings are read under a lock on the config object. An
                // exception there is swallowed, and any setting not yet read keeps its earlier
                // value.
                if (null != MachineConfig) lock (MachineConfig)
                {
                    try {
                        if (null != MachineConfig) {
                            TrayIconMsg = MachineConfig.GetTrayIconMsg();
                            ReportSettings = MachineConfig.GetReportingSettings();
                        }
                    } catch (Exception) {
                    }
                }

                Reporting = DispatcherActions.GetSubsystemActions<IReportingActions>();
                if (null == Reporting)
                {
                    Diagnostics.TraceError("Failed to initialize PKIPinningSubsystemClass. Could not retrieve a reference to IReportingActions.");
                    return false;
                }

                ConfigurationManager = new PKIConfigManager(Reporting);

                // Builds a new parameter set locally and publishes it only after every part loads.
                // An early false return leaves the previous PinningParameters in use.
                var pinParams = new PinParams();
                if (!ConfigurationManager.ReadRegistryConfiguration(out pinParams.PinnedSites, out pinParams.PinnedRules))
                {
                    Diagnostics.TraceError("Failed to initialize PKIPinningSubsystemClass. Could not retrieve the pinning settings.");
                    return false;
                }
            
                // Expired rules are only logged here, at the PreWatson stage. They stay in the
                // list, and an expired pinned rule still evaluates to Yes.
                if (stage == SubsystemInitStage.PreWatson)
                {
                    foreach (PinRule rule in pinParams.PinnedRules)
                    {
                        if (rule.Expiration < DateTime.Now)
                        {
                            Reporting.LogEvent(EventLogClientSender.PKIPinningSubsystemClass, EventLogClientLevel.Information, string.Format(Strings.STR_PinnedRuleExpired, rule.Name, rule.Expiration));
                        }
                    }   
                }

                // Certificates from the current user's Root store are passed to the rule engine
                // together with the pinned sites.
                pinParams.CertCollection = CertificateStoreManager.GetCertsInStore(StoreName.Root, StoreLocation.CurrentUser);
                if (null == pinParams.CertCollection)
                {
                    Diagnostics.TraceError("Failed to initialize PKIPinningSubsystemClass. Could not retrieve the certificates from store.");
                    return false;
                }

                // Publishing the new parameters and then clearing the cache makes later checks
                // evaluate against the new configuration, instead of returning decisions made
                // under the old one.
                PinningParameters = pinParams;
                CachedCertItems.Clear();
            }

            return true;
        }

        /**
         * @fn CanHandleRequest
         * @brief Called to allow a subsystem to see if it can handle a particular message.
         * @param[in] Request The message.
         * @return RequestHandlingType
         */
        public RequestHandlingType CanHandleRequest(SubsystemMessage Request)
        {
            if (Request.Code == RequestCodes.PKIPinning)
            {
                return RequestHandlingType.AllowHandling;
            }

            return RequestHandlingType.NoHandling;
        }

        /**
         * @fn CanHandleRequest
         * @brief Called to allow a subsystem to handle subscription by a sender to all its log events.  For this subsystem this will
         *             always return AllowAll.
         * @param[in] senderProcessId The sender.
         * @param[in] seesionId The sender session id.
         * @return The RequestHandlingType.
         */
        public RequestHandlingType CanHandleRequest(uint senderProcessId, uint senderSessionId)
        {
            return RequestHandlingType.AllowAll;
        }

        /**
         * @fn Execute
         * @brief Executes this subsystem.
         * @param[in] request The request.
         * @fn True if successful.
         */
        public bool Execute(SubsystemMessage request)
        {
            // RequestBody entries are positional: [0] must be a Certificate element holding the
            // chain, optional [1] is Status with PolicyError, and optional [2] is Params with
            // ServerName and Message.
            if (request.RequestBody == null)
            {
                return false;
            }

            XmlNode xnCertificateChain = request.RequestBody[0];
            if (xnCertificateChain.Name != "Certificate")
            {
                Reporting.LogEvent(EventLogClientSender.PKIPinningSubsystemClass, EventLogClientLevel.Warning, Strings.STR_BadRequestNoCert);
                return false;
            }

            XmlNode xnStatus = (request.RequestBody.Count > 1) ? request.RequestBody[1] : null;
            XmlNode xnParams = (request.RequestBody.Count > 2) ? request.RequestBody[2] : null;
            XmlNode xnServerName = (((null != xnParams) && (xnParams.Name == "Params")) ? xnParams.SelectSingleNode("ServerName") : null);
            // A missing server name becomes the empty string. That string is part of the cache
            // key, so requests without a name share one entry per chain.
            string szServerName = (xnServerName == null) ? string.Empty : xnServerName.InnerText;

            bool cachedItem = false;
            CertCheckItem certCheckItem = CertCheckItem.Parse(xnCertificateChain, szServerName, out cachedItem);
            if (null == certCheckItem)
            {
                return false;
            }

            // Blocking applies only when a matched rule is marked as blocking. Otherwise ReplyCode
            // is S_OK whatever the decision, and the caller sees the decision only in ReplyValue.
            bool blockCert = ((null != certCheckItem.DomainRule) && certCheckItem.DomainRule.BlockingRule);

            request.ReplyValue = certCheckItem.CheckDecision.ToString();
            // Example: decision No with a blocking rule gives CERT_CHECK_DECISION_CODE[2], which
            // is CERT_E_INVALID_POLICY. Yes, Exception or Error give S_OK even with a blocking
            // rule.
            request.ReplyCode = blockCert ? CERT_CHECK_DECISION_CODE[(uint)(certCheckItem.CheckDecision)] : S_OK;

            // Cached requests return right after the reply is set, so logging, tray messages and
            // telemetry happen once per cache entry rather than once per connection.
            if (cachedItem)
            {
                // no more work to do
                return true;
            }

            // Reporting runs on a background task so the reply is not delayed. Execute returns
            // true without waiting for it, and the task keeps using the request and its XML nodes.
            Task.Factory.StartNew(() => {

                XmlNode xnMessage = (((null != xnParams) && (xnParams.Name == "Params")) ? xnParams.SelectSingleNode("Message") : null);
                // A non-empty message gets a trailing newline so it stands on its own line inside
                // the formatted event text.
                string szMessage = (xnMessage == null) ? string.Empty : xnMessage.InnerText + Environment.NewLine;

                XmlNode xnPolicyError = (((null != xnStatus) && (xnStatus.Name == "Status")) ? xnStatus.SelectSingleNode("PolicyError") : null);
                string szPolicyError = (xnPolicyError == null) ? string.Empty : xnPolicyError.InnerText;

                // Details default to STR_UNKNOWN and DateTime.MinValue, so the event text is still
                // complete when a certificate failed to parse or no rule or site matched.
                if ((certCheckItem.CheckDecision == CertCheckDecision.Exception) ||
                    (certCheckItem.CheckDecision == CertCheckDecision.No))
                {   
                    // retrieve all the interesting details
                    string hostItem = Strings.STR_UNKNOWN;
                    string pinnedRuleName = Strings.STR_UNKNOWN;
                    string pinnedSite = Strings.STR_UNKNOWN;
                    string certEndEntity_Subject = Strings.STR_UNKNOWN;
                    string certEndEntity_Issuer = Strings.STR_UNKNOWN;
                    string certEndEntity_Serial = Strings.STR_UNKNOWN;
                    string certEndEntity_Thumbprint = Strings.STR_UNKNOWN;
                    string certEndEntity_SignatureAlgorithm = Strings.STR_UNKNOWN;
                    DateTime certEndEntity_NotAfter = DateTime.MinValue;
                    DateTime certEndEntity_NotBefore = DateTime.MinValue;
                    string certEndEntity_PublicKeyBase64 = Strings.STR_UNKNOWN;
                    string certRootCA_Subject = Strings.STR_UNKNOWN;
                    string certRootCA_Issuer = Strings.STR_UNKNOWN;
                    string certRootCA_Serial = Strings.STR_UNKNOWN;
                    string certRootCA_Thumbprint = Strings.STR_UNKNOWN;
                    string certRootCA_SignatureAlgorithm = Strings.STR_UNKNOWN;
                    DateTime certRootCA_NotAfter = DateTime.MinValue;
                    DateTime certRootCA_NotBefore = DateTime.MinValue;
                    string certRootCA_PublicKeyBase64 = Strings.STR_UNKNOWN;

                    //
                    // obtain the host for the connection
                    //
                    if (null != certCheckItem.CertEndEntity)
                    {
                        // The host falls back in order: the server name from the request, the
                        // certificate's simple name, its DNS name, then the DNS name from the
                        // alternative-name extension.
                        if (!string.IsNullOrEmpty(szServerName))
                        {
                            hostItem = szServerName;
                        }
                        else if (!string.IsNullOrEmpty(certCheckItem.CertEndEntity.GetNameInfo(X509NameType.SimpleName, false)))
                        {
                            hostItem = certCheckItem.CertEndEntity.GetNameInfo(X509NameType.SimpleName, false);
                        }
                        else if (!string.IsNullOrEmpty(certCheckItem.CertEndEntity.GetNameInfo(X509NameType.DnsName, false)))
                        {
                            hostItem = certCheckItem.CertEndEntity.GetNameInfo(X509NameType.DnsName, false);
                        }
                        else
                        {
                            hostItem = certCheckItem.CertEndEntity.GetNameInfo(X509NameType.DnsFromAlternativeName, false);
                        }

                        certEndEntity_Subject = certCheckItem.CertEndEntity.Subject;
                        certEndEntity_Issuer = certCheckItem.CertEndEntity.Issuer;
                        certEndEntity_Serial = certCheckItem.CertEndEntity.SerialNumber;
                        certEndEntity_Thumbprint = certCheckItem.CertEndEntity.Thumbprint;
                        certEndEntity_SignatureAlgorithm = certCheckItem.CertEndEntity.SignatureAlgorithm.FriendlyName;
                        certEndEntity_NotAfter = certCheckItem.CertEndEntity.NotAfter;
                        certEndEntity_NotBefore = certCheckItem.CertEndEntity.NotBefore;

                        // A failure while reading the public key leaves the field at STR_UNKNOWN
                        // instead of stopping the report.
                        try
                        {
                            certEndEntity_PublicKeyBase64 = certCheckItem.CertEndEntity.GetPublicKeyString();
                        }
                        catch
                        {
                        }
                    }

                    if (null != certCheckItem.CertRootCA)
                    {
                        certRootCA_Subject = certCheckItem.CertRootCA.Subject;
                        certRootCA_Issuer = certCheckItem.CertRootCA.Issuer;
                        certRootCA_Serial = certCheckItem.CertRootCA.SerialNumber;
                        certRootCA_Thumbprint = certCheckItem.CertRootCA.Thumbprint;
                        certRootCA_SignatureAlgorithm = certCheckItem.CertRootCA.SignatureAlgorithm.FriendlyName;
                        certRootCA_NotAfter = certCheckItem.CertRootCA.NotAfter;
                        certRootCA_NotBefore = certCheckItem.CertRootCA.NotBefore;

                        try
                        {
                            certRootCA_PublicKeyBase64 = certCheckItem.CertRootCA.GetPublicKeyString();
                        }
                        catch
                        {
                        }
                    }

                    if (null != certCheckItem.DomainRule)
                    {
                        pinnedRuleName = certCheckItem.DomainRule.Name;
                    }

                    if (null != certCheckItem.PinnedSite)
                    {
                        pinnedSite = certCheckItem.PinnedSite.DomainName;
                    }

                    // A No decision logs a warning. If the sender's process and session have a
                    // tray subsystem, it also shows the configured tray text or a short formatted
                    // message.
                    if (certCheckItem.CheckDecision == CertCheckDecision.No)
                    {
                        Reporting.LogEvent(EventLogClientSender.PKIPinningSubsystemClass, EventLogClientLevel.Warning,
                            string.Format(Util.StripHtmlTags(Strings.STR_EMET_REPORTING_PKI_NO_FMT), 
                            hostItem, pinnedRuleName, pinnedSite, szMessage,
                            certEndEntity_Subject, certEndEntity_Issuer, certEndEntity_Serial, certEndEntity_Thumbprint, certEndEntity_SignatureAlgorithm, certEndEntity_NotAfter, certEndEntity_NotBefore,
                            certEndEntity_PublicKeyBase64,
                            certRootCA_Subject, certRootCA_Issuer, certRootCA_Serial, certRootCA_Thumbprint, certRootCA_SignatureAlgorithm, certRootCA_NotAfter, certRootCA_NotBefore,
                            certRootCA_PublicKeyBase64));

                        ITrayIconActions TrayIconActions = DispatcherActions.GetSubsystemActions<ITrayIconActions>(request.SenderProcessId, request.SenderSessionId);
                        if (TrayIconActions != null)
                        {
                            string trayMessage = string.Empty;
                            if (string.IsNullOrEmpty(TrayIconMsg))
                            {
                                trayMessage = (string.Format(Strings.STR_EMET_REPORTING_PKI_NO_SHORT_FMT, hostItem, pinnedRuleName, pinnedSite));
                            }
                            else
                            {
                                trayMessage = TrayIconMsg;                               
                            }

                            TrayIconActions.TrayIconDisplayMessage(trayMessage);
                        }
                    }

                    else if (certCheckItem.CheckDecision == CertCheckDecision.Exception)
                    {
                        // Exception uses the same format and arguments as No, but at Information
                        // level and without a tray message.
                        Reporting.LogEvent(EventLogClientSender.PKIPinningSubsystemClass, EventLogClientLevel.Information,
                            string.Format(Util.StripHtmlTags(Strings.STR_EMET_REPORTING_PKI_NO_FMT), 
                            hostItem, pinnedRuleName, pinnedSite, szMessage,
                            certEndEntity_Subject, certEndEntity_Issuer, certEndEntity_Serial, certEndEntity_Thumbprint, certEndEntity_SignatureAlgorithm, certEndEntity_NotAfter, certEndEntity_NotBefore,
                            certEndEntity_PublicKeyBase64,
                            certRootCA_Subject, certRootCA_Issuer, certRootCA_Serial, certRootCA_Thumbprint, certRootCA_SignatureAlgorithm, certRootCA_NotAfter, certRootCA_NotBefore,
                            certRootCA_PublicKeyBase64));
                    }
                }

                // Telemetry is sent when a telemetry rule matched, unless the client reported
                // CERT_E_UNTRUSTEDROOT as the policy error. An absent status gives an empty
                // string, which does not match that error.
                if ((certCheckItem.PkiTelemResult != TelemetryRuleResult.None) &&
                    (!szPolicyError.Equals("CERT_E_UNTRUSTEDROOT", StringComparison.OrdinalIgnoreCase)))
                {
                    ITelemetryActions telemetryActions = DispatcherActions.GetSubsystemActions<ITelemetryActions>(request.SenderProcessId, request.SenderSessionId);
                    if (telemetryActions != null)
                    {
                        // The payload is a PKI element holding Rule, Tld, copies of the request's
                        // Certificate, Status and Params nodes, and Ip. ImportNode is needed
                        // because those nodes belong to the request's document.
                        var xmlDoc = new XmlDocument();

                        var xeTelemetry = xmlDoc.CreateElement("PKI");
                        xmlDoc.AppendChild(xeTelemetry);

                        var xeRule = xmlDoc.CreateElement("Rule");
                        xeRule.InnerText = certCheckItem.PkiTelemResult.ToString();
                        xeTelemetry.AppendChild(xeRule);

                        var xeTld = xmlDoc.CreateElement("Tld");
                        xeTld.InnerText = certCheckItem.MatchingTLD;
                        xeTelemetry.AppendChild(xeTld);

                        xeTelemetry.AppendChild(xmlDoc.ImportNode(xnCertificateChain, true));
                        if (null != xnStatus) xeTelemetry.AppendChild(xmlDoc.ImportNode(xnStatus, true));
                        if (null != xnParams) xeTelemetry.AppendChild(xmlDoc.ImportNode(xnParams, true));

                        var xeResolveIp = xmlDoc.CreateElement("Ip");
                        xeResolveIp.InnerText = certCheckItem.ResolvedIP;
                        xeTelemetry.AppendChild(xeResolveIp);

                        // The root thumbprint is passed as a separate argument; it is STR_UNKNOWN
                        // when the root did not parse.
                        telemetryActions.SendPKITelemetryData(xeTelemetry, (certCheckItem.CertRootCA == null) ? Strings.STR_UNKNOWN : certCheckItem.CertRootCA.Thumbprint);
                    }
                }
            });

            return true;
        }

        /**
         * @fn Dispose
         * @brief Performs application-defined tasks associated with freeing, releasing, or
         *             resetting unmanaged resources.
         */
        public void Dispose()
        {
        }
        #endregion
    }
}
