/*
 * Carries a member's merge values under the upper-case tags FNAME, LNAME, OTYPE and OID; any tag
 * left null is omitted from the JSON, so only the fields that were set are sent.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class MemberMergeFields
    {
        #region Properties

        [DataMember(EmitDefaultValue = false, Name = "FNAME")]
        public string FirstName { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "LNAME")]
        public string LastName { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "OTYPE")]
        public string OType { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "OID")]
        public string OId { get; set; }

        #endregion

        public MemberMergeFields()
        {
        }
    }
}
