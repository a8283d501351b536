/*
 * Segment match modes, all or any, serialized under their member names.
 */
namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum SegmentMatch
    {
        [EnumMember]
        all,

        [EnumMember]
        any
    }
}
