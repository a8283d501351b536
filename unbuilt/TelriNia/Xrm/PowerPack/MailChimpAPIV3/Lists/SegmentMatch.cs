using System.CodeDom.Compiler;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    /// <summary>
    /// An unset value is all, the member at 0; names are written as spelled.
    /// </summary>
    [DataContract]
    public enum SegmentMatch
    {
        [EnumMember]
        /// <summary>
        /// Return members who match all of your condition(s)
        /// </summary>
        all,

        [EnumMember]
        /// <summary>
        /// Return members match any of your condition(s)
        /// </summary>
        any,
    }
}
