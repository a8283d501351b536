/*
 * Defines data contracts that map a member list and its members to snake_case JSON field names,
 * for use by a data contract serializer. ListOfMembers holds Member records, and each Member may
 * nest a Location and a Stats object. Every member uses EmitDefaultValue = false, so when writing,
 * nulls, zeros and false are left out rather than written.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    /// <summary>
    /// TotalItems is set apart from Members, and nothing here keeps it equal to Members.Count.
    /// </summary>
    [DataContract]
    public class ListOfMembers
    {
        /// <summary>
        /// Starts Members as an empty list so code building a request can call Members.Add at once.
        /// Data contract serializers skip constructors when reading, so a payload without "members"
        /// leaves it null.
        /// </summary>
        public ListOfMembers()
        {
            Members = new List<Member>();
        }

        /// <summary>
        /// An empty list is not a default value, so it is still written as an empty array; only a
        /// null list is omitted.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "members")]
        public List<Member> Members { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "list_id")]
        public string ListId { get; set; }

        /// <summary>
        /// Because 0 is the default for int, a TotalItems of 0 is not written at all.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "total_items")]
        public int TotalItems { get; set; }
    }

    [DataContract]
    public class Member
    {
        [DataMember(EmitDefaultValue = false, Name = "id")]
        public string Id { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "email_address")]
        public string EmailAddress { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "unique_email_id")]
        public string UniqueEmailId { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "email_type")]
        public string EmailType { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "status")]
        public string Status { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "status_if_new")]
        public string StatusIfNew { get; set; }

        /// <summary>
        /// Merge values are typed as strings, so a numeric value must already be formatted as text.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "merge_fields")]
        public Dictionary<string, string> MergeFields { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "interests")]
        public Dictionary<string, bool> Interests { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "stats")]
        public Stats Statistics { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "ip_signup")]
        public string IPSignup { get; set; }

        /// <summary>
        /// Signup, opt-in and last-changed times stay as the raw strings; no date parsing happens
        /// in this type.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "timestamp_signup")]
        public string TimeStampSignup { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "ip_opt")]
        public string IPOpt { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "timestamp_opt")]
        public string TimeStampOpt { get; set; }

        /// <summary>
        /// A rating of 0 and a VIP of false look the same as unset on output, because both are
        /// defaults and are omitted.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "member_rating")]
        public int MemberRating { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "last_changed")]
        public string LastChanged { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "language")]
        public string Language { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "vip")]
        public bool VIP { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "email_client")]
        public string EmailClient { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "location")]
        public Location Location { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "list_id")]
        public string ListId { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "errorcode")]
        public string ErrorCode { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "errordetail")]
        public string ErrorDetail { get; set; }
    }

    [DataContract]
    public class Location
    {
        /// <summary>
        /// A latitude or longitude of exactly 0.0, and a zero GMT or DST offset, are omitted on
        /// output for the same reason.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "latitude")]
        public double Latitude { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "longitude")]
        public double Longitude { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "gmtoff")]
        public int GMTOff { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "dstoff")]
        public int DSTOff { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "country_code")]
        public string CountryCode { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "timezone")]
        public string TimeZone { get; set; }
    }
}
