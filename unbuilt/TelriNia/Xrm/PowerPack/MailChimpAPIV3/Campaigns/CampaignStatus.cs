/*
 * Data contract enum whose members serialize under their own lowercase names, because no
 * EnumMember Value is given.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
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
