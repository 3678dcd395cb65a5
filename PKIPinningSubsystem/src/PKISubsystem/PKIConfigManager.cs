/*
 * Stores certificate pinning settings (pin rules and the pinned sites that point at them) in the
 * registry and in XML nodes, and reads them back. On both paths rules are handled before sites,
 * because each site is saved with the ID of its rule and linked back through an ID-to-rule map
 * when read. The registry read and write share a machine-wide named mutex, so only one of them
 * runs at a time across processes. Every failure goes through LogEvent, which keeps the last
 * message in Err. MergePinnedSites is static: it folds one rule and site set into another and then
 * removes rules with the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using HelperLib;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using PKIPinningSubsystem;

namespace PKISubsystem {
    public class PKIConfigManager {
        /// <summary>
        /// May be null. LogEvent then only records the message in Err.
        /// </summary>
        private IReportingActions Logger;
        /// <summary>
        /// A named mutex is shared by every process that opens the same name, so registry reads and
        /// writes in separate processes cannot interleave. It is created unowned. Ownership belongs
        /// to the waiting thread, so each WaitOne is paired with a ReleaseMutex in a finally in the
        /// same method.
        /// </summary>
        private Mutex Mutex = new Mutex(false, "EMET_CONF_MTX");
        /// <summary>
        /// Holds the most recent message passed to LogEvent, success or error alike. It is never
        /// cleared, so callers must read it right after a failed call.
        /// </summary>
        public string Err = string.Empty;

        public PKIConfigManager(IReportingActions Logger) {
            this.Logger = Logger;
        }

        /// <summary>
        /// Err is set before the null check, so the message is kept even with no logger attached.
        /// </summary>
        public void LogEvent(EventLogClientSender Sender, EventLogClientLevel Level, string Message) { 
            Err = Message;
            if (Logger != null) {
                Logger.LogEvent(Sender, Level, Message);
            }
        }

        /// <summary>
        /// Returns an open subkey of the Pinning settings key that the caller owns and must
        /// dispose, or null after logging an error. In writable mode any missing keys are created.
        /// In read mode a missing key yields null.
        /// </summary>
        private RegistryKey OpenPinningSubKey(bool writable, string pinningSubkeyName) {
            RegistryKey ret = null;
            try {
                // The 64-bit view is named explicitly, so a 32-bit process sees the same keys as a
                // 64-bit one rather than the redirected 32-bit copy.
                using (RegistryKey LM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                    RegistryKey SubKey;
                    string path = @"Software\Microsoft\EMET\_settings_\Pinning";
                    if (writable)
                        SubKey = LM.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    else
                        SubKey = LM.OpenSubKey(path);

                    // CreateSubKey and OpenSubKey return null instead of throwing when the key
                    // cannot be opened, so null is checked here. Exceptions such as access denied
                    // go to the catch below.
                    if (SubKey == null) {
                        LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, Strings.STR_CannotAccessRegistryKey + @"Software\Microsoft\EMET\_settings_\Pinning");
                        return ret;
                    }

                    RegistryKey NewKey;
                    if (writable)
                        NewKey = SubKey.CreateSubKey(pinningSubkeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    else
                        NewKey = SubKey.OpenSubKey(pinningSubkeyName);

                    if (NewKey == null) {
                        LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, Strings.STR_CannotAccessRegistryKey + @"Software\Microsoft\EMET\_settings_\Pinning\PinRules");
                        SubKey.Close();
                        return ret;
                    }
                    ret = NewKey;
                    // The intermediate key is closed here and on the null return above. When
                    // opening throws it is left open until it is collected.
                    SubKey.Close();
                    LM.Close();
                }
            }
            catch (Exception ex) {
                LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, Strings.STR_CannotAccessRegistryKey + ex.Message);
                ret = null;
            }
            return ret;
        }

        /// <summary>
        /// Appends a PinRules element and then a PinnedSites element under DestNode. Rules get new
        /// GUID IDs, and each site's PinRuleMember holds the ID of its rule. ReadXMLConfiguration
        /// reverses this. Nothing is caught here: a site whose rule is not in Rules throws
        /// KeyNotFoundException out of the method, leaving the elements already appended in place.
        /// </summary>
        public void WriteXMLConfiguration(XmlNode DestNode, PinnedSiteListClass Sites, PinRuleListClass Rules) {
            XmlDocument Document = DestNode.OwnerDocument;
            Dictionary<PinRule, String> rule_ids = new Dictionary<PinRule, string>();

            XmlElement PinRulesNode = DestNode.OwnerDocument.CreateElement("PinRules");

            DestNode.AppendChild(PinRulesNode);

            foreach (PinRule Rule in Rules) {
                // A rule that is already a key in rule_ids is written only once. Sites referring
                // to either copy then share its ID.
                if (!rule_ids.ContainsKey(Rule)) {
                    // The "B" format wraps the GUID in braces. IDs are new on every export, so
                    // only consistency within one document matters.
                    String new_id = rule_ids[Rule] = Guid.NewGuid().ToString("B");
                    XmlElement PinRuleNode, Element;
                    PinRuleNode = Document.CreateElement("PinRule");
                    Element = Document.CreateElement("ID");
                    Element.InnerText = new_id;
                    PinRuleNode.AppendChild(Element);

                    Element = Document.CreateElement("Name");
                    Element.InnerText = Rule.Name;
                    PinRuleNode.AppendChild(Element);

                    XmlElement Certificates = Document.CreateElement("ReferencedCertificates");
                    foreach (UniqueCertificateIdentifier cert in Rule.ReferencedCertificates.TrustedCerts) {
                        XmlElement UniqueIdentifierNode = Document.CreateElement("UniqueCertificateIdentifier");
                        Element = Document.CreateElement("Issuer");
                        Element.InnerText = cert.IssuerName;
                        UniqueIdentifierNode.AppendChild(Element);

                        Element = Document.CreateElement("SerialNumber");
                        Element.InnerText = cert.SerialNumber;
                        UniqueIdentifierNode.AppendChild(Element);

                        Element = Document.CreateElement("PublicKeyHash");
                        Element.InnerText = cert.PublicKeyHash;
                        UniqueIdentifierNode.AppendChild(Element);

                        Certificates.AppendChild(UniqueIdentifierNode);
                    }
                    PinRuleNode.AppendChild(Certificates);

                    Element = Document.CreateElement("Expiration");
                    // The invariant "G" pattern does not depend on the machine's culture.
                    // ReadXMLConfiguration parses it back with the same culture.
                    Element.InnerText = Rule.Expiration.ToString("G", CultureInfo.InvariantCulture);
                    PinRuleNode.AppendChild(Element);

                    // Optional elements are left out when they hold their default (0, None, false,
                    // null). The reader uses the same defaults when an element is missing, so a
                    // round trip keeps the value.
                    if (Rule.MinKeyLength != 0) {
                        Element = Document.CreateElement("MinKeyLength");
                        Element.InnerText = Rule.MinKeyLength.ToString();
                        PinRuleNode.AppendChild(Element);
                    }

                    if (Rule.DisallowedDigests != DisallowedDigests.None) {
                        Element = Document.CreateElement("DisallowedDigests");
                        Element.InnerText = Rule.DisallowedDigests.ToString();
                        PinRuleNode.AppendChild(Element);
                    }

                    if (Rule.PublicKeyMatch == true) {
                        Element = Document.CreateElement("PublicKeyMatch");
                        Element.InnerText = Rule.PublicKeyMatch.ToString();
                        PinRuleNode.AppendChild(Element);
                    }

                    // RegionInfo.ToString returns the region name, so a rule built from "US"
                    // writes "US". The reader passes that text to the RegionInfo constructor.
                    if (Rule.AllowedCountry != null) {
                        Element = Document.CreateElement("AllowedCountry");
                        Element.InnerText = Rule.AllowedCountry.ToString();
                        PinRuleNode.AppendChild(Element);
                    }

                    PinRulesNode.AppendChild(PinRuleNode);
                }
            }

            {
                // TriggeredCount is not written to XML. Reading the XML gives every site a count
                // of 0.
                XmlElement PinnedSitesNode = Document.CreateElement("PinnedSites");
                DestNode.AppendChild(PinnedSitesNode);

                foreach (PinnedSite Site in Sites) {
                    XmlElement SiteNode, Element;
                    SiteNode = Document.CreateElement("PinnedSite");

                    Element = Document.CreateElement("Domain");
                    Element.InnerText = Site.DomainName;
                    SiteNode.AppendChild(Element);

                    Element = Document.CreateElement("PinRuleMember");
                    Element.InnerText = rule_ids[Site.PinRuleRef];
                    SiteNode.AppendChild(Element);

                    Element = Document.CreateElement("Active");
                    Element.InnerText = Site.Active.ToString();
                    SiteNode.AppendChild(Element);

                    PinnedSitesNode.AppendChild(SiteNode);
                }

            }
        }

        /// <summary>
        /// Replaces the whole registry configuration. The rules subtree is emptied and rewritten,
        /// and then the sites subtree. Returns false after logging on most failures. Keys deleted
        /// or written before the failure stay that way, so a false result can leave a partial
        /// configuration. Each rule's key name is its ID, and each site stores that ID in its
        /// PinRuleID value.
        /// </summary>
        public bool WriteRegistryConfiguration(PinnedSiteListClass Sites, PinRuleListClass Rules) {
            try {
                // Held until the finally, so a concurrent registry read or write waits until both
                // subtrees are written.
                Mutex.WaitOne();
                Dictionary<PinRule, String> rule_ids = new Dictionary<PinRule, string>();

                using (RegistryKey PinRulesKey = OpenPinningSubKey(true, "PinRules")) {
                    if (PinRulesKey == null)
                        return false;

                    try {
                        // Existing rule keys are deleted before new ones are written, so the
                        // result replaces the old rules rather than merging with them. New GUID
                        // names also mean old and new keys never collide.
                        foreach (string SubkeyName in PinRulesKey.GetSubKeyNames()) {
                            PinRulesKey.DeleteSubKeyTree(SubkeyName);
                        }
                    }
                    catch (Exception) {
                        LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, Strings.STR_CANNOT_DELETE_PREVIOUS_SETTINGS);
                        return false;
                    }

                    foreach (PinRule Rule in Rules) {
                        // Equal rules get one key and one ID. Later occurrences are skipped.
                        if (rule_ids.ContainsKey(Rule) == false) {
                            Guid guid = Guid.NewGuid();
                            String new_id = guid.ToString("B");
                            rule_ids[Rule] = new_id;
                            try {
                                using (RegistryKey RuleKey = PinRulesKey.CreateSubKey(new_id)) {
                                    if (RuleKey == null) {
                                        LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, Strings.STR_CannotCreateRegistryKey + @"Software\Microsoft\EMET\_settings_\Pinning\PinRules\" + new_id);
                                        return false;
                                    }
                                    try {
                                        RuleKey.SetValue("Name", Rule.Name, RegistryValueKind.String);
                                        // Stored as a multi-string. ReadRegistryConfiguration
                                        // checks for that kind and casts it back to string[].
                                        RuleKey.SetValue("RootCerts", Rule.ReferencedCertificates.ToStringArray(), RegistryValueKind.MultiString);
                                        RuleKey.SetValue("Expiration", Rule.Expiration.ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);
                                        // Optional values are written only when not at their
                                        // default. The reader treats a missing value as that
                                        // default. The enum and the flag are stored as 32-bit
                                        // DWORDs.
                                        if (Rule.MinKeyLength != 0)
                                            RuleKey.SetValue("MinKeyLength", Rule.MinKeyLength, RegistryValueKind.DWord);
                                        if (Rule.DisallowedDigests != DisallowedDigests.None)
                                            RuleKey.SetValue("DisallowedDigests", Rule.DisallowedDigests, RegistryValueKind.DWord);
                                        if (Rule.PublicKeyMatch == true)
                                            RuleKey.SetValue("PublicKeyMatch", Rule.PublicKeyMatch ? 1 : 0, RegistryValueKind.DWord);
                                        if (Rule.AllowedCountry != null)
                                            RuleKey.SetValue("AllowedCountry", Rule.AllowedCountry.ToString(), RegistryValueKind.String);
                                    }
                                    catch (Exception) {
                                        LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, Strings.STR_CannotCreateRegistryValue);
                                        return false;
                                    }
                                }
                            }
                            catch (Exception ex) {
                                // Only these exception types end the write. Any other exception is
                                // ignored: the loop moves on to the next rule, and the ID already
                                // added to rule_ids stays there.
                                if (ex is ArgumentNullException || ex is System.Security.SecurityException || ex is System.UnauthorizedAccessException || ex is System.IO.IOException) {
                                    LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, Strings.STR_CannotAccessRegistryKey);
                                    return false;
                                }
                            }
                        }
                    }
                }


                // Sites come after rules because each needs its rule's ID from rule_ids.
                using (RegistryKey PinnedSitesKey = OpenPinningSubKey(true, "PinnedSites")) {
                    if (PinnedSitesKey == null)
                        return false;
                    try {
                        foreach (string SubkeyName in PinnedSitesKey.GetSubKeyNames()) {
                            PinnedSitesKey.DeleteSubKeyTree(SubkeyName);
                        }
                    }
                    catch (Exception) {
                        LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, Strings.STR_CANNOT_DELETE_PREVIOUS_SETTINGS);
                        return false;
                    }

                    foreach (PinnedSite Site in Sites) {
                        try {
                            // This lookup throws KeyNotFoundException when a site's rule is not in
                            // Rules. The catch below logs it and the method returns false. Each
                            // rule is found by PinRule's value equality.
                            string rule_id = rule_ids[Site.PinRuleRef];
                            // Each site gets its own new GUID key name. It is linked to its rule
                            // only through the PinRuleID value.
                            using (RegistryKey SiteKey = PinnedSitesKey.CreateSubKey(Guid.NewGuid().ToString("B"))) {
                                if (SiteKey == null) {
                                    LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, Strings.STR_CannotCreateRegistryKey + @"Software\Microsoft\EMET\_settings_\Pinning\PinnedSites\" + rule_id);
                                    return false;
                                }
                                try {
                                    SiteKey.SetValue("DomainName", Site.DomainName, RegistryValueKind.String);
                                    // The bool is stored as a DWORD, true as 1 and false as 0. The
                                    // reader treats any nonzero value as true.
                                    SiteKey.SetValue("Active", Site.Active, RegistryValueKind.DWord);
                                    SiteKey.SetValue("PinRuleID", rule_id, RegistryValueKind.String);
                                    // TriggeredCount is kept in the registry so it survives a save
                                    // and load, unlike in XML.
                                    SiteKey.SetValue("TriggeredCount", Site.TriggeredCount, RegistryValueKind.DWord);
                                }
                                catch (Exception) {
                                    LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, Strings.STR_CannotCreateRegistryValue);
                                    return false;
                                }
                            }
                        }
                        catch (Exception ex) {
                            LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, Strings.STR_CannotAccessRegistryKey
                                        + "\n" + ex.ToString());
                            return false;
                        }
                    }
                }
            }
            finally {
                Mutex.ReleaseMutex();
            }
            return true;
        }

        /// <summary>
        /// Builds new lists from the PinRules and PinnedSites children of PinningNode. The out
        /// lists are assigned first, so on a false return they hold whatever had been parsed up to
        /// that point. A malformed rule or a site that points at an unknown rule ID ends the read
        /// with false. A malformed site is skipped with a warning.
        /// </summary>
        public bool ReadXMLConfiguration(XmlNode PinningNode, out PinnedSiteListClass Sites, out PinRuleListClass Rules) {
            Sites = new PinnedSiteListClass();
            Rules = new PinRuleListClass();
            // Keyed by the parsed Guid, so IDs that differ only in text format or letter case
            // still match. If two rules share an ID, the map keeps the later one, but both are
            // added to Rules.
            Dictionary<Guid, PinRule> rule_ids = new Dictionary<Guid, PinRule>();

            foreach (XmlNode PinRuleNode in PinningNode.SelectNodes("PinRules/PinRule")) {
                try {
                    // A missing child element makes the indexer return null. The
                    // NullReferenceException is caught below and ends the read with false, as bad
                    // GUID or date text does.
                    Guid PinRuleId = new Guid(PinRuleNode["ID"].InnerText);
                    string PinRuleName = PinRuleNode["Name"].InnerText;

                    List<string> Referenced = new List<string>();
                    // Certificates are flattened in groups of three strings (Issuer, SerialNumber,
                    // PublicKeyHash) before being passed to TrustedCertificateList.
                    foreach (XmlNode UniqueNode in PinRuleNode["ReferencedCertificates"].SelectNodes("UniqueCertificateIdentifier")) { 
                        Referenced.Add(UniqueNode["Issuer"].InnerText);
                        Referenced.Add(UniqueNode["SerialNumber"].InnerText);
                        Referenced.Add(UniqueNode["PublicKeyHash"].InnerText);
                    }

                    var ReferencedCertificates = new TrustedCertificateList(Referenced.ToArray());
                    DateTime Expiration = DateTime.Parse(PinRuleNode["Expiration"].InnerText, CultureInfo.InvariantCulture);
                    // Missing optional elements get the same defaults the writer leaves out: 0,
                    // None, null and false.
                    int MinKeyLength = PinRuleNode["MinKeyLength"] == null ? 0 : Int32.Parse(PinRuleNode["MinKeyLength"].InnerText);
                    DisallowedDigests DisallowedDigests = PinRuleNode["DisallowedDigests"] == null ? DisallowedDigests.None : (DisallowedDigests)Enum.Parse(typeof(DisallowedDigests), PinRuleNode["DisallowedDigests"].InnerText);
                    RegionInfo AllowedCountry = PinRuleNode["AllowedCountry"] == null ? null : new RegionInfo(PinRuleNode["AllowedCountry"].InnerText);
                    bool PublicKeyMatch = false;
                    
                    if(PinRuleNode["PublicKeyMatch"] != null)
                        PublicKeyMatch = Boolean.Parse(PinRuleNode["PublicKeyMatch"].InnerText);

                    PinRule Rule = new PinRule(PinRuleName, ReferencedCertificates, Expiration, MinKeyLength, DisallowedDigests, AllowedCountry, PublicKeyMatch);
                    Rules.Add(Rule);
                    rule_ids[PinRuleId] = Rule;
                }
                catch (Exception) {
                    LogEvent(EventLogClientSender.Configuration, EventLogClientLevel.Error, Strings.STR_ParsingXML);
                    return false;
                }
            }

            // Sites are read in a second pass so every rule ID in the document is already in
            // rule_ids.
            foreach (XmlNode PinnedSiteNode in PinningNode.SelectNodes("PinnedSites/PinnedSite")) {
                string DomainName;
                bool Active;
                Guid RuleRefID;
                try {
                    DomainName = PinnedSiteNode["Domain"].InnerText;
                    Active = Boolean.Parse(PinnedSiteNode["Active"].InnerText);
                    RuleRefID = new Guid(PinnedSiteNode["PinRuleMember"].InnerText);
                }
                catch (Exception ex) {
                    // Only this site is dropped when its Domain, Active or PinRuleMember text
                    // cannot be read or parsed.
                    LogEvent(EventLogClientSender.Service, EventLogClientLevel.Warning, Strings.STR_ParsingXMLSkippingPinnedSite + "\n" + ex.ToString());
                    continue;
                }
                try {
                    PinRule RuleRef = rule_ids[RuleRefID];
                    // XML carries no trigger count, so each imported site starts at 0.
                    PinnedSite PinnedSite = new PinnedSite(DomainName, Active, 0, RuleRef);
                    Sites.Add(PinnedSite);
                }
                catch (Exception) {
                    // A reference to an unknown rule ends the whole read with false, unlike the
                    // registry reader, which skips the site.
                    LogEvent(EventLogClientSender.Service, EventLogClientLevel.Warning, Strings.STR_FoundPinnedSiteReferencingNonExistantPinRule + " " + RuleRefID.ToString("B"));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the PinRules and PinnedSites subtrees under the mutex. A rule or site whose values
        /// are missing, of the wrong kind or unparsable is logged and skipped, as is a site whose
        /// PinRuleID names no loaded rule. Returns false when a subtree key cannot be opened or
        /// enumerated, or when building a rule fails outside its value checks.
        /// </summary>
        public bool ReadRegistryConfiguration(out PinnedSiteListClass Sites, out PinRuleListClass Rules) {
            try {
                Mutex.WaitOne();
                Dictionary<string, PinRule> rule_ids = new Dictionary<string, PinRule>();
                Sites = new PinnedSiteListClass();
                Rules = new PinRuleListClass();

                try {
                    using (RegistryKey PinRulesKey = OpenPinningSubKey(false, "PinRules")) {
                        if (PinRulesKey == null)
                            return false;

                        // The subkey name is the ID that sites store in PinRuleID, so it becomes
                        // the key of rule_ids.
                        foreach (string PinRuleID in PinRulesKey.GetSubKeyNames()) {
                            using (RegistryKey PinRuleKey = PinRulesKey.OpenSubKey(PinRuleID)) {
                                try {
                                    string PinRuleName;
                                    string[] Referenced;
                                    DateTime Expiration;
                                    int MinKeyLength;
                                    DisallowedDigests DisallowedDigests;
                                    RegionInfo AllowedCountry;
                                    bool PublicKeyMatch = false;

                                    try {
                                        // GetValueKind throws IOException when the value is
                                        // absent. For the required values Name, RootCerts and
                                        // Expiration, the outer catch turns that into a
                                        // damaged-rule warning and a skip. A value of the wrong
                                        // kind is logged and skipped here. Each continue still
                                        // disposes PinRuleKey through the using.
                                        if (PinRuleKey.GetValueKind("Name") != RegistryValueKind.String) {
                                            LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, String.Format(Strings.STR_InvalidPinRuleType, "Name"));
                                            continue;
                                        }
                                        PinRuleName = (string)PinRuleKey.GetValue("Name");

                                        if (PinRuleKey.GetValueKind("RootCerts") != RegistryValueKind.MultiString) {
                                            LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, String.Format(Strings.STR_InvalidPinRuleType, "RootCerts"));
                                            continue;
                                        }
                                        Referenced = (string[])PinRuleKey.GetValue("RootCerts");

                                        if (PinRuleKey.GetValueKind("Expiration") != RegistryValueKind.String) {
                                            LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, String.Format(Strings.STR_InvalidPinRuleType, "Expiration"));
                                            continue;
                                        }
                                        Expiration = DateTime.Parse((string)PinRuleKey.GetValue("Expiration"), CultureInfo.InvariantCulture);
                                        // For optional values an IOException means the value is
                                        // absent, so the default is used instead of dropping the
                                        // rule.
                                        try {
                                            if (PinRuleKey.GetValueKind("MinKeyLength") != RegistryValueKind.DWord) {
                                                LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, String.Format(Strings.STR_InvalidPinRuleType, "MinKeyLength"));
                                                continue;
                                            }
                                            MinKeyLength = (int)PinRuleKey.GetValue("MinKeyLength");
                                        }
                                        catch (IOException) {
                                            MinKeyLength = 0;
                                        }

                                        try {
                                            if (PinRuleKey.GetValueKind("DisallowedDigests") != RegistryValueKind.DWord) {
                                                LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, String.Format(Strings.STR_InvalidPinRuleType, "DisallowedDigests"));
                                                continue;
                                            }
                                            int DigestVal = (int)PinRuleKey.GetValue("DisallowedDigests");
                                            DisallowedDigests = (DisallowedDigests)Enum.ToObject(typeof(DisallowedDigests), DigestVal);
                                        }
                                        catch (IOException) {
                                            DisallowedDigests = DisallowedDigests.None;
                                        }

                                        try {
                                            if (PinRuleKey.GetValueKind("PublicKeyMatch") != RegistryValueKind.DWord) {
                                                LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, String.Format(Strings.STR_InvalidPinRuleType, "PublicKeyMatch"));
                                                continue;
                                            }
                                            int PublicKeyMatchVal = (int)PinRuleKey.GetValue("PublicKeyMatch");
                                            // PublicKeyMatch has no catch assignment because its
                                            // initializer already sets false for a missing value.
                                            PublicKeyMatch = PublicKeyMatchVal != 0 ? true : false;
                                        }
                                        catch (IOException) {
                                        }

                                        try {
                                            if (PinRuleKey.GetValueKind("AllowedCountry") != RegistryValueKind.String) {
                                                LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, String.Format(Strings.STR_InvalidPinRuleType, "AllowedCountry"));
                                                continue;
                                            }
                                            string AllowedCountryName = (string)PinRuleKey.GetValue("AllowedCountry");
                                            // Only two-letter region codes are taken here. Longer
                                            // names are rejected before they reach the RegionInfo
                                            // constructor.
                                            if (AllowedCountryName.Length != 2) {
                                                LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, String.Format(Strings.STR_InvalidPinRuleValue, "AllowedCountry"));
                                                continue;
                                            }
                                            AllowedCountry = new RegionInfo(AllowedCountryName);
                                        }
                                        catch (IOException) {
                                            AllowedCountry = null;
                                        }
                                    }
                                    catch (Exception ex) {
                                        LogEvent(EventLogClientSender.Service, EventLogClientLevel.Warning, Strings.STR_FoundDamagedPinRule + "\n" + ex.ToString());
                                        continue;
                                    }

                                    PinRule Rule = new PinRule(PinRuleName, new TrustedCertificateList(Referenced), Expiration, MinKeyLength, DisallowedDigests, AllowedCountry, PublicKeyMatch);
                                    Rules.Add(Rule);
                                    rule_ids[PinRuleID] = Rule;
                                }
                                catch (Exception ex) {
                                    LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, Strings.STR_CannotAccessRegistryKey + ex.Message);
                                    return false;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    // Reached when the rules subtree cannot be enumerated. No sites are read in
                    // that case.
                    LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, Strings.STR_CannotAccessRegistryKey + ex.Message);
                    return false;
                }

                using (RegistryKey PinnedSitesKey = OpenPinningSubKey(false, "PinnedSites")) {
                    if (PinnedSitesKey == null)
                        return false;

                    foreach (string PinnedSiteName in PinnedSitesKey.GetSubKeyNames()) {
                        try {
                            // OpenSubKey returns null if the key is gone. The first GetValueKind
                            // then throws inside the try below, and the site is skipped as
                            // damaged.
                            RegistryKey PinnedSiteKey = PinnedSitesKey.OpenSubKey(PinnedSiteName);
                            String DomainName;
                            bool Active;
                            string RuleRefID;
                            int TriggeredCount;
                            using (PinnedSiteKey) {
                                try {
                                    if (PinnedSiteKey.GetValueKind("DomainName") != RegistryValueKind.String) {
                                        LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, String.Format(Strings.STR_InvalidPinRuleType, "DomainName"));
                                        continue;
                                    }
                                    DomainName = (string)PinnedSiteKey.GetValue("DomainName");

                                    if (PinnedSiteKey.GetValueKind("Active") != RegistryValueKind.DWord) {
                                        LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, String.Format(Strings.STR_InvalidPinRuleType, "Active"));
                                        continue;
                                    }
                                    // The site values must all be present and of the right kind.
                                    // Any that is missing throws IOException into the catch below,
                                    // and the site is skipped.
                                    Active = (((int)PinnedSiteKey.GetValue("Active")) != 0);

                                    if (PinnedSiteKey.GetValueKind("PinRuleID") != RegistryValueKind.String) {
                                        LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, String.Format(Strings.STR_InvalidPinRuleType, "PinRuleID"));
                                        continue;
                                    }
                                    RuleRefID = (string)PinnedSiteKey.GetValue("PinRuleID");

                                    if (PinnedSiteKey.GetValueKind("TriggeredCount") != RegistryValueKind.DWord) {
                                        LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, String.Format(Strings.STR_InvalidPinRuleType, "TriggeredCount"));
                                        continue;
                                    }
                                    TriggeredCount = (int)PinnedSiteKey.GetValue("TriggeredCount");
                                }
                                catch (Exception ex) {
                                    LogEvent(EventLogClientSender.Service, EventLogClientLevel.Warning, Strings.STR_FoundDamagedPinnedSite + ex.Message);
                                    continue;
                                }
                            }
                            try {
                                // Exact string match between the stored PinRuleID and a rule's
                                // subkey name. For example, an ID whose rule key was skipped as
                                // damaged finds nothing, and the site is dropped with a warning.
                                PinRule RuleRef = rule_ids[RuleRefID];
                                PinnedSite Site = new PinnedSite(DomainName, Active, TriggeredCount, RuleRef);
                                Sites.Add(Site);
                            }
                            catch (Exception) {
                                LogEvent(EventLogClientSender.Service, EventLogClientLevel.Warning, Strings.STR_FoundPinnedSiteReferencingNonExistantPinRule);
                                continue;
                            }
                        }
                        catch (System.Security.SecurityException sex) {
                            LogEvent(EventLogClientSender.Service, EventLogClientLevel.Warning, Strings.STR_CannotAccessRegistryKey + sex.Message);
                            continue;
                        }
                    }
                }
            }
            finally {
                Mutex.ReleaseMutex();
            }
            return true;
        }

        /// <summary>
        /// Writing empty lists deletes every rule and every site key under the Pinning key. It
        /// creates the PinRules and PinnedSites keys if they are missing. Any exception becomes
        /// false.
        /// </summary>
        public bool DeleteAllSites() {
            try {
                return WriteRegistryConfiguration(new PinnedSiteListClass(), new PinRuleListClass());
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Merges the source rules and sites into the destination lists in place. Source rules go
        /// to the front of DestRules. A source site equal to a destination site updates it through
        /// Assign; other source sites are appended. Rules whose names match without regard to case
        /// are then collapsed to one, and their sites are repointed to the survivor.
        /// </summary>
        public static void MergePinnedSites(PinnedSiteListClass SourceSites, PinRuleListClass SourceRules, PinnedSiteListClass DestSites, PinRuleListClass DestRules) {
            foreach (PinRule srcRule in SourceRules) {
                // Each insert goes at index 0, so source rules end up reversed and ahead of
                // existing ones. Source [A, B] with destination [C] gives [B, A, C].
                DestRules.Insert(0, srcRule);
            }
            foreach (PinnedSite srcSite in SourceSites) {
                PinnedSite dstSite = DestSites.Find( x => x.Equals(srcSite) );
                if (dstSite != null) {
                    dstSite.Assign(srcSite);
                }
                else {
                    // The source site object itself is added, not a copy, so both lists then share
                    // it.
                    DestSites.Add(srcSite);
                }
            }

            PinRule DupRule = null;
            // Repeats until a full pass over DestRules finds no duplicate name. Each pass removes
            // one duplicate.
            do {
                DupRule = null;
                foreach (PinRule Rule in DestRules) {
                    // The earliest rule in the list that has a duplicate survives, and Find
                    // returns a later rule with the same name. With [B "x", C "X"], C is removed
                    // and its sites move to B, so source rules win over destination rules of the
                    // same name.
                    DupRule = DestRules.Find(x => object.ReferenceEquals(x, Rule) == false && String.Compare(x.Name, Rule.Name, true) == 0);
                    if (DupRule != null) {
                        foreach (PinnedSite RefSite in DestSites.FindAll(x => object.ReferenceEquals(x.PinRuleRef, DupRule))) {
                            RefSite.PinRuleRef = Rule;
                        }
                        DestRules.RemoveByRef(DupRule);
                        // The break ends the foreach because DestRules was just changed. The outer
                        // loop then starts a new pass.
                        break;
                    }
                }
            } while (DupRule != null);
        }

    }
}
