/*
 * Campaign lifecycle states, each serialized by its lowercase member name;
 * CheckMailChimpCampaignStatus returns one of them.
 */
namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum CampaignStatus
    {
        [EnumMember]
        save,

        [EnumMember]
        paused,

        [EnumMember]
        schedule,

        [EnumMember]
        sending,

        [EnumMember]
        sent
    }  
}
