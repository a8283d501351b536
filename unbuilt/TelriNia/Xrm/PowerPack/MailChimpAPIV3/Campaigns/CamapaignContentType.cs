/*
 * Data contract enum for content kinds; with no EnumMember Value, a member such as drag_and_drop
 * is written exactly as named.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    [DataContract]
    public enum CamapaignContentType
    {
        [EnumMember]
        template,

        [EnumMember]
        drag_and_drop,

        [EnumMember]
        html,

        [EnumMember]
        url
    }
}
