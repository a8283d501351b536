using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    /// <summary>
    /// Data contract for one list member; it also carries errorcode and errordetail, so a single
    /// type can be read from either a member payload or an error payload. EmitDefaultValue = false
    /// on every member means unset values are left out of the JSON entirely.
    /// </summary>
    [DataContract]
    public class Member
    {
        #region Constructors

        /// <summary>
        /// Kept as an explicit parameterless constructor; MergeFields, Interests, Statistics and
        /// Location start null, so callers must check before indexing or reading them.
        /// </summary>
        public Member()
        {
        
        }

        #endregion

        #region Properties

        //Member
        // The MD5 hash of the lowercase version of the list member's email address.
        [DataMember(EmitDefaultValue = false, Name = "id")]
        public string Id { get; set; }

        //The email address for a list member. This value cannot be updated for existing list members
        [DataMember(EmitDefaultValue = false, Name = "email_address")]
        public string EmailAddress { get; set; }

        //An identifier for the address across all of MailChimp.
        [DataMember(EmitDefaultValue = false, Name = "unique_email_id")]
        public string UniqueEmailId { get; set; }

        //Type of email this member asked to get ('html' or 'text'). Possible Values: html, text
        [DataMember(EmitDefaultValue = false, Name = "email_type")]
        public string EmailType { get; set; }

        //Subscriber's current status. Possible Values: subscribed, unsubscribed, cleaned, pending
        [DataMember(EmitDefaultValue = false, Name = "status")]
        public string Status { get; set; }

        //Subscriber's current status.Possible Values: subscribed, unsubscribed, cleaned, pending, transactional, archived
        [DataMember(EmitDefaultValue = false, Name = "status_if_new")]
        public string StatusIfNew { get; set; }

        // A dictionary of merge field values for the list.
        [DataMember(EmitDefaultValue = false, Name = "merge_fields")]
        public Dictionary<string, string> MergeFields { get; set; }

        // The key of this object's properties is the ID of the interest in question.
        [DataMember(EmitDefaultValue = false, Name = "interests")]
        public Dictionary<string, bool> Interests { get; set; }

        // Open and click rates for this subscriber.
        [DataMember(EmitDefaultValue = false, Name = "stats")]
        public Stats Statistics { get; set; }

        // IP address the subscriber signed up from.
        [DataMember(EmitDefaultValue = false, Name = "ip_signup")]
        public string IPSignup { get; set; }

        // The date and time the subscriber signed up for the list in ISO 8601 format.
        [DataMember(EmitDefaultValue = false, Name = "timestamp_signup")]
        public string TimeStampSignup { get; set; }

        // The IP address the subscriber used to confirm their opt-in status.
        [DataMember(EmitDefaultValue = false, Name = "ip_opt")]
        public string IPOpt { get; set; }

        // The date and time the subscriber confirmed their opt-in status in ISO 8601 format.
        [DataMember(EmitDefaultValue = false, Name = "timestamp_opt")]
        public string TimeStampOpt { get; set; }

        // Star rating for this member, between 1 and 5.
        [DataMember(EmitDefaultValue = false, Name = "member_rating")]
        public int MemberRating { get; set; }

        // The date and time the member's info was last changed in ISO 8601 format.
        [DataMember(EmitDefaultValue = false, Name = "last_changed")]
        public string LastChanged { get; set; }

        // If set/detected, the subscriber's language.
        [DataMember(EmitDefaultValue = false, Name = "language")]
        public string Language { get; set; }

        // VIP status for subscriber.
        [DataMember(EmitDefaultValue = false, Name = "vip")]
        public bool VIP { get; set; }

        // The list member's email client.
        [DataMember(EmitDefaultValue = false, Name = "email_client")]
        public string EmailClient { get; set; }

        // Location information for the subscriber.
        [DataMember(EmitDefaultValue = false, Name = "location")]
        public Location Location { get; set; }

        // The list ID.
        [DataMember(EmitDefaultValue = false, Name = "list_id")]
        public string ListId { get; set; }

        //ErrorDetail
        // A string that identifies the error code that occurred.
        [DataMember(EmitDefaultValue = false, Name = "errorcode")]
        public string ErrorCode { get; set; }

        // A description of the error that occurred.
        [DataMember(EmitDefaultValue = false, Name = "errordetail")]
        public string ErrorDetail { get; set; }

        #endregion
    }
}
