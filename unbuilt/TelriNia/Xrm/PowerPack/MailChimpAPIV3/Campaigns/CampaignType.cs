/*
 * Data contract enum for campaign kinds; each member is serialized as its bare lowercase name
 * through EnumMember.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    [DataContract]
    public enum CampaignType
    {
        [EnumMember]
        regular,

        [EnumMember]
        plaintext,

        [EnumMember]
        absplit,

        [EnumMember]
        rss,

        [EnumMember]
        variate
    }
}
