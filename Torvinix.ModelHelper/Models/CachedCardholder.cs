/*
 * Cached snapshots of a cardholder, a credential and a cardholder group. Each holds scalar fields
 * plus Guid lists of linked entities. The cardholder and credential comparisons check the scalar
 * fields and ignore the lists.
 */
using System;
using System.Collections.Generic;

namespace Torvinix.ModelHelper.Models
{
    public class CachedCardholder
    {
        public string name { get; set; }        
        public string fname { get; set; }        
        public string lname { get; set; }        
        /// <summary>
        /// The dates default to the widest range, MinValue to MaxValue, rather than null, though
        /// the type allows null.
        /// </summary>
        public DateTime? activationdate { get; set; } = DateTime.MinValue; 
        public DateTime? expirationdate { get; set; } = DateTime.MaxValue;          
        public string status { get; set; }
        public string expirationtype { get; set; }
        public List<Guid> credentials { get; } = new List<Guid>();
        public List<Guid> accesrules { get; } = new List<Guid>();
        public string picturehash { get; set; }

        /// <summary>
        /// Compares the name parts, status, expiration type and both dates; the credential and rule
        /// lists and picturehash are ignored. Two null dates count as equal. Both instances must be
        /// non-null, and so must this instance's string fields, because Equals is called on them
        /// directly.
        /// </summary>
        public bool CompareData(CachedCardholder other)
        {
            if (this.name.Equals(other.name) &&
                this.fname.Equals(other.fname) &&
                this.lname.Equals(other.lname) &&
                this.status.Equals(other.status) &&
                this.expirationtype.Equals(other.expirationtype) &&
                this.activationdate == other.activationdate &&
                this.expirationdate == other.expirationdate)
            {
                return true;
            }
            return false;
        }
    }

    public class CachedCredential
    {    
        public string name { get; set; }
        public Guid cardholder { get; set; }        
        public DateTime? activationdate { get; set; } = DateTime.MinValue;
        public DateTime? expirationdate { get; set; } = DateTime.MaxValue;
        public string status { get; set; }
        public string expirationtype { get; set; }

        /// <summary>
        /// Same rule as the cardholder comparison, with the cardholder Guid in place of the name
        /// parts. Both instances and this instance's strings must be non-null.
        /// </summary>
        public bool CompareData(CachedCredential other)
        {
            if (this.name.Equals(other.name) &&
                this.cardholder == other.cardholder &&
                this.status.Equals(other.status) &&
                this.expirationtype.Equals(other.expirationtype) &&
                this.activationdate == other.activationdate &&
                this.expirationdate == other.expirationdate)
            {
                return true;
            }
            return false;
        }
    }

    public class CachedCardholderGroup
    {
        public List<Guid> cardholders { get; } = new List<Guid>();
        public List<Guid> accessrules { get; } = new List<Guid>();

        /// <summary>
        /// Copies both sequences into new lists, so later changes to the caller's collections do
        /// not show here. Both arguments must be non-null, because the List constructor throws on
        /// null.
        /// </summary>
        public CachedCardholderGroup(IEnumerable<Guid> cardholders, IEnumerable<Guid> accessRules)
        {
            this.cardholders =  new List<Guid>(cardholders);
            this.accessrules = new List<Guid>(accessRules);
        }
    }


}
