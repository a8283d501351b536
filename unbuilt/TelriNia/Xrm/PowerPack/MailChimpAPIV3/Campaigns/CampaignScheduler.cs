/*
 * Data contract for scheduling a campaign; neither member sets EmitDefaultValue=false, so a
 * default DateTime and false are still written out.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    [DataContract]
    public class CampaignScheduler
    {
        [DataMember(Name = "schedule_time")]
        public DateTime ScheduleTime { get; set; }

        [DataMember(Name = "timewarp")]
        public bool TimeWarp { get; set; }
    }
}
