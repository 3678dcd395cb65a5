using System;
using System.Collections.Generic;


namespace PKISubsystem
{
    /// <summary>
    /// Represents a list of Pinned Sites. Implements IEnumerable for list traversal.
    /// </summary>
    public class PinnedSiteListClass : List<PinnedSite>
    {
        public PinnedSiteListClass()
        {
        }

        public PinnedSiteListClass(List<PinnedSite> newPinnedSiteList) : base(newPinnedSiteList) { }
    }

    /// <summary>
    /// Represents a Pinned Site database element.
    /// </summary>
    public class PinnedSite
    {
        /// <summary>
        /// Server Name that will be pinned.
        /// </summary>
        public string DomainName { get; set; }
        /// <summary>
        /// Flag indicating whether the pinned site is active or not.
        /// </summary>
        public bool Active { get; set; }
        /// <summary>
        /// Number of times the entry has been triggered.
        /// </summary>
        private int _TriggeredCount;
        /// <summary>
        /// Read-only from outside. It is set only by the constructor or by Assign.
        /// </summary>
        public int TriggeredCount { get { return _TriggeredCount; } } //now a read-only attribute

        /// <summary>
        /// Referenced pinning Rule.
        /// </summary>
        public PinRule PinRuleRef;

        public PinnedSite()
        {
            _TriggeredCount = 0;
        }

        /// <summary>
        /// Lets a loaded entry carry its stored trigger count, which the public property cannot
        /// set.
        /// </summary>
        public PinnedSite(string DomainName, bool Active, int TriggeredCount, PinRule PinRuleMember)
        {
            this.DomainName = DomainName;
            this.Active = Active;
            this._TriggeredCount = TriggeredCount;
            this.PinRuleRef = PinRuleMember;
        }

        /// <summary>
        /// Copies field by field into this instance. PinRuleRef is shared with the source, not
        /// cloned.
        /// </summary>
        public void Assign(PinnedSite srcSite)
        {
            this.DomainName = srcSite.DomainName;
            this.Active = srcSite.Active;
            this._TriggeredCount = srcSite._TriggeredCount;
            this.PinRuleRef = srcSite.PinRuleRef;
        }

        /// <summary>
        /// Comparison between two PinnedSite objects. Only Domain Name is taken into account,
        /// since it is the unique key.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(Object obj)
        {
            PinnedSite p = obj as PinnedSite;
            if (p == null)
            {	// object is not a PinnedSite
                return false;
            }

            // Only the DomainName is taken into account, as it's the key in db
            return this.DomainName.Equals(p.DomainName, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// This takes an argument and is not an override, so collections never call it. It hashes
        /// only DomainName, with case-sensitive string hashing.
        /// </summary>
        public int GetHashCode(PinnedSite pinnedSite)
        {
            return pinnedSite.DomainName.GetHashCode();
        }

        public override int GetHashCode()
        {
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(this.DomainName);
        }
    }
}
