/*
 * Tests the pinning rule engine, the PKI telemetry rules, the certificate wrapper
 * X509Certificate3, certificate store import and registration of the extension DLLs. Test
 * certificates are PEM files in a Certificates folder beside the test binaries. Rule builds a
 * PinRule that pins the given roots by issuer, serial number and a SHA-1 of the public key. Check
 * runs RuleExecutive.ExecuteRules against a single pinned site, site.example, with rootA, rootB
 * and rootE as the trusted set. The tests that add a certificate to the machine root store or
 * files beside the program remove them in finally blocks.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using HelperLib;
using PKIPinningSubsystem;
using PKISubsystem;
using Xunit;

namespace Security.Tests
{
    public class PinningTests
    {
        /// <summary>
        /// January 1 of next year, so rules built with it have not expired whenever the tests run.
        /// </summary>
        internal static readonly DateTime NextYear = new DateTime(DateTime.Now.Year + 1, 1, 1);

        internal static string CertificatePath(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Certificates", name + ".pem");
        }

        internal static X509Certificate3 Certificate(string name)
        {
            return new X509Certificate3(File.ReadAllBytes(CertificatePath(name)));
        }

        internal static string Hex(X509Certificate2 certificate)
        {
            // Uppercase hex of the raw certificate bytes, with BitConverter's dashes removed.
            return BitConverter.ToString(certificate.RawData).Replace("-", string.Empty);
        }

        /// <summary>
        /// A rule pinning the given roots, with every optional value set.
        /// </summary>
        internal static PinRule Rule(string name, string country, bool blocking, params X509Certificate2[] roots)
        {
            TrustedCertificateList pinned = new TrustedCertificateList();
            foreach (X509Certificate2 root in roots)
            {
                // The pin's key identifier is the SHA-1 of the root's public key, written as
                // uppercase hex without dashes.
                using (SHA1 sha1 = SHA1.Create())
                {
                    pinned.TrustedCerts.Add(new UniqueCertificateIdentifier(root.Issuer, root.SerialNumber,
                        BitConverter.ToString(sha1.ComputeHash(root.GetPublicKey())).Replace("-", string.Empty)));
                }
            }
            // The optional values are a 1024-bit minimum key length and MD5 disallowed, with the
            // region built from the two-letter country code.
            return new PinRule(name, pinned, NextYear, 1024, DisallowedDigests.MD5, new RegionInfo(country), true, blocking);
        }

        private static PinnedSiteListClass Site(string domain, PinRule rule)
        {
            return new PinnedSiteListClass { new PinnedSite(domain, true, 0, rule) };
        }

        private static RuleResultCode Check(PinRule rule, X509Certificate3 root, X509Certificate2 endEntity = null, string server = "site.example")
        {
            PinRule matchedRule;
            PinnedSite matchedSite;
            X509Certificate2Collection trusted = new X509Certificate2Collection(new X509Certificate2[] { Certificate("rootA"), Certificate("rootB"), Certificate("rootE") });
            // Only site.example is pinned, so any other server name misses the site list; when no
            // end-entity certificate is given, leaf is used.
            return RuleExecutive.ExecuteRules(server, endEntity ?? Certificate("leaf"), root, Site("site.example", rule), trusted, out matchedRule, out matchedSite);
        }

        [Fact]
        public void ExecuteRulesGivesEachResultCode()
        {
            X509Certificate3 rootA = Certificate("rootA");
            X509Certificate3 rootB = Certificate("rootB");
            PinRule pinsB = Rule("Pins B", "US", false, rootB);

            // With no server name the name has to come from the certificate; leafNoName has none
            // and gives E_INVALID_CN_OR_SAN, while leaf names pinned.example and, since only
            // site.example is pinned, gives OK_NOT_FOUND.
            Assert.Equal(RuleResultCode.E_INVALID_CN_OR_SAN, Check(pinsB, rootA, Certificate("leafNoName"), ""));
            Assert.Equal(RuleResultCode.OK_NOT_FOUND, Check(pinsB, rootA, server: "other.example"));
            Assert.Equal(RuleResultCode.OK_NOT_FOUND, Check(pinsB, rootA, Certificate("leaf"), ""));
            // A rule with no trusted certificates is reported as a configuration error.
            Assert.Equal(RuleResultCode.E_RULE_CONFIG_NOT_CORRECT, Check(new PinRule("Empty", new TrustedCertificateList(), NextYear, 0, DisallowedDigests.None, null, false), rootA));
            // The same pins as pinsB, but with an expiration one day in the past.
            Assert.Equal(RuleResultCode.E_EXPIRED_PINNED_RULE_FOUND, Check(new PinRule("Old", pinsB.ReferencedCertificates, DateTime.Now.AddDays(-1), 0, DisallowedDigests.None, null, false), rootA));
            // The presented root matches the rule's pin by issuer, serial number and key hash.
            Assert.Equal(RuleResultCode.OK_PINNED, Check(Rule("Pins A", "DE", false, rootA), rootA));

            PinRule keyOfA = Rule("Key of A", "DE", false, rootA);
            // Changing only the serial number leaves the issuer and key hash matching, which gives
            // a public-key exception; with PublicKeyMatch off, the same mismatch instead ends at
            // W_DISALLOWED_COUNTRY under the rule's DE region.
            keyOfA.ReferencedCertificates.TrustedCerts[0].SerialNumber = "01";
            Assert.Equal(RuleResultCode.OK_EXCEPTION_PUBLICKEY, Check(keyOfA, rootA));
            keyOfA.PublicKeyMatch = false;
            Assert.Equal(RuleResultCode.W_DISALLOWED_COUNTRY, Check(keyOfA, rootA));

            // Two W_NOT_PINNED cases: a rule pinning rootB with no optional limits, and a root
            // that is really the leaf certificate.
            Assert.Equal(RuleResultCode.W_NOT_PINNED, Check(new PinRule("Plain", pinsB.ReferencedCertificates, NextYear, 0, DisallowedDigests.None, null, false), rootA));
            Assert.Equal(RuleResultCode.W_NOT_PINNED, Check(pinsB, new X509Certificate3(Certificate("leaf"))));
            Assert.Equal(RuleResultCode.E_SIGN_OR_PKL_UNDEFINED, Check(pinsB, Certificate("rootE")));
            // pinsB is changed in place, so this check and any later check of pinsB see the
            // 4096-bit minimum.
            pinsB.MinKeyLength = 4096;
            Assert.Equal(RuleResultCode.W_DISALLOWED_KEY_LENGTH, Check(pinsB, rootA));
            // rootB presented to a rule pinning rootA fails on digest, while rootA against a fresh
            // rule pinning rootB gives OK_EXCEPTION_OTHERS; the fresh rule avoids the 4096-bit
            // change made to pinsB.
            Assert.Equal(RuleResultCode.W_DISALLOWED_DIGEST, Check(Rule("Pins A", "DE", false, rootA), rootB));
            Assert.Equal(RuleResultCode.OK_EXCEPTION_OTHERS, Check(Rule("Pins B", "US", false, rootB), rootA));
        }

        [Fact]
        public void TelemetryRulesNameTheFirstThatApplies()
        {
            byte[] leaf = Certificate("leaf").RawData;
            byte[] rootA = Certificate("rootA").RawData;
            string tld;
            string ip;

            // While rootA is not yet in the machine root store, leaf for pinned.example is
            // reported as not pinned in the list, and the ip output stays empty.
            Assert.Equal(TelemetryRuleResult.RuleNotPinnedInMSList, RuleExecutive.ExecutePKITelemetryRules(leaf, rootA, "pinned.example", out tld, out ip));
            Assert.Equal(string.Empty, ip);

            // Importing rootA into the local machine Root store changes the outcome of the checks
            // that follow; the finally block removes it so other tests see the store as before.
            Assert.True(new CertificateStoreManager().ImportCertToStore("Root", StoreLocation.LocalMachine, CertificatePath("rootA")));
            try
            {
                // leaf names pinned.example, so for pinned.test the rule reports the certificate's
                // own top-level domain, "example".
                Assert.Equal(TelemetryRuleResult.RuleValidForOtherTopTLD, RuleExecutive.ExecutePKITelemetryRules(leaf, rootA, "pinned.test", out tld, out ip));
                Assert.Equal("example", tld);
                // Presenting the root itself as the end-entity certificate gives RuleSuspExt.
                Assert.Equal(TelemetryRuleResult.RuleSuspExt, RuleExecutive.ExecutePKITelemetryRules(rootA, rootA, "other.test", out tld, out ip));
                Assert.Equal(TelemetryRuleResult.RuleNoEKU, RuleExecutive.ExecutePKITelemetryRules(Certificate("leafNoKeyUsage").RawData, rootA, "plain.example", out tld, out ip));
                // localhost passes every rule, and here the ip output is filled in.
                Assert.Equal(TelemetryRuleResult.None, RuleExecutive.ExecutePKITelemetryRules(leaf, rootA, "localhost", out tld, out ip));
                Assert.NotEqual(string.Empty, ip);
            }
            finally
            {
                using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(Certificate("rootA"));
                }
            }
        }

        [Fact]
        public void X509Certificate3ShowsItsViews()
        {
            X509Certificate3 leaf = Certificate("leaf");

            // leaf's only subject alternative name is pinned.example, which is also its v3Subject.
            Assert.Equal(new[] { Tuple.Create("DNS Name", "pinned.example") }, leaf.SubjectAlternativeNames);
            Assert.Equal("pinned.example", leaf.v3Subject);
            Assert.Equal(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, leaf.KeyUsages);
            Assert.Equal(2048, leaf.PublicModulusBitLength);
            Assert.Equal("sha256RSA", leaf.SignatureAlgorithmName);
            Assert.Equal("US", leaf.Country.TwoLetterISORegionName);
            Assert.NotNull(leaf.SubjectKeyIdentifier);
            Assert.Equal(leaf.RawData, leaf.ByteArray);
            // ToString lists each alternative name and then the thumbprint, each on a line of its
            // own after a newline character.
            Assert.Contains("\nDNS Name: pinned.example\nThumbprint: " + leaf.Thumbprint, leaf.ToString());
            Assert.Empty(Certificate("rootA").SubjectAlternativeNames);
            Assert.Null(Certificate("leafNoKeyUsage").Country);
        }

        [Fact]
        public void CertificateStoreManagerImportsAndReads()
        {
            CertificateStoreManager manager = new CertificateStoreManager();

            Assert.True(manager.ImportCertToStore("My", StoreLocation.CurrentUser, CertificatePath("leafNoKeyUsage")));
            X509Certificate2Collection mine = CertificateStoreManager.GetCertsInStore(StoreName.My, StoreLocation.CurrentUser);
            // The imported certificate is found by thumbprint in the current user's My store, and
            // Single also shows it was not added twice.
            Assert.Single(mine.Find(X509FindType.FindByThumbprint, Certificate("leafNoKeyUsage").Thumbprint, false));

            string notACertificate = Path.GetTempFileName();
            File.WriteAllText(notACertificate, "not a certificate");
            // A file that is not a certificate makes the import return false rather than throw.
            Assert.False(manager.ImportCertToStore("My", StoreLocation.CurrentUser, notACertificate));
        }

        [Fact]
        public void RegistrationRegistersTheExtensionBesideTheProgram()
        {
            // On a 64-bit system two DLLs are expected, otherwise one, and all of them must sit in
            // the running program's folder.
            string[] dlls = Environment.Is64BitOperatingSystem ? new[] { "EMET_CE.DLL", "EMET_CE64.DLL" } : new[] { "EMET_CE.DLL" };
            string[] paths = dlls.Select(dll => Path.Combine(ProcessHelper.PathOfCurrentRunningProcess, dll)).ToArray();
            // Default settings remove the registration value, so IsRegistered starts false.
            Machine.Configure();
            try
            {
                Assert.False(Registration.IsAvailable());
                // Registering while the DLLs are missing throws, and the message names the first
                // expected path.
                Exception missing = Assert.ThrowsAny<Exception>(() => Registration.Register());
                Assert.Contains(paths[0], missing.Message);

                foreach (string path in paths)
                {
                    File.WriteAllText(path, "extension");
                }
                Assert.True(Registration.IsAvailable());

                Registration.Register();
                Assert.True(Registration.IsRegistered());
                // Register(false) undoes the registration.
                Registration.Register(false);
                Assert.False(Registration.IsRegistered());
            }
            finally
            {
                // The placeholder DLLs are deleted even when an assertion fails, so IsAvailable is
                // false again for later runs.
                foreach (string path in paths)
                {
                    File.Delete(path);
                }
            }
        }
    }
}
