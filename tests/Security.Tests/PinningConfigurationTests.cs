/*
 * Checks that the two pinning configuration managers, one from PKIPinningSubsystem and one from
 * PKISubsystem, store and reload the same pinned sites and rules. CreateSet builds two rules and
 * three sites, with two sites sharing one rule object. AssertSameSet compares a read-back set with
 * the written one by rule membership, blocking flag and each site's rule reference. The shared
 * routine takes the manager as dynamic, so the same calls work on either class, and each class's
 * static merge is passed in as a delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using PKIPinningSubsystem;
using PKISubsystem;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Both versions' configuration managers keep the same rules and sites in the same places.
    /// </summary>
    public class PinningConfigurationTests
    {
        /// <summary>
        /// rootA is pinned by both rules, and a.example and b.example share one rule instance,
        /// which AssertSameSet requires to survive a round trip.
        /// </summary>
        private static void CreateSet(out PinnedSiteListClass sites, out PinRuleListClass rules)
        {
            PinRule first = PinningTests.Rule("Rule One", "US", true, PinningTests.Certificate("rootA"));
            PinRule second = PinningTests.Rule("Rule Two", "DE", false, PinningTests.Certificate("rootB"), PinningTests.Certificate("rootA"));
            rules = new PinRuleListClass { first, second };
            sites = new PinnedSiteListClass
            {
                new PinnedSite("a.example", true, 0, first),
                new PinnedSite("b.example", true, 0, first),
                new PinnedSite("c.example", false, 0, second)
            };
        }

        private static void AssertSameSet(PinnedSiteListClass expectedSites, PinRuleListClass expectedRules, PinnedSiteListClass sites, PinRuleListClass rules)
        {
            Assert.Equal(expectedRules.Count, rules.Count);
            foreach (PinRule rule in expectedRules)
            {
                // Containment goes by PinRule equality, so BlockingRule is compared separately
                // after looking the rule up by name.
                Assert.Contains(rule, rules);
                Assert.Equal(rule.BlockingRule, rules.Single(r => r.Name == rule.Name).BlockingRule);
            }

            Assert.Equal(expectedSites.Count, sites.Count);
            foreach (PinnedSite site in expectedSites)
            {
                PinnedSite read = sites.Single(s => s.DomainName == site.DomainName);
                Assert.Equal(site.Active, read.Active);
                Assert.Equal(site.PinRuleRef, read.PinRuleRef);
                // Each site's rule must also be found in the rule list read back alongside it.
                Assert.Contains(read.PinRuleRef, rules);
            }
            // Assert.Same requires the two sites that shared a rule to get back one object, not
            // two equal copies.
            Assert.Same(sites.Single(s => s.DomainName == "a.example").PinRuleRef, sites.Single(s => s.DomainName == "b.example").PinRuleRef);
        }

        /// <summary>
        /// Registry and XML round trips, a merge in which the imported rule wins a name clash, and
        /// deleting all sites.
        /// </summary>
        private static void AssertManagerKeepsTheConfiguration(dynamic manager, Action<PinnedSiteListClass, PinRuleListClass, PinnedSiteListClass, PinRuleListClass> merge, bool keepsBlocking)
        {
            PinnedSiteListClass sites;
            PinRuleListClass rules;
            CreateSet(out sites, out rules);
            // With keepsBlocking false, every rule in the set is non-blocking, so a manager that
            // reads the flag back as false still matches.
            if (!keepsBlocking)
            {
                rules[0].BlockingRule = false;
            }

            PinnedSiteListClass readSites;
            PinRuleListClass readRules;
            // The manager's Err text becomes the assertion message when a write fails.
            Assert.True(manager.WriteRegistryConfiguration(sites, rules), (string)manager.Err);
            Assert.True(manager.ReadRegistryConfiguration(out readSites, out readRules));
            AssertSameSet(sites, rules, readSites, readRules);

            XmlDocument document = new XmlDocument();
            XmlNode pinning = document.AppendChild(document.CreateElement("Pinning"));
            // The XML form is written under a Pinning element and read back from the same node.
            manager.WriteXMLConfiguration(pinning, sites, rules);
            PinnedSiteListClass xmlSites;
            PinRuleListClass xmlRules;
            Assert.True(manager.ReadXMLConfiguration(pinning, out xmlSites, out xmlRules));
            AssertSameSet(sites, rules, xmlSites, xmlRules);

            // The imported name differs from "Rule One" only in case, so the merge treats it as
            // the same rule: the rule count stays at two, the imported object replaces the old
            // one, and a.example, b.example and the new d.example all point to it, while c.example
            // keeps Rule Two.
            PinRule imported = PinningTests.Rule("RULE ONE", "FR", false, PinningTests.Certificate("rootB"));
            merge(new PinnedSiteListClass { new PinnedSite("d.example", true, 0, imported) }, new PinRuleListClass { imported }, readSites, readRules);
            Assert.Equal(2, readRules.Count);
            Assert.Contains(readRules, r => ReferenceEquals(r, imported));
            Assert.Equal(4, readSites.Count);
            Assert.All(readSites.Where(s => s.DomainName != "c.example"), s => Assert.Same(imported, s.PinRuleRef));

            // A site may hold its own copy of a listed rule.
            PinnedSiteListClass copySites = new PinnedSiteListClass { new PinnedSite("e.example", true, 0, PinningTests.Rule("Rule One", "US", true, PinningTests.Certificate("rootA"))) };
            // The site's rule is a separate but equal instance of Rule One, and after a write and
            // read the site must still be tied to a rule named Rule One.
            Assert.True(manager.WriteRegistryConfiguration(copySites, rules), (string)manager.Err);
            Assert.True(manager.ReadRegistryConfiguration(out readSites, out readRules));
            Assert.Equal("Rule One", Assert.Single(readSites).PinRuleRef.Name);

            // After all sites are deleted, the rule list read back is empty too.
            Assert.True(manager.DeleteAllSites());
            Assert.True(manager.ReadRegistryConfiguration(out readSites, out readRules));
            Assert.Empty(readSites);
            Assert.Empty(readRules);
        }

        [Fact]
        public void RulesAndSitesHashAsTheyCompare()
        {
            PinRule unnamed = new PinRule();
            // A default PinRule has an expiration in the future and can be found in a hash set, so
            // hashing works without a name.
            Assert.True(unnamed.Expiration > DateTime.Now);
            Assert.Contains(unnamed, new HashSet<PinRule> { unnamed });

            HashSet<PinnedSite> sites = new HashSet<PinnedSite> { new PinnedSite("a.example", true, 0, null) };
            // Sites compare and hash by domain name without regard to case, and the Active flag
            // does not matter.
            Assert.Contains(new PinnedSite("A.Example", false, 0, null), sites);
        }

        [Fact]
        public void CurrentManagerKeepsTheConfiguration()
        {
            AssertManagerKeepsTheConfiguration(new PKIPinningSubsystem.PKIConfigManager(null), PKIPinningSubsystem.PKIConfigManager.MergePinnedSites, true);
        }

        [Fact]
        public void EarlierManagerKeepsTheConfiguration()
        {
            AssertManagerKeepsTheConfiguration(new PKISubsystem.PKIConfigManager(null), PKISubsystem.PKIConfigManager.MergePinnedSites, false);
        }
    }
}
