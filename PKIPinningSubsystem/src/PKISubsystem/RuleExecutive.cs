/*
 * Certificate pinning checks on a server's certificate chain. ExecuteRules finds the host's active
 * pinned site and runs the rule's tests in a fixed order, returning at the first that decides:
 * pinned issuer and serial, pinned public key hash, then key length, digest and country limits for
 * trusted roots. ExecutePKITelemetryRules resolves the server's address and picks one telemetry
 * finding about the chain. Neither keeps state between calls.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PKIPinningSubsystem;

namespace PKISubsystem
{
    /// <summary>
    /// The pinning rules: decides whether a certificate chain's root suits the rule of the site it
    /// was presented for, and what of the chain is worth reporting as telemetry.
    /// </summary>
    internal static class RuleExecutive
    {
        /// <summary>
        /// Finds the active pinned site of the host and holds the root to its rule.
        /// </summary>
        internal static RuleResultCode ExecuteRules(string serverName, X509Certificate2 endEntity, X509Certificate3 rootCA,
            PinnedSiteListClass pinnedSites, X509Certificate2Collection trustedRoots, out PinRule rule, out PinnedSite site)
        {
            rule = null;
            site = null;

            // The host is the given server name, else the certificate's DNS name, else its simple
            // name. With none of them, the certificate cannot be matched to a site.
            string host = serverName;
            if (string.IsNullOrEmpty(host))
            {
                host = endEntity.GetNameInfo(X509NameType.DnsName, false);
            }
            if (string.IsNullOrEmpty(host))
            {
                host = endEntity.GetNameInfo(X509NameType.SimpleName, false);
            }
            if (string.IsNullOrEmpty(host))
            {
                return RuleResultCode.E_INVALID_CN_OR_SAN;
            }

            // Matching is whole-name apart from case, so a subdomain of a listed domain does not
            // match it. Inactive sites are skipped.
            site = pinnedSites.Find(s => s.Active && string.Equals(s.DomainName, host, StringComparison.OrdinalIgnoreCase));
            if (site == null)
            {
                return RuleResultCode.OK_NOT_FOUND;
            }

            rule = site.PinRuleRef;
            // A rule with no pinned certificates cannot decide anything, so it is reported as
            // misconfigured before its expiry is checked.
            if (rule.ReferencedCertificates.TrustedCerts.Count == 0)
            {
                return RuleResultCode.E_RULE_CONFIG_NOT_CORRECT;
            }

            if (rule.Expiration < DateTime.Now)
            {
                return RuleResultCode.E_EXPIRED_PINNED_RULE_FOUND;
            }

            foreach (UniqueCertificateIdentifier pinned in rule.ReferencedCertificates.TrustedCerts)
            {
                // A root matches a pin only when both issuer name and serial number equal the
                // pin's, ignoring case.
                if (string.Equals(pinned.IssuerName, rootCA.Issuer, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(pinned.SerialNumber, rootCA.SerialNumber, StringComparison.OrdinalIgnoreCase))
                {
                    return RuleResultCode.OK_PINNED;
                }
            }

            if (rule.PublicKeyMatch)
            {
                string publicKeyHash;
                using (SHA1 sha1 = SHA1.Create())
                {
                    // The SHA-1 of the root's public key as hex without separators; for instance,
                    // bytes 0A 1B give "0A1B". Pins are compared with it ignoring case.
                    publicKeyHash = BitConverter.ToString(sha1.ComputeHash(rootCA.GetPublicKey())).Replace("-", string.Empty);
                }

                foreach (UniqueCertificateIdentifier pinned in rule.ReferencedCertificates.TrustedCerts)
                {
                    if (string.Equals(pinned.PublicKeyHash, publicKeyHash, StringComparison.OrdinalIgnoreCase))
                    {
                        return RuleResultCode.OK_EXCEPTION_PUBLICKEY;
                    }
                }
            }

            // The exception checks run only when the rule sets at least one limit and the root is
            // in the trusted store. Otherwise a root that matched no pin is simply not pinned.
            if ((rule.MinKeyLength == 0 && rule.DisallowedDigests == DisallowedDigests.None && rule.AllowedCountry == null) ||
                trustedRoots.Find(X509FindType.FindByThumbprint, rootCA.Thumbprint, false).Count == 0)
            {
                return RuleResultCode.W_NOT_PINNED;
            }

            // A root whose key or signature algorithm cannot be read has them undefined.
            int keyLength;
            string algorithm;
            try
            {
                algorithm = rootCA.SignatureAlgorithmName;
                keyLength = rootCA.PublicModulusBitLength;
            }
            catch (Exception)
            {
                algorithm = null;
                keyLength = 0;
            }

            if (keyLength == 0 || algorithm == null)
            {
                return RuleResultCode.E_SIGN_OR_PKL_UNDEFINED;
            }

            // With MinKeyLength 2048, a 1024-bit root gives W_DISALLOWED_KEY_LENGTH. A
            // MinKeyLength of 0 lets every length pass.
            if (keyLength < rule.MinKeyLength)
            {
                return RuleResultCode.W_DISALLOWED_KEY_LENGTH;
            }

            // Lowercased so that names such as md5RSA are found by substring. Each digest counts
            // only when its flag is set in the rule.
            algorithm = algorithm.ToLowerInvariant();
            if ((rule.DisallowedDigests.HasFlag(DisallowedDigests.MD2) && algorithm.Contains("md2")) ||
                (rule.DisallowedDigests.HasFlag(DisallowedDigests.MD4) && algorithm.Contains("md4")) ||
                (rule.DisallowedDigests.HasFlag(DisallowedDigests.MD5) && algorithm.Contains("md5")))
            {
                return RuleResultCode.W_DISALLOWED_DIGEST;
            }

            // When a country is set, a root with no country, or with another two-letter region,
            // fails.
            if (rule.AllowedCountry != null &&
                (rootCA.Country == null || rootCA.Country.TwoLetterISORegionName != rule.AllowedCountry.TwoLetterISORegionName))
            {
                return RuleResultCode.W_DISALLOWED_COUNTRY;
            }

            // The root passed every limit the rule sets, so it is accepted as an exception to the
            // pins.
            return RuleResultCode.OK_EXCEPTION_OTHERS;
        }

        /// <summary>
        /// Resolves the server name, then names the first of the telemetry rules that applies.
        /// </summary>
        internal static TelemetryRuleResult ExecutePKITelemetryRules(byte[] endEntityBytes, byte[] rootBytes, string serverName,
            out string matchingTLD, out string resolvedIP)
        {
            matchingTLD = string.Empty;
            resolvedIP = string.Empty;

            // A failed lookup leaves resolvedIP empty. Only the first resolved address is kept.
            if (!string.IsNullOrEmpty(serverName))
            {
                try
                {
                    IPAddress[] addresses = Dns.GetHostAddresses(serverName);
                    if (addresses.Length > 0)
                    {
                        resolvedIP = addresses[0].ToString();
                    }
                }
                catch (Exception)
                {
                }
            }

            X509Certificate3 endEntity = new X509Certificate3(endEntityBytes);
            X509Certificate2 root = new X509Certificate2(rootBytes);

            // A root missing from the local machine's Root store, or a store that cannot be read,
            // gives RuleNotPinnedInMSList and skips the remaining rules.
            X509Certificate2Collection machineRoots = CertificateStoreManager.GetCertsInStore(StoreName.Root, StoreLocation.LocalMachine);
            if (machineRoots == null || machineRoots.Find(X509FindType.FindByThumbprint, root.Thumbprint, false).Count == 0)
            {
                return TelemetryRuleResult.RuleNotPinnedInMSList;
            }

            if (!string.IsNullOrEmpty(serverName))
            {
                // Compares everything before the last dot. For server name mail.corp.org and DNS
                // name mail.corp.net, both prefixes are mail.corp and the full names differ, so
                // matchingTLD becomes net. A dot at position zero or no dot at all disables this
                // rule.
                int serverDot = serverName.LastIndexOf('.');
                foreach (Tuple<string, string> name in endEntity.SubjectAlternativeNames)
                {
                    int nameDot = name.Item2.LastIndexOf('.');
                    if (name.Item1 == "DNS Name" && serverDot > 0 && nameDot > 0 &&
                        string.Equals(name.Item2.Substring(0, nameDot), serverName.Substring(0, serverDot), StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(name.Item2, serverName, StringComparison.OrdinalIgnoreCase))
                    {
                        matchingTLD = name.Item2.Substring(nameDot + 1);
                        return TelemetryRuleResult.RuleValidForOtherTopTLD;
                    }
                }
            }

            foreach (X509Extension extension in endEntity.Extensions)
            {
                // An end-entity certificate whose basic constraints mark it as a certificate
                // authority is flagged as suspicious.
                if (extension is X509BasicConstraintsExtension && ((X509BasicConstraintsExtension)extension).CertificateAuthority)
                {
                    return TelemetryRuleResult.RuleSuspExt;
                }
            }

            // A certificate with no key usage flags set gives RuleNoEKU.
            if (endEntity.KeyUsages == X509KeyUsageFlags.None)
            {
                return TelemetryRuleResult.RuleNoEKU;
            }

            return TelemetryRuleResult.None;
        }
    }
}
