/*
 * Severity levels for a campaign checklist item; plain EnumMember makes each member name its
 * serialized text.
 */
namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum CamapaignCheckListItemType
    {
        [EnumMember]
        success,

        [EnumMember]
        warning,

        [EnumMember]
        error
    }  
}
