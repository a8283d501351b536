/*
 * Campaign kinds such as regular, plaintext or absplit; EnumMember makes each member name the
 * serialized text, so renaming one changes it.
 */
namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    using System.Runtime.Serialization;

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
