/*
 * Stores certificate pinning configuration, a list of pin rules and a list of pinned sites that
 * each reference one rule, and moves it between in-memory lists, an XML node and subkeys of a
 * Pinning key under HKLM in the 64-bit registry view. Both writers give each distinct rule a new
 * braced GUID and store the rules before the sites, so each site can record its rule's GUID. Both
 * readers first load the rules into a map keyed by that ID, then resolve each site's reference
 * through it. Registry reads and writes hold a named mutex for their whole run and open keys
 * through OpenPinningSubKey. Most failures are logged through LogEvent, which also keeps the last
 * message in Err, and are reported as a false return.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Win32;
using System.Threading;
using HelperLib;
using System.Globalization;
using PKISubsystem;

namespace PKIPinningSubsystem
{
    /// <summary>
    /// Holds no configuration itself: the rule and site lists go in and out as arguments, and the
    /// only state kept between calls is the logger, the mutex handle and Err.
    /// </summary>
    public class PKIConfigManager
    {

        /// <summary>
        /// May be null; LogEvent then only updates Err.
        /// </summary>
        private IReportingActions Logger = null;
        /// <summary>
        /// Named mutex, so every instance and any other code opening the same name wait on one
        /// lock; it is created unowned and is taken only by the WaitOne calls in the registry read
        /// and write methods.
        /// </summary>
        private Mutex Mutex = new Mutex(false, "EMET_CONF_MTX");

        /// <summary>
        /// Written only by LogEvent in this class, so it holds the most recent logged message,
        /// including warnings that did not stop an operation; nothing here resets it.
        /// </summary>
        public string Err = String.Empty;

        public PKIConfigManager(IReportingActions Logger)
        {
            this.Logger = Logger;
        }

        /// <summary>
        /// Every failure path in this class reports through here, so the message lands in Err even
        /// when no logger was supplied.
        /// </summary>
        public void LogEvent(EventLogClientSender Sender, EventLogClientLevel Level, string Message)
        {
            Err = Message; /* support GUI error reporting */

            if (Logger != null)
            {
                Logger.LogEvent(Sender, Level, Message);
            }
        }

        /// <summary>
        /// Returns the named child of the Pinning key. It returns null, after logging a warning,
        /// when either level cannot be opened or created or when any exception is thrown. A
        /// non-null key belongs to the caller, which must dispose it; the callers here wrap it in
        /// using.
        /// </summary>
        private RegistryKey OpenPinningSubKey(bool writable, string pinningSubkeyName)
        {
            RegistryKey subKey = null;

            try
            {
                // The 64-bit view is requested explicitly, so a 32-bit process reads and writes
                // the same keys as a 64-bit one instead of the redirected WOW6432Node copy.
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    string keyname = @"Software\Microsoft\EMET\_settings_\Pinning";
                    RegistryKey pinningKey;
                    // Writers create any missing level with read/write access to the subtree.
                    // Readers only open, so on a machine that has never been written the read path
                    // returns null rather than creating keys.
                    if (writable)
                    {
                        pinningKey = root.CreateSubKey(keyname,
                                                        RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                    else
                    {
                        pinningKey = root.OpenSubKey(keyname);
                    }

                    // Reached on the read path when the key is absent, or if CreateSubKey returns
                    // null; on this return the using block closes root.
                    if (pinningKey == null)
                    {
                        LogEvent(EventLogClientSender.PKISvc,
                                 EventLogClientLevel.Warning,
                                 Strings.STR_CannotAccessRegistryKey + @"Software\Microsoft\EMET\_settings_\Pinning");

                        return subKey;
                    }

                    RegistryKey sitesKey;
                    if (writable)
                    {
                        sitesKey = pinningKey.CreateSubKey(pinningSubkeyName,
                                                            RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                    else
                    {
                        sitesKey = pinningKey.OpenSubKey(pinningSubkeyName);
                    }

                    // Same check one level down: for example, a Pinning key that exists with no
                    // PinRules child gives null for a read of PinRules.
                    if (sitesKey == null)
                    {
                        LogEvent(EventLogClientSender.PKISvc,
                                 EventLogClientLevel.Warning,
                                 Strings.STR_CannotAccessRegistryKey + @"Software\Microsoft\EMET\_settings_\Pinning\" + pinningSubkeyName);

                        pinningKey.Close();
                        return subKey;
                    }

                    // Only the returned key stays open. The intermediate pinningKey is closed
                    // here and on the null return above.
                    subKey = sitesKey;
                    pinningKey.Close();
                    root.Close();
                }
            }
            catch (Exception e)
            {
                // Security, access and I/O errors from any of the opens end up here and become a
                // null return, so callers only need the null check.
                LogEvent(EventLogClientSender.PKISvc,
                         EventLogClientLevel.Warning,
                         Strings.STR_CannotAccessRegistryKey + e.Message);

                subKey = null;
            }

            return subKey;
        }

        #region XML_Configuration_Instructions

        /// <summary>
        /// Appends a PinRules element and then a PinnedSites element under DestNode, with each site
        /// naming its rule by an ID generated here. The IDs are new GUIDs on every call, so two
        /// exports of the same lists differ in their IDs. Nothing is caught: a site whose rule is
        /// not in Rules throws out of this method after the rules section has already been
        /// appended.
        /// </summary>
        public void WriteXMLConfiguration(XmlNode DestNode, PinnedSiteListClass Sites, PinRuleListClass Rules)
        {
            // All elements are created by the node's owner document, since AppendChild rejects
            // nodes that belong to another document.
            XmlDocument d = DestNode.OwnerDocument;
            Dictionary<PinRule, string> dict = new Dictionary<PinRule, string>();

            /*
             * PinRulse are instantiated only once, and Sites can
             * point to the same PinRule. Two references to the same
             * object and two distinct copies of the same object, with
             * the same values, get the same ID
             */

            XmlElement Rs = DestNode.OwnerDocument.CreateElement("PinRules");
            // ReadXMLConfiguration selects the two sections by path, so their element names matter
            // to it but their order does not.
            DestNode.AppendChild(Rs);

            foreach (PinRule Rule in Rules)
            {
                // The dictionary uses the PinRule's own equality. A rule that appears twice in
                // Rules, or an equal copy of it, is written once, and every site that references
                // either maps to the same ID.
                if (dict.ContainsKey(Rule) == false)
                {
                    // The "B" format wraps the GUID in braces; the reader's new Guid(string)
                    // accepts that form.
                    string ID = dict[Rule] = Guid.NewGuid().ToString("B");

                    XmlElement R = d.CreateElement("PinRule");
                    XmlElement Tmp = d.CreateElement("ID");
                    Tmp.InnerText = ID;
                    R.AppendChild(Tmp);

                    Tmp = d.CreateElement("Name");
                    Tmp.InnerText = Rule.Name;
                    R.AppendChild(Tmp);

                    XmlElement RefCerts = d.CreateElement("ReferencedCertificates");
                    // Each certificate becomes three child elements. The reader flattens them back
                    // into one string array of issuer, serial and hash, in that order for each
                    // certificate.
                    foreach (UniqueCertificateIdentifier UCID in Rule.ReferencedCertificates.TrustedCerts)
                    {
                        XmlElement UCI = d.CreateElement("UniqueCertificateIdentifier");

                        Tmp = d.CreateElement("Issuer");
                        Tmp.InnerText = UCID.IssuerName;
                        UCI.AppendChild(Tmp);

                        Tmp = d.CreateElement("SerialNumber");
                        Tmp.InnerText = UCID.SerialNumber;
                        UCI.AppendChild(Tmp);

                        Tmp = d.CreateElement("PublicKeyHash");
                        Tmp.InnerText = UCID.PublicKeyHash;
                        UCI.AppendChild(Tmp);

                        RefCerts.AppendChild(UCI);
                    }

                    R.AppendChild(RefCerts);

                    Tmp = d.CreateElement("Expiration");
                    // Invariant "G" formatting gives culture-independent month/day/year text with
                    // seconds, which DateTime.Parse with the invariant culture reads back;
                    // fractions of a second are not kept.
                    Tmp.InnerText = Rule.Expiration.ToString("G", CultureInfo.InvariantCulture);
                    R.AppendChild(Tmp);

                    // This element and the optional ones after it are written only when they
                    // differ from the defaults the reader assumes for an absent element: 0, None,
                    // false, false and null.
                    if (Rule.MinKeyLength != 0)
                    {
                        Tmp = d.CreateElement("MinKeyLength");
                        Tmp.InnerText = Rule.MinKeyLength.ToString();
                        R.AppendChild(Tmp);
                    }

                    if (Rule.DisallowedDigests != DisallowedDigests.None)
                    {
                        Tmp = d.CreateElement("DisallowedDigests");
                        Tmp.InnerText = Rule.DisallowedDigests.ToString();
                        R.AppendChild(Tmp);
                    }

                    // bool.ToString writes "True", which bool.Parse on the read side accepts.
                    if (Rule.PublicKeyMatch)
                    {
                        Tmp = d.CreateElement("PublicKeyMatch");
                        Tmp.InnerText = Rule.PublicKeyMatch.ToString();
                        R.AppendChild(Tmp);
                    }

                    if (Rule.BlockingRule)
                    {
                        Tmp = d.CreateElement("BlockingRule");
                        Tmp.InnerText = Rule.BlockingRule.ToString();
                        R.AppendChild(Tmp);
                    }

                    // RegionInfo.ToString returns the region's Name, which the reader passes back
                    // to the RegionInfo constructor.
                    if (Rule.AllowedCountry != null)
                    {
                        Tmp = d.CreateElement("AllowedCountry");
                        Tmp.InnerText = Rule.AllowedCountry.ToString();
                        R.AppendChild(Tmp);
                    }

                    Rs.AppendChild(R);
                }
            }

            XmlElement PS = DestNode.OwnerDocument.CreateElement("PinnedSites");
            DestNode.AppendChild(PS);

            // Sites are written in list order. If a site's rule lookup fails, that site's element
            // is never attached, but the sites before it stay in PS.
            foreach (PinnedSite S in Sites)
            {
                XmlElement P = d.CreateElement("PinnedSite");

                XmlElement Tmp = d.CreateElement("Domain");
                Tmp.InnerText = S.DomainName;
                P.AppendChild(Tmp);

                Tmp = d.CreateElement("PinRuleMember");
                // Uses the same dictionary equality as the rule loop, so an equal copy of a listed
                // rule also resolves; a rule absent from Rules throws KeyNotFoundException.
                Tmp.InnerText = dict[S.PinRuleRef];
                P.AppendChild(Tmp);

                Tmp = d.CreateElement("Active");
                Tmp.InnerText = S.Active.ToString();
                P.AppendChild(Tmp);

                // TriggeredCount is not written, and the XML reader sets it to 0.
                PS.AppendChild(P);
            }
            return;
        }

        #endregion XML_Configuration_Instructions

        #region Registry_Configuration_Instructions

        /// <summary>
        /// Replaces the whole registry configuration. It empties PinRules and writes every distinct
        /// rule under a new GUID subkey, then empties PinnedSites and writes every site with that
        /// GUID as its PinRuleID. It returns false at the first failure without restoring anything
        /// already deleted or written, so a false return can leave the rules replaced and the sites
        /// missing or partial.
        /// </summary>
        public bool WriteRegistryConfiguration(PinnedSiteListClass Sites, PinRuleListClass Rules)
        {
            try
            {
                // Taken inside the try so the finally releases it on every return path below.
                // ReadRegistryConfiguration waits on the same name, so it cannot run between this
                // method's delete and write steps.
                Mutex.WaitOne();

                // Maps each distinct rule to the GUID used as its subkey name. The site phase
                // reads this map, which is why all rules must be written first.
                Dictionary<PinRule, string> rulesIdDict = new Dictionary<PinRule, string>();
                string rulesId;

                using (RegistryKey pinRulesKey = OpenPinningSubKey(true, "PinRules"))
                {
                    if (pinRulesKey == null)
                    {
                        return false;
                    }

                    try
                    {
                        // Every write uses fresh GUIDs, so old rule subkeys would otherwise stay
                        // beside the new ones and be read back as extra rules.
                        foreach (string child in pinRulesKey.GetSubKeyNames())
                        {
                            pinRulesKey.DeleteSubKeyTree(child);
                        }
                    }
                    catch (Exception)
                    {
                        LogEvent(EventLogClientSender.PKISvc,
                                 EventLogClientLevel.Warning,
                                 Strings.STR_CANNOT_DELETE_PREVIOUS_SETTINGS);
                        return false;
                    }

                    foreach (PinRule Rule in Rules)
                    {
                        // Same deduplication as the XML writer: an equal rule seen again keeps the
                        // first GUID and gets no second subkey.
                        if (rulesIdDict.ContainsKey(Rule) == false)
                        {
                            rulesId = Guid.NewGuid().ToString("B");

                            rulesIdDict[Rule] = rulesId;

                            try
                            {
                                using (RegistryKey ruleKey = pinRulesKey.CreateSubKey(rulesId))
                                {
                                    // A null subkey stops the whole write; by this point the
                                    // rule's GUID is already recorded in rulesIdDict.
                                    if (ruleKey == null)
                                    {
                                        LogEvent(EventLogClientSender.PKISvc,
                                                 EventLogClientLevel.Warning,
                                                 Strings.STR_CannotCreateRegistryKey + @"Software\Microsoft\EMET\_settings_\Pinning\PinRules\" + rulesId);

                                        return false;
                                    }

                                    try
                                    {
                                        ruleKey.SetValue("Name", Rule.Name, RegistryValueKind.String);
                                        // The certificate list is stored as a multi-string array,
                                        // and the reader passes that array back to the
                                        // TrustedCertificateList constructor.
                                        ruleKey.SetValue("RootCerts", Rule.ReferencedCertificates.ToStringArray(), RegistryValueKind.MultiString);
                                        // Stored as the same invariant "G" text as in the XML
                                        // form; the registry reader reads it back with TryParse.
                                        ruleKey.SetValue("Expiration", Rule.Expiration.ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);

                                        if (Rule.MinKeyLength != 0)
                                        {
                                            ruleKey.SetValue("MinKeyLength", Rule.MinKeyLength, RegistryValueKind.DWord);
                                        }
                                        else
                                        {
                                            // The false argument makes a missing value a no-op. A
                                            // default setting is represented by the value's
                                            // absence, which the reader maps back to 0, None,
                                            // false or null.
                                            ruleKey.DeleteValue("MinKeyLength", false);
                                        }

                                        if (Rule.DisallowedDigests != DisallowedDigests.None)
                                        {
                                            ruleKey.SetValue("DisallowedDigests" , Rule.DisallowedDigests, RegistryValueKind.DWord);
                                        }
                                        else
                                        {
                                            ruleKey.DeleteValue("DisallowedDigests", false);
                                        }

                                        if (Rule.PublicKeyMatch)
                                        {
                                            // Inside this branch the value is always 1; false is
                                            // stored as the value's absence.
                                            ruleKey.SetValue("PublicKeyMatch", Rule.PublicKeyMatch ? 1 : 0, RegistryValueKind.DWord);
                                        }
                                        else
                                        {
                                            ruleKey.DeleteValue("PublicKeyMatch", false);
                                        }

                                        if (Rule.BlockingRule)
                                        {
                                            ruleKey.SetValue("BlockingRule", Rule.BlockingRule ? 1 : 0, RegistryValueKind.DWord);
                                        }
                                        else
                                        {
                                            ruleKey.DeleteValue("BlockingRule", false);
                                        }

                                        if (Rule.AllowedCountry != null)
                                        {
                                            ruleKey.SetValue("AllowedCountry", Rule.AllowedCountry.ToString(), RegistryValueKind.String);
                                        }
                                        else
                                        {
                                            ruleKey.DeleteValue("AllowedCountry", false);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        LogEvent(EventLogClientSender.PKISvc,
                                                 EventLogClientLevel.Warning,
                                                 Strings.STR_CannotCreateRegistryValue);
                                        return false;
                                    }
                                    finally
                                    {
                                        // Also runs on the return false above; the using block
                                        // disposes the key again afterwards.
                                        ruleKey.Close();
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Only these exception types abort the write. Any other exception
                                // from creating or closing the rule key is swallowed, and the loop
                                // moves on to the next rule with this rule's GUID still recorded.
                                if (e is ArgumentNullException ||
                                    e is System.Security.SecurityException ||
                                    e is UnauthorizedAccessException ||
                                    e is System.IO.IOException)
                                {
                                    LogEvent(EventLogClientSender.PKISvc,
                                             EventLogClientLevel.Warning,
                                             Strings.STR_CannotAccessRegistryKey);
                                    return false;
                                }
                            }
                        }
                    }

                    pinRulesKey.Close();
                }

                // Runs only after every rule was written, so each site whose PinRuleRef is in
                // Rules finds a GUID.
                using (RegistryKey pinSitesKey = OpenPinningSubKey(true, "PinnedSites"))
                {
                    if (pinSitesKey == null)
                    {
                        return false;
                    }

                    try
                    {
                        foreach (string child in pinSitesKey.GetSubKeyNames())
                        {
                            pinSitesKey.DeleteSubKeyTree(child);
                        }
                    }
                    catch (Exception)
                    {
                        LogEvent(EventLogClientSender.PKISvc,
                                 EventLogClientLevel.Warning,
                                 Strings.STR_CANNOT_DELETE_PREVIOUS_SETTINGS);

                        return false;
                    }

                    foreach (PinnedSite Item in Sites)
                    {
                        try
                        {
                            // A site whose rule is not in Rules throws here. The outer catch logs
                            // it and the write returns false.
                            string RuleGuid = rulesIdDict[Item.PinRuleRef];

                            // Each site subkey gets its own fresh GUID as its name; the link to
                            // the rule is the PinRuleID value, not the key name.
                            using (RegistryKey pinnedSiteKey = pinSitesKey.CreateSubKey(Guid.NewGuid().ToString("B")))
                            {
                                if (pinnedSiteKey == null)
                                {
                                    LogEvent(EventLogClientSender.PKISvc,
                                             EventLogClientLevel.Warning,
                                             Strings.STR_CannotCreateRegistryKey + @"Software\Microsoft\EMET\_settings_\Pinning\PinnedSites\" + RuleGuid);

                                    return false;
                                }

                                try
                                {
                                    pinnedSiteKey.SetValue("DomainName", Item.DomainName, RegistryValueKind.String);
                                    // Active and TriggeredCount are stored as DWORDs.
                                    // ReadRegistryConfiguration treats any non-zero Active as true
                                    // and requires all four site values to be present.
                                    pinnedSiteKey.SetValue("Active", Item.Active, RegistryValueKind.DWord);
                                    pinnedSiteKey.SetValue("PinRuleID", RuleGuid, RegistryValueKind.String);
                                    pinnedSiteKey.SetValue("TriggeredCount", Item.TriggeredCount, RegistryValueKind.DWord);
                                }
                                catch (Exception)
                                {
                                    LogEvent(EventLogClientSender.PKISvc,
                                             EventLogClientLevel.Warning,
                                             Strings.STR_CannotCreateRegistryValue);

                                    return false;
                                }
                                finally
                                {
                                    pinnedSiteKey.Close();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Catches the missing-rule lookup and any other exception for this
                            // site, logs the full exception text and stops the write.
                            LogEvent(EventLogClientSender.PKISvc,
                                    EventLogClientLevel.Warning,
                                    Strings.STR_CannotAccessRegistryKey + "\n" + e.ToString());
                            return false;
                        }

                    }

                    pinSitesKey.Close();
                }
            }
            finally
            {
                // Released here whether the method returns true, returns false or throws.
                Mutex.ReleaseMutex();
            }

            return true;
        }

        #endregion Registry_Configuration_Instructions

        #region Configuration_Reading_From_Store

        /// <summary>
        /// Rebuilds both lists from the PinRules and PinnedSites children of PinningNode. A
        /// malformed rule, or a site naming an unknown rule ID, makes it return false, while a site
        /// with a missing or unparsable field is logged and skipped. On false, the out lists hold
        /// whatever was parsed before the failure.
        /// </summary>
        public bool ReadXMLConfiguration(XmlNode PinningNode, out PinnedSiteListClass Sites, out PinRuleListClass Rules)
        {
            Sites = new PinnedSiteListClass();
            Rules = new PinRuleListClass();
            // Maps each rule's stored ID to the object created for it, so every site naming that
            // ID is linked to the same PinRule instance.
            Dictionary<Guid, PinRule> d = new Dictionary<Guid, PinRule>();

            /* First read all pin rules*/

            foreach (XmlNode R in PinningNode.SelectNodes("PinRules/PinRule"))
            {
                try
                {
                    // A missing child element makes the indexer return null and the InnerText
                    // access throw; the catch below turns that into a false return.
                    Guid RuleID = new Guid(R["ID"].InnerText);

                    string RuleName = R["Name"].InnerText;

                    List<string> UCIs = new List<string>();
                    // Each certificate contributes three strings, in issuer, serial, hash order,
                    // so two certificates give a six-element array.
                    foreach (XmlNode UCI in R["ReferencedCertificates"].SelectNodes("UniqueCertificateIdentifier"))
                    {
                        UCIs.Add(UCI["Issuer"].InnerText);
                        UCIs.Add(UCI["SerialNumber"].InnerText);
                        UCIs.Add(UCI["PublicKeyHash"].InnerText);
                    }

                    TrustedCertificateList TCL = new TrustedCertificateList(UCIs.ToArray());

                    // Reads back the invariant "G" text the writer produced; other text the
                    // invariant culture can parse is also accepted.
                    DateTime RuleExpiration = DateTime.Parse(R["Expiration"].InnerText, CultureInfo.InvariantCulture);

                    int MinKeyLength;
                    // An absent optional element takes the same default the writer omits it for.
                    if (R["MinKeyLength"] == null)
                    {
                        MinKeyLength = 0;
                    }
                    else
                    {
                        MinKeyLength = int.Parse(R["MinKeyLength"].InnerText);
                    }

                    DisallowedDigests Digests;
                    if (R["DisallowedDigests"] == null)
                    {
                        Digests = DisallowedDigests.None;
                    }
                    else
                    {
                        // Enum.Parse accepts the name text that ToString wrote, and also a numeric
                        // string.
                        Digests = (DisallowedDigests)Enum.Parse(typeof(DisallowedDigests), R["DisallowedDigests"].InnerText);
                    }

                    RegionInfo Country;
                    if (R["AllowedCountry"] == null)
                    {
                        Country = null;
                    }
                    else
                    {
                        // An unknown region name makes the constructor throw ArgumentException,
                        // which aborts the whole read.
                        Country = new RegionInfo(R["AllowedCountry"].InnerText);
                    }

                    bool PublicKeyMatch = false;
                    if (R["PublicKeyMatch"] != null)
                    {
                        PublicKeyMatch = bool.Parse(R["PublicKeyMatch"].InnerText);
                    }

                    bool BlockingRule = false;
                    if (R["BlockingRule"] != null)
                    {
                        BlockingRule = bool.Parse(R["BlockingRule"].InnerText);
                    }

                    PinRule Rule = new PinRule(RuleName, TCL, RuleExpiration, MinKeyLength, Digests, Country, PublicKeyMatch, BlockingRule);

                    Rules.Add(Rule);

                    // A repeated ID overwrites the earlier entry here, so sites resolve to the
                    // later rule while both rules stay in Rules.
                    d[RuleID] = Rule;
                }
                catch (Exception)
                {
                    // Stops the read at the first bad rule, and is logged under a different sender
                    // than the site errors below.
                    LogEvent(EventLogClientSender.EMETConf,
                             EventLogClientLevel.Warning,
                             Strings.STR_ParsingXML);

                    return false;
                }
            }

            foreach (XmlNode Item in PinningNode.SelectNodes("PinnedSites/PinnedSite"))
            {
                string Domain;
                bool Active;
                Guid RuleMember;

                try
                {
                    Domain = Item["Domain"].InnerText;
                    Active = bool.Parse(Item["Active"].InnerText);
                    RuleMember = new Guid(Item["PinRuleMember"].InnerText);
                }
                catch (Exception e)
                {
                    // Unlike a bad rule, a site with a missing or unparsable field only loses that
                    // site.
                    LogEvent(EventLogClientSender.PKISvc,
                             EventLogClientLevel.Critical,
                             Strings.STR_ParsingXMLSkippingPinnedSite + "\n" + e.ToString());

                    continue;
                }

                try
                {
                    PinRule PR = d[RuleMember];
                    // XML carries no trigger count, so every site read here starts at 0.
                    Sites.Add(new PinnedSite(Domain, Active, 0, PR));
                }
                catch (Exception)
                {
                    // A reference to an unknown rule ID aborts the read with false, and the
                    // message carries the GUID in brace form.
                    LogEvent(EventLogClientSender.PKISvc,
                             EventLogClientLevel.Critical,
                             Strings.STR_FoundPinnedSiteReferencingNonExistantPinRule + " " + RuleMember.ToString("B"));

                    return false;
                }

            }

            return true;
        }

        /// <summary>
        /// Loads rules and then sites from the Pinning registry keys while holding the named mutex.
        /// It returns false when either key cannot be opened or reading the rules key throws. A
        /// damaged rule or site, a wrongly typed value, or a site naming an unknown rule is logged
        /// and skipped, and the result is still true.
        /// </summary>
        public bool ReadRegistryConfiguration(out PinnedSiteListClass Sites, out PinRuleListClass Rules)
        {

            try
            {
                // Held until the finally below, so a WriteRegistryConfiguration waiting on the
                // same name cannot delete keys in the middle of this read.
                Mutex.WaitOne();

                // Keyed by rule subkey name, which is the braced GUID text the writer used; the
                // dictionary compares strings exactly and case-sensitively, unlike registry key
                // names.
                Dictionary<string, PinRule> d = new Dictionary<string, PinRule>();

                Sites = new PinnedSiteListClass();
                Rules = new PinRuleListClass();

                try
                {
                    using (RegistryKey pinRulesKey = OpenPinningSubKey(false, "PinRules"))
                    {
                        if (pinRulesKey == null)
                        {
                            return false;
                        }

                        foreach (string subkey in pinRulesKey.GetSubKeyNames())
                        {
                            using (RegistryKey ruleKey = pinRulesKey.OpenSubKey(subkey))
                            {
                                /* now query values from keys */
                                bool publicKeyMatch = false;
                                bool isBlockingRule = false;
                                object regValue = null;

                                string name;
                                string[] certs;
                                DateTime expiration;
                                int minKeyLength;
                                DisallowedDigests disallowedDigests;
                                RegionInfo allowedCountry;

                                // Each rule value is optional: a missing value falls back to a
                                // default, but a present value of the wrong registry type skips
                                // the whole rule. The continue statements leave through the
                                // finally below, so the key is still closed.
                                try
                                {
                                    regValue = ruleKey.GetValue("Name");
                                    if (regValue != null && ruleKey.GetValueKind("Name") != RegistryValueKind.String)
                                    {
                                        LogEvent(EventLogClientSender.PKISvc,
                                                    EventLogClientLevel.Warning,
                                                    String.Format(Strings.STR_InvalidPinRuleType, "Name"));
                                        continue;
                                    }
                                    // Stays null when the value is absent.
                                    name = (string)regValue;

                                    regValue = ruleKey.GetValue("RootCerts");
                                    if (regValue != null && ruleKey.GetValueKind("RootCerts") != RegistryValueKind.MultiString)
                                    {
                                        LogEvent(EventLogClientSender.PKISvc,
                                                    EventLogClientLevel.Warning,
                                                    String.Format(Strings.STR_InvalidPinRuleType, "RootCerts"));
                                        continue;
                                    }
                                    // Null when RootCerts is absent; the array goes to
                                    // TrustedCertificateList as is.
                                    certs = regValue != null ? (string[])regValue : null;

                                    regValue = ruleKey.GetValue("Expiration");
                                    if (regValue != null && ruleKey.GetValueKind("Expiration") != RegistryValueKind.String)
                                    {
                                        LogEvent(EventLogClientSender.PKISvc,
                                                    EventLogClientLevel.Warning,
                                                    String.Format(Strings.STR_InvalidPinRuleType, "Expiration"));
                                        continue;
                                    }
                                    // TryParse's result is ignored: a missing or unparsable
                                    // Expiration leaves expiration at DateTime.MinValue, and the
                                    // rule is still loaded.
                                    DateTime.TryParse((string)regValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out expiration);

                                    regValue = ruleKey.GetValue("MinKeyLength");
                                    if (regValue != null && ruleKey.GetValueKind("MinKeyLength") != RegistryValueKind.DWord)
                                    {
                                        LogEvent(EventLogClientSender.PKISvc,
                                                    EventLogClientLevel.Warning,
                                                    String.Format(Strings.STR_InvalidPinRuleType, "MinKeyLength"));
                                        continue;
                                    }
                                    // DWORD values come back boxed as int, so this unboxing cast
                                    // matches the type check above.
                                    minKeyLength = regValue != null ? (int)regValue : 0;

                                    regValue = ruleKey.GetValue("DisallowedDigests");
                                    if (regValue != null && ruleKey.GetValueKind("DisallowedDigests") != RegistryValueKind.DWord)
                                    {
                                        LogEvent(EventLogClientSender.PKISvc,
                                                    EventLogClientLevel.Warning,
                                                    String.Format(Strings.STR_InvalidPinRuleType, "DisallowedDigests"));
                                        continue;
                                    }
                                    // Enum.ToObject does not check that the number is a defined
                                    // member, so any DWORD is accepted here.
                                    disallowedDigests = regValue != null ? (DisallowedDigests)Enum.ToObject(typeof(DisallowedDigests), (int)regValue) : DisallowedDigests.None;

                                    regValue = ruleKey.GetValue("PublicKeyMatch");
                                    if (regValue != null && ruleKey.GetValueKind("PublicKeyMatch") != RegistryValueKind.DWord)
                                    {
                                        LogEvent(EventLogClientSender.PKISvc,
                                                    EventLogClientLevel.Warning,
                                                    String.Format(Strings.STR_InvalidPinRuleType, "PublicKeyMatch"));
                                        continue;
                                    }
                                    // Any non-zero DWORD counts as true.
                                    publicKeyMatch = (regValue != null && ((int)regValue) != 0) ? true : false;

                                    regValue = ruleKey.GetValue("BlockingRule");
                                    if (regValue != null && ruleKey.GetValueKind("BlockingRule") != RegistryValueKind.DWord)
                                    {
                                        LogEvent(EventLogClientSender.PKISvc,
                                                    EventLogClientLevel.Warning,
                                                    String.Format(Strings.STR_InvalidPinRuleType, "BlockingRule"));
                                        continue;
                                    }
                                    isBlockingRule = (regValue != null && ((int)regValue) != 0) ? true : false;

                                    regValue = ruleKey.GetValue("AllowedCountry");
                                    if (regValue != null && ruleKey.GetValueKind("AllowedCountry") != RegistryValueKind.String)
                                    {
                                        LogEvent(EventLogClientSender.PKISvc,
                                                    EventLogClientLevel.Warning,
                                                    String.Format(Strings.STR_InvalidPinRuleType, "AllowedCountry"));
                                        continue;
                                    }
                                    if (regValue != null)
                                    {
                                        string twoUpperLetterIsoCountry = (string)regValue;

                                        // ensuring RegionInfo is not thrown exception
                                        if (twoUpperLetterIsoCountry.Length != 2)
                                        {
                                            LogEvent(EventLogClientSender.PKISvc,
                                                    EventLogClientLevel.Warning,
                                                    String.Format(Strings.STR_InvalidPinRuleValue, "AllowedCountry"));
                                            continue;
                                        }

                                        allowedCountry = new RegionInfo(twoUpperLetterIsoCountry);
                                    }
                                    else
                                    {
                                        allowedCountry = null;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Any other failure while reading this rule's values skips
                                    // just this rule, logging the full exception at Critical
                                    // level.
                                    LogEvent(EventLogClientSender.PKISvc,
                                                EventLogClientLevel.Critical,
                                                Strings.STR_FoundDamagedPinRule + "\n" + e.ToString());
                                    continue;
                                }
                                finally
                                {
                                    // Runs before each continue as well as on the normal path, so
                                    // the rule key is closed before the PinRule is built.
                                    ruleKey.Close();
                                }

                                // Built outside the try, after the key is closed, from values that
                                // every path reaching this line has assigned.
                                PinRule Rule = new PinRule(name, new TrustedCertificateList(certs), expiration, minKeyLength, disallowedDigests, allowedCountry, publicKeyMatch, isBlockingRule);

                                Rules.Add(Rule);

                                // Indexed by subkey name so each site can find its rule by its
                                // PinRuleID value.
                                d[subkey] = Rule;
                            }
                        }


                        pinRulesKey.Close();
                    }
                }
                catch (Exception e)
                {
                    // If the rules key cannot be opened or enumerated, or an exception escapes one
                    // rule's handling, the read ends with false; the outer finally still releases
                    // the mutex.
                    LogEvent(EventLogClientSender.PKISvc,
                             EventLogClientLevel.Warning,
                             Strings.STR_CannotAccessRegistryKey + e.Message);

                    return false;
                }

                // Sites are read only after every rule is in d, since each site resolves its rule
                // by ID.
                using (RegistryKey pinSitesKey = OpenPinningSubKey(false, "PinnedSites"))
                {
                    if (pinSitesKey == null)
                    {
                        return false;
                    }

                    foreach (string subkey in pinSitesKey.GetSubKeyNames())
                    {
                        try
                        {
                            /* First open sub-key */
                            using (RegistryKey pinSiteKey = pinSitesKey.OpenSubKey(subkey))
                            {
                                string DomainName;
                                bool Active;
                                string PinRuleID;
                                int TriggeredCount;

                                try
                                {
                                    /* now query values from keys */
                                    if (pinSiteKey.GetValueKind("DomainName") != RegistryValueKind.String)
                                    {
                                        LogEvent(EventLogClientSender.PKISvc,
                                                    EventLogClientLevel.Warning,
                                                    String.Format(Strings.STR_InvalidPinRuleType, "DomainName"));
                                        continue;
                                    }
                                    DomainName = (string)pinSiteKey.GetValue("DomainName");


                                    if (pinSiteKey.GetValueKind("Active") != RegistryValueKind.DWord)
                                    {
                                        LogEvent(EventLogClientSender.PKISvc,
                                                    EventLogClientLevel.Warning,
                                                    String.Format(Strings.STR_InvalidPinRuleType, "Active"));
                                        continue;
                                    }
                                    // Any non-zero DWORD means active.
                                    Active = (int)pinSiteKey.GetValue("Active") == 0 ? false : true;

                                    if (pinSiteKey.GetValueKind("PinRuleID") != RegistryValueKind.String)
                                    {
                                        LogEvent(EventLogClientSender.PKISvc,
                                                    EventLogClientLevel.Warning,
                                                    String.Format(Strings.STR_InvalidPinRuleType, "PinRuleID"));
                                        continue;
                                    }
                                    PinRuleID = (string)pinSiteKey.GetValue("PinRuleID");

                                    if (pinSiteKey.GetValueKind("TriggeredCount") != RegistryValueKind.DWord)
                                    {
                                        LogEvent(EventLogClientSender.PKISvc,
                                                    EventLogClientLevel.Warning,
                                                    String.Format(Strings.STR_InvalidPinRuleType, "TriggeredCount"));
                                        continue;
                                    }
                                    TriggeredCount = (int)pinSiteKey.GetValue("TriggeredCount");
                                }
                                catch (Exception e)
                                {
                                    LogEvent(EventLogClientSender.PKISvc,
                                                EventLogClientLevel.Critical,
                                                Strings.STR_FoundDamagedPinnedSite + e.Message);
                                    continue;
                                }
                                finally
                                {
                                    pinSiteKey.Close();
                                }

                                try
                                {
                                    // PinRuleID must match a loaded rule's subkey name exactly,
                                    // including braces and letter case.
                                    PinRule PR = d[PinRuleID];
                                    Sites.Add(new PinnedSite(DomainName, Active, TriggeredCount, PR));
                                }
                                catch (Exception)
                                {
                                    // Unlike the XML reader, a site pointing at an unknown or
                                    // skipped rule is dropped and reading continues.
                                    LogEvent(EventLogClientSender.PKISvc,
                                                EventLogClientLevel.Critical,
                                                Strings.STR_FoundPinnedSiteReferencingNonExistantPinRule);
                                    continue;
                                }
                            }
                        }
                        catch (System.Security.SecurityException e)
                        {
                            // Only a SecurityException from one site's handling is caught per
                            // site; other exception types leave the method after the finally
                            // releases the mutex.
                            LogEvent(EventLogClientSender.PKISvc,
                                    EventLogClientLevel.Critical,
                                    Strings.STR_CannotAccessRegistryKey + e.Message);
                        }
                    }

                    pinSitesKey.Close();
                }
            }
            finally
            {
                 Mutex.ReleaseMutex();
            }

            // True means both keys were readable, not that every entry loaded; skipped entries
            // show only in the log and in Err.
            return true;
        }

        #endregion Configuration_Reading_From_Store

        #region Configuration_(Re/Delete)Initialization

        /// <summary>
        /// Writes empty lists, which deletes every rule subkey as well as every site subkey and
        /// leaves both keys empty.
        /// </summary>
        public bool DeleteAllSites()
            {
            try
            {
                return WriteRegistryConfiguration(new PinnedSiteListClass(), new PinRuleListClass());
            }
            catch (Exception)
            {
                // Any exception that escapes WriteRegistryConfiguration becomes a false return
                // here.
                return false;
            }
        }

        #endregion Configuration_(Re)Initialization

        #region Configuration Merging

        /// <summary>
        /// Merges the source lists into the destination lists in place. Source rules go to the
        /// front of DestRules. A source site equal to a destination site overwrites it through
        /// Assign; otherwise the source site is appended. Rules sharing a name, ignoring case, are
        /// then collapsed to the one nearest the front, and sites are re-pointed to it.
        /// </summary>
        public static void MergePinnedSites(PinnedSiteListClass SourceSites, PinRuleListClass SourceRules,
                                     PinnedSiteListClass DestSites, PinRuleListClass DestRules)
        {
            foreach (PinRule R in SourceRules)
            {
                // Each insert goes to index 0, so the source rules end up first but in reverse
                // order: source A, B placed ahead of destination X gives B, A, X.
                DestRules.Insert(0, R); /* make sure new rules are first */
            }

            foreach (PinnedSite B in SourceSites)
            {
                // Matching uses PinnedSite's own Equals.
                PinnedSite DupB = DestSites.Find(x => x.Equals(B));

                if (DupB != null)
                {
                    // The destination object keeps its identity and takes B's values through
                    // Assign.
                    DupB.Assign(B);
                }
                else
                {
                    DestSites.Add(B);
                }
            }

            PinRule DupRule;
            // Each pass finds the first rule A, in list order, that has another rule with the same
            // name, removes that other rule, and starts a new pass; the loop ends after a pass
            // finds no such pair. Because A is the earliest rule with its name, the copy nearest
            // the front is kept, which is a source rule whenever one has that name.
            do
            {
                DupRule = null;
                foreach (PinRule A in DestRules)
                {
                    // Compares names ignoring case under String.Compare's culture-sensitive rules,
                    // and excludes only A itself by reference, so two distinct rules with equal
                    // values also count as duplicates.
                    DupRule = DestRules.Find(x => ((!Object.ReferenceEquals(x,A)) && (String.Compare(x.Name, A.Name, true) == 0)));
                    if (DupRule != null)
                    {
                        // Sites that pointed at the removed rule move to A: with destination rule
                        // X named "corp" and source rule A named "Corp", every site on X now
                        // references A.
                        foreach (PinnedSite PS in DestSites.FindAll(x => Object.ReferenceEquals(x.PinRuleRef, DupRule)))
                        {
                            PS.PinRuleRef = A;
                        }
                        // The break that follows leaves the foreach once DestRules has changed,
                        // and the do-while starts a fresh pass over the shortened list.
                        DestRules.RemoveByRef(DupRule);

                        /* even within the same list an old rule might be referenced. Since the list is (on purpose) kept in LRU order
                         * we need to find out the original one. We keep the first found (New) but point it to the old entry*/
                        break;
                    }
                }
            } while (DupRule != null);
        }

        #endregion Configuration Merging
    }
}
