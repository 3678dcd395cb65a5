using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using HelperLib;
using System.Globalization;
using PKIPinningSubsystem;


namespace PKISubsystem
{
    /// <summary>
    /// Represents the group of unique identifiers belonging to a certificate.
    /// </summary>
    public class UniqueCertificateIdentifier
    {
        /// <summary>
        /// Each certificate takes exactly this many consecutive strings in the flat string form
        /// used by Add and ToStringArray: issuer, serial, public key hash.
        /// </summary>
        public const int IDsCount = 3;

        /// <summary>
        /// Certificate Issuer Name.
        /// </summary>
        public string IssuerName;
        /// <summary>
        /// Certificate Serial Number.
        /// </summary>
        public string SerialNumber;
        /// <summary>
        /// Hash of the Certificate Public Key.
        /// </summary>
        public string PublicKeyHash;

        /// <summary>
        /// Default unexplicit constructor.
        /// </summary>
        public UniqueCertificateIdentifier()
        {
            // Must be explicitly initialized to empty strings, otherwise "null" values confuse"==" comparisons
            IssuerName = string.Empty;
            // All three fields start empty rather than null, so the Equals comparisons in
            // TrustedCertificateList do not hit null.
            SerialNumber = string.Empty;
            PublicKeyHash = string.Empty;
        }

        /// <summary>
        /// Constructor for a group of unique identifiers.
        /// </summary>
        /// <param name="issuerName">Certificate Issuer Name.</param>
        /// <param name="serialNumber">Certificate Serial Number.</param>
        /// <param name="publicKeyHash">Hash of the Certificate Public Key.</param>
        public UniqueCertificateIdentifier(string issuerName, string serialNumber, string publicKeyHash)
        {
            IssuerName = issuerName;
            // These values are stored as given. A null passed here is kept and can make
            // TrustedCertificateList.Equals throw.
            SerialNumber = serialNumber;
            PublicKeyHash = publicKeyHash;
        }

        /// <summary>
        /// Return a printable string with the group of unique identifiers.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return IssuerName + " : " + SerialNumber + " : " + PublicKeyHash;
        }
    }
    // end UniqueCertificateIdentifier

    /// <summary>
    /// Represents a list of trusted certificates (UniqueCertificateIdentifier wrapper).
    /// </summary>
    public class TrustedCertificateList
    {
        public List<UniqueCertificateIdentifier> TrustedCerts { get; set; }

        /// <summary>
        /// Private constructor for initialization reuse.
        /// </summary>
        private void ctor()
        {
            // Shared by both constructors so TrustedCerts is never null after construction.
            TrustedCerts = new List<UniqueCertificateIdentifier>();
        }

        /// <summary>
        /// Constructor for the empty certificate list.
        /// </summary>
        public TrustedCertificateList()
        {
            ctor();
        }

        /// <summary>
        /// Parameterized constructor.
        /// </summary>
        /// <param name="stringList">String array containing the trusted certificates representation.</param>
        public TrustedCertificateList(String[] stringList)
        {
            ctor();
            Add(stringList);
        }

        /// <summary>
        /// Appends the provided certificates to the list.
        /// </summary>
        /// <param name="toAdd">String array containing the certificates to add. Each certificate must be represented in three
        /// consecutive lines.</param>
        public void Add(String[] toAdd)
        {
            // Input is read as groups of three strings. For example, 6 strings make 2
            // certificates.
            int count = UniqueCertificateIdentifier.IDsCount;
            // A length that is not a multiple of three adds nothing at all, not even the complete
            // groups. For example, 7 strings add nothing.
            if (toAdd.Length % count != 0)
                return;
            // Because the length is a multiple of three, i + 2 always stays in range.
            for (int i = 0; i < toAdd.Length; i += count)
            {
                UniqueCertificateIdentifier cert = new UniqueCertificateIdentifier();
                cert.IssuerName = toAdd[i];
                cert.SerialNumber = toAdd[i + 1];
                cert.PublicKeyHash = toAdd[i + 2];
                TrustedCerts.Add(cert);
            }
        }

        /// <summary>
        /// Extracts a string array representing the certificates in this TrustedCertificateList element.
        /// </summary>
        /// <returns>A string array with the representation.</returns>
        public string[] ToStringArray()
        {
            // Produces the inverse layout of Add, three strings per certificate, so the output can
            // be fed back into Add.
            List<string> stringList = new List<string>();
            foreach (var t in TrustedCerts)
            {
                stringList.Add(t.IssuerName);
                stringList.Add(t.SerialNumber);
                stringList.Add(t.PublicKeyHash);
            }
            return stringList.ToArray();
        }

        /// <summary>
        /// Utility function that returns a string with the text representation of this element.
        /// </summary>
        /// <returns>A String representation of this element.</returns>
        public override string ToString()
        {
            var tempString = new StringBuilder();
            foreach (UniqueCertificateIdentifier cert in TrustedCerts)
            {
                tempString.Append(cert.IssuerName + ":" + cert.SerialNumber + " : " + cert.PublicKeyHash);
            }
            return tempString.ToString();
        }

        /// <summary>
        /// Order-sensitive comparison of the three fields, using ordinal, case-sensitive string
        /// equality.
        /// </summary>
        public override bool Equals(Object obj)
        {
            TrustedCertificateList listObj = obj as TrustedCertificateList;
            if (listObj == null)
            {
                return false;
            }
            if (listObj.TrustedCerts.Count != this.TrustedCerts.Count)
                return false;

            var thisEtor = this.TrustedCerts.GetEnumerator();
            var thatEtor = listObj.TrustedCerts.GetEnumerator();

            // The counts are already equal, so both enumerators end together.
            while (thisEtor.MoveNext() && thatEtor.MoveNext())
            {
                if (!thisEtor.Current.IssuerName.Equals(thatEtor.Current.IssuerName) ||
                    !thisEtor.Current.SerialNumber.Equals(thatEtor.Current.SerialNumber) ||
                    !thisEtor.Current.PublicKeyHash.Equals(thatEtor.Current.PublicKeyHash))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A sum of the hash codes of the identifiers' text, so equal lists hash alike. The sum
        /// does not depend on list order.
        /// </summary>
        public override int GetHashCode()
        {
            int hashValue = 0;
            foreach(var item in this.TrustedCerts)
            {
                hashValue += item.ToString().GetHashCode();
            }

            return hashValue;
        }
    }

    /// <summary>
    /// Represents a Pinning Rule database element.
    /// </summary>
    public class PinRule
    {
        /// <summary>
        /// Unique name for the pinning rule.
        /// </summary>
        private String _Name;
        public String Name
        {
            get { return _Name; }
            // Blank or whitespace values are ignored. A rule built with a blank name keeps its
            // previous name, which is null for a new rule.
            set { if (!String.IsNullOrWhiteSpace(value)) { _Name = value; } } //Essentially, "Name" cannot be changed
        }

        /// <summary>
        /// List of certificates pinned by the rule.
        /// </summary>
        private TrustedCertificateList _ReferencedCertificates;
        public TrustedCertificateList ReferencedCertificates
        {
            get { return _ReferencedCertificates; }
            set
            {
                // A null list is rejected, so ReferencedCertificates cannot be set to null through
                // this setter.
                if (value == null)
                {
                    throw new ArgumentException(Strings.STR_EmptyReferencedCertificates);
                }
                this._ReferencedCertificates = value;
            }
        }

        /// <summary>
        /// Expiration date for the rule configuration.
        /// </summary>
        private DateTime _Expiration;
        public DateTime Expiration
        {
            get { return _Expiration; }
        }

        /// <summary>
        /// Minimum key length accepted for certificates in the referenced certificates list.
        /// </summary>
        private int _MinKeyLength;
        public int MinKeyLength
        {
            get { return _MinKeyLength; }
            // Negative values are ignored and the previous value is kept, which is 0 for a new
            // rule.
            set { if (value >= 0) _MinKeyLength = value; }
        }

        /// <summary>
        /// Digest algorithms/salts that should be disallowed for certificates in the pinning rule.
        /// </summary>
        public DisallowedDigests DisallowedDigests;

        /// <summary>
        /// Country exclusive to be allowed by the pinning rule.
        /// </summary>
        public RegionInfo AllowedCountry;

        /// <summary>
        /// True what to check to ensure that Public key of final certificate in the chain also matches
        /// at least one of the rule certificates.
        /// </summary>
        public bool PublicKeyMatch;

        /// <summary>
        /// True when a certificate that does not match the rule is to be refused, not only reported.
        /// </summary>
        public bool BlockingRule;

        /// <summary>
        /// Rule unique identifier, used for record indexing.
        /// </summary>
        public int id;
        /// <summary>
        /// Process-wide counter shared by all rules. It is incremented without synchronization, and
        /// ids start at 1.
        /// </summary>
        private static Int32 RID; //Initialized to 0

        /// <summary>
        /// Internal flag that controls the behaviour of Equal() for PinRule which is used to insert/delete
        /// items in the PinRuleListClass. false: Default mode implements implicit value equality. True: Use a lightweight reference equality.
        /// </summary>
        internal static bool EqualByRef = false; // By default, PinnedRuleListClass needs value equality

        /// <summary>
        /// Default unexplicit constructor.
        /// </summary>
        public PinRule()
        {
            DateTime now = DateTime.Now;
            _Expiration = now.AddYears(1);
            // Each new rule takes the next id from the shared counter.
            id = ++RID;
        }

        /// <summary>
        /// Constructor for a Pinning Rule database element.
        /// </summary>
        /// <param name="Name">Rule unique identifier.</param>
        /// <param name="ReferencedCertificates">List of certificates pinned by the rule.</param>
        /// <param name="Expiration">Pinning Rule expiraton date.</param>
        /// <param name="MinKeyLength">Minimum key length accepted for certificates in the referenced certificates list.</param>
        /// <param name="DisallowedDigests">Digest algorithms/salts that should be disallowed for certificates in the pinning rule.</param>
        /// <param name="AllowedCountry">Country exclusive to be allowed by the pinning rule.</param>
        /// <param name="PublicKeyMatch">Flag set to true to check to ensure that Public key of final certificate in the chain also matches.</param>
        public PinRule(String Name, TrustedCertificateList ReferencedCertificates, DateTime Expiration, Int32 MinKeyLength,
            DisallowedDigests DisallowedDigests, RegionInfo AllowedCountry, Boolean PublicKeyMatch)
        {
            // The id is assigned before the setters run, so a rejected ReferencedCertificates
            // value, which throws, has still used up an id.
            this.id = ++RID;
            this.Name = Name;
            this.ReferencedCertificates = ReferencedCertificates;
            this._Expiration = Expiration;
            this.MinKeyLength = MinKeyLength;
            this.DisallowedDigests = DisallowedDigests;
            this.AllowedCountry = AllowedCountry;
            this.PublicKeyMatch = PublicKeyMatch;
        }

        /// <summary>
        /// Constructor for a Pinning Rule database element that may block what it does not match.
        /// </summary>
        /// <param name="BlockingRule">Flag set to true to refuse certificates that do not match the rule.</param>
        public PinRule(String Name, TrustedCertificateList ReferencedCertificates, DateTime Expiration, Int32 MinKeyLength,
            DisallowedDigests DisallowedDigests, RegionInfo AllowedCountry, Boolean PublicKeyMatch, Boolean BlockingRule)
            : this(Name, ReferencedCertificates, Expiration, MinKeyLength, DisallowedDigests, AllowedCountry, PublicKeyMatch)
        {
            this.BlockingRule = BlockingRule;
        }

        /// <summary>
        /// Returns a string with the rule unique identifier.
        /// </summary>
        /// <returns>A string representing the rule unique identifier.</returns>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Overriden to change semantics from reference equals to structural equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(Object obj)
        {
            // When EqualByRef is set, a structurally identical but distinct rule no longer
            // matches. RemoveByRef relies on this.
            if (EqualByRef == true)
                return object.ReferenceEquals(this, obj);

            PinRule p = obj as PinRule;
            if (p == null)
            {	// object is not a PinRule
                return false;
            }

            // The whole members must be compared, as favour not to match distinct objects with same name, it's cristically dangerous
            return (this.Name == p.Name && object.Equals(this.ReferencedCertificates, p.ReferencedCertificates)
                && this.Expiration == p.Expiration && this.MinKeyLength == p.MinKeyLength &&
                this.DisallowedDigests == p.DisallowedDigests && object.Equals(this.AllowedCountry, p.AllowedCountry) &&
                this.PublicKeyMatch == p.PublicKeyMatch);
        }

        /// <summary>
        /// For .NET to use Dictionaries correctly, i.e. for a dictionary to find the values correctly, 
        /// the GetHashCode() method needs to be overridden when the Equals() method is overridden. 
        /// </summary>
        /// <returns>The hash code for this object.</returns>
        public override Int32 GetHashCode()
        {
            Int32 hashValue = (this.Name ?? String.Empty).GetHashCode() + (this.ReferencedCertificates == null ? 0 : this.ReferencedCertificates.GetHashCode()) + this.Expiration.GetHashCode() + MinKeyLength.GetHashCode();
            // DisallowedDigests and AllowedCountry are added only when present, so a rule without them
            // hashes from the remaining fields only.
            if (this.DisallowedDigests != DisallowedDigests.None)
            {
                hashValue += DisallowedDigests.GetHashCode();
            }
            if (this.AllowedCountry != null)
            {
                hashValue += this.AllowedCountry.GetHashCode();
            }
            hashValue += this.PublicKeyMatch.GetHashCode();
            return hashValue;
        }
    }		//end PinRule

    /// <summary>
    /// Represents a list of Pinned Rules. Implements IEnumerable for list traversal.
    /// </summary>
    public class PinRuleListClass : List<PinRule>
    {
        /// <summary>
        /// Removes this exact instance rather than the first rule that is structurally equal. With
        /// value equality, List.Remove could drop a duplicate rule instead.
        /// </summary>
        internal void RemoveByRef(PinRule DupRule)
        {
            //This is a hack. We save state.
            bool original = PinRule.EqualByRef;
            // The static flag affects Equals on every rule in the process for as long as it is
            // set, and it is restored afterwards.
            PinRule.EqualByRef = true;
            this.Remove(DupRule);
            PinRule.EqualByRef = original;
        }

    }
}
