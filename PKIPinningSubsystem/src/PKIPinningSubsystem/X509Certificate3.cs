/*
 * Extends X509Certificate2 with read-only properties that pull out the facts pinning rules
 * inspect, such as alternative names, key usage, key size and subject country. Every property
 * recomputes its value from the base certificate's extensions or subject string on each read, so
 * nothing is cached and no state is added beyond the base class. Missing data yields a neutral
 * value (an empty array, None, zero or null) instead of an exception. ToString puts these
 * properties together into a multi-line summary.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using HelperLib;

namespace PKIPinningSubsystem
{
    class X509Certificate3 : X509Certificate2
    {
        /// <summary>
        /// Re-exports the DER encoding on every read.
        /// </summary>
        public byte[] ByteArray { get { return Export(X509ContentType.Cert); } }

        public Tuple<string, string>[] SubjectAlternativeNames
        {
            get
            {
                // Only the first SAN extension counts; with none, an empty array is returned
                // rather than null, so callers can iterate directly.
                foreach (X509Extension ext in Extensions)
                {
                    //Subject Alternative Names
                    if (ext.Oid.Value == "2.5.29.17")
                    {
                        AsnEncodedData sanData = new AsnEncodedData(ext.Oid.Value, ext.RawData);
                        // Format(false) gives single-line text, which the helper turns into
                        // type/value pairs.
                        return Util.get2TuplesFromSubjectAlternativeName(sanData.Format(false));
                    }
                }

                return new Tuple<string, string>[0];
            }
        }

        public string v3Subject { get { return GetNameInfo(X509NameType.SimpleName, false); } }

        public X509KeyUsageFlags KeyUsages
        {
            get
            {
                foreach (X509Extension ext in Extensions)
                {
                    // None is returned both when the extension is absent and when it sets no bits,
                    // so the two cases cannot be told apart.
                    if (ext is X509KeyUsageExtension)
                        return (ext as X509KeyUsageExtension).KeyUsages;
                }

                return X509KeyUsageFlags.None;
            }
        }

        public int PublicModulusBitLength
        {
            get
            {
                // A result of 0 means no key object was available, not a real key length.
                if (PublicKey != null && PublicKey.Key != null) return PublicKey.Key.KeySize;
                else return 0;
            }
        }

        public string SignatureAlgorithmName
        {
            get
            {
                // Null when the runtime knows no friendly name for the algorithm OID.
                if (SignatureAlgorithm != null && SignatureAlgorithm.FriendlyName != null)
                    return SignatureAlgorithm.FriendlyName;
                else return null;
            }
        }

        public string SubjectKeyIdentifier
        {
            get
            {
                foreach (X509Extension ext in Extensions)
                {
                    // Returns the identifier as the extension reports it, a hex string; null when
                    // the extension is missing.
                    if (ext is X509SubjectKeyIdentifierExtension)
                        return (ext as X509SubjectKeyIdentifierExtension).SubjectKeyIdentifier;
                }

                return null;
            }
        }

        public RegionInfo Country
        {
            get
            {
                // Example: subject "CN=host, O=Org, C=FI" splits into three parts; " C=FI" becomes
                // "C=FI", and "FI" goes to RegionInfo. Only the first part starting with C= is
                // used.
                string[] x509SubjectParts = Subject.Split(new char[] { ',' });

                foreach (string part in x509SubjectParts)
                {
                    // Trim name and remove all spaces
                    string nameTrimmed = part.Replace(" ", "");

                    // !!! Only two-letter country codes, not such as 'FIN' !!!
                    if (nameTrimmed.Trim().StartsWith("C="))
                    {
                        try
                        {
                            int startOfNameIndex = nameTrimmed.IndexOf("C=");
                            return new RegionInfo(nameTrimmed.Substring(startOfNameIndex + 2));
                        }
                        catch (Exception ex)
                        {
                            // An unrecognised code makes RegionInfo throw an argument exception,
                            // which is reported as null; any other failure propagates.
                            if (ex is ArgumentException || ex is ArgumentOutOfRangeException)
                                return null;
                            else
                                throw;
                        }
                    }
                }

                // A subject with no C= component also gives null.
                return null;
            }
        }
        #region constructors

        public X509Certificate3() : base() { }

        /// <summary>
        /// Wraps an existing certificate so the derived properties can be read from it.
        /// </summary>
        public X509Certificate3(X509Certificate2 cert) : base(cert) { }

        public X509Certificate3(byte[] byteArray) : base(byteArray) { }

        #endregion constructors


        public override string ToString()
        {
            string certString = "Subject: " + v3Subject;
            certString += "\nNot Before: " + NotBefore;
            certString += "\nNot After: " + NotAfter;
            certString += "\nKey Usage: " + KeyUsages;
            certString += "\nPublic Modulus Bit Length: " + PublicModulusBitLength;
            certString += "\nAlgorithm Name: " + SignatureAlgorithmName;

            // Each SAN entry gets its own "type: value" line; a null identifier or algorithm name
            // prints as empty text.
            Tuple<string, string>[] sans = SubjectAlternativeNames;
            foreach (Tuple<string, string> keyval in sans)
            {
                certString += "\n" + keyval.Item1 + ": " + keyval.Item2;
            }

            certString += "\nThumbprint: " + Thumbprint;
            certString += "\nSubject Key Identifier: " + SubjectKeyIdentifier;

            return certString;
        }


    }
}
