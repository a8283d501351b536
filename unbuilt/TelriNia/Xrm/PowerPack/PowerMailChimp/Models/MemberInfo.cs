/*
 * Carries one member's name, email address and identifiers, together with a list's id, entity type
 * and name, as a data contract whose serialized keys match its property names. The constructors
 * fill different parts. One fills everything, one fills only the member fields and one fills only
 * the list fields. The rest stay at their defaults.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Models
{
    [DataContract]
    public class MemberInfo
    {
        /// <summary>
        /// Leaves every property at its default: strings are null and EntityType and OType are 0.
        /// </summary>
        public MemberInfo() { }
        public MemberInfo(string mailChimpListId, int entityType, string listName, string firstName, string lastName, string emailAddress, string id, string oId, int oType, string marketingGroups)
        {
            MailChimpListId = mailChimpListId;
            EntityType = entityType;
            ListName = listName;
            FirstName = firstName;
            LastName = lastName;
            EmailAddress = emailAddress;
            Id = id;
            OId = oId;
            OType = oType;
            MarketingGroups = marketingGroups;
        }

        /// <summary>
        /// Member-only form. MailChimpListId and ListName stay null and EntityType stays 0.
        /// </summary>
        public MemberInfo(string firstName, string lastName, string emailAddress, string id, string oId, int oType, string marketingGroups)
        {
            FirstName = firstName;
            LastName = lastName;
            EmailAddress = emailAddress;
            Id = id;
            OId = oId;
            OType = oType;
            MarketingGroups = marketingGroups;
        }

        /// <summary>
        /// List-only form. Every member field stays null and OType stays 0.
        /// </summary>
        public MemberInfo(string mailChimpListId, int entityType, string listName)
        {
            MailChimpListId = mailChimpListId;
            EntityType = entityType;
            ListName = listName;
        }

        [DataMember]
        public string MailChimpListId { get; set; }

        [DataMember]
        public int EntityType { get; set; }

        [DataMember]
        public string ListName { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public string EmailAddress { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public int OType { get; set; }

        [DataMember]
        public string OId { get; set; }

        [DataMember]
        public string MarketingGroups { get; set; }

        /// <summary>
        /// Each entry pairs a FieldName with a FieldValue. No constructor creates this list, so it
        /// is null until assigned.
        /// </summary>
        [DataMember]
        public List<MergeTag> MergeTags { get; set; }
    }

    [DataContract]
    public class MergeTag
    {
        [DataMember]
        public string FieldName { get; set; }

        [DataMember]
        public string FieldValue { get; set; }
    }
}
