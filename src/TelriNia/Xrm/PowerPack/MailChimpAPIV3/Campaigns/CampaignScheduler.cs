/*
 * Schedule payload; neither member sets EmitDefaultValue = false, so an unset ScheduleTime or a
 * false TimeWarp is still written.
 */
namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class CampaignScheduler
    {
        [DataMember(Name = "schedule_time")]
        public DateTime ScheduleTime { get; set; } 

        [DataMember(Name = "timewarp")]
        public bool TimeWarp { get; set; }    
    }
}
