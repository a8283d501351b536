using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
	/// <summary>
	/// Filters for searching campaigns. Each DateTime is a non-nullable value whose default is
	/// DateTime.MinValue. A filter that is never set equals that default, is left out when written
	/// and so does not limit the results. Type and Status are raw strings that are not checked
	/// here.
	/// </summary>
	[DataContract]
	public sealed class CampaignFilters
	{
        /// <summary>
        /// The campaign type. Possible Values: regular, plaintext, absplit, rss, variate
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "type")]
		public string Type { get; set; }
        /// <summary>
        /// The status of the campaign.Possible Values: save, paused, schedule, sending, sent
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "status")]
        public string Status { get; set; }
        /// <summary>
        /// Restrict results to campaigns sent after a specific date- format as "2015-10-21T15:41:36+00:00"
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "since_send_time")]
        public DateTime SendSince { get; set; }
        /// <summary>
        /// Restrict results to campaigns sent before a specific date- format as "2015-10-21T15:41:36+00:00"
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "before_send_time")]
        public DateTime SendBefore { get; set; }
        /// <summary>
        /// Restrict results to campaigns created after a specific date- format as "2015-10-21T15:41:36+00:00"
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "since_create_time")]
        public DateTime CreatedSince { get; set; }
        /// <summary>
        /// Restrict results to campaigns created before a specific date- format as "2015-10-21T15:41:36+00:00"
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "before_create_time")]
		public DateTime CreatedBefore { get; set; }
	}
}
