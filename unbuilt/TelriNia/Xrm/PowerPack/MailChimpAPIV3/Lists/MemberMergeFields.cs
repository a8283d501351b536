/*
 * Maps four merge values to the uppercase keys FNAME, LNAME, OTYPE and OID through DataContract
 * serialization, and leaves out any that are null.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class MemberMergeFields
    {
        #region Constructors
        public MemberMergeFields()
        {
        
        }
        #endregion

        #region Properties
        /// <summary>
        /// The Name sets the serialized key, so renaming the property leaves the output key
        /// unchanged.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "FNAME")]
        public string FirstName { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "LNAME")]
        public string LastName { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "OTYPE")]
        public string OType { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "OID")]
        public string OId { get; set; }

        #endregion
    }
}
