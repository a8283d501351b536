/*
 * Data contract enum whose EnumMember entries have no Value, so each member is serialized by its
 * lowercase name.
 */
using System.CodeDom.Compiler;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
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
