/*
 * Campaign content source kinds; plain EnumMember makes each member name, such as drag_and_drop,
 * its exact serialized value.
 */
namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    using System.Runtime.Serialization;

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
