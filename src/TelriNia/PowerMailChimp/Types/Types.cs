/*
 * Holds the shapes that the client fills from API answers, and the names of CRM entities; no type
 * here does more than store values. MCList and MCDict add nothing to List and Dictionary, and
 * MCNull pairs a value with a flag that says whether it was given. The nested namespaces group the
 * shapes by area: folders, campaigns and their segments, campaign content and abuse stats, list
 * members, and the entity names of the blast plug-in. Most classes take their values in a
 * constructor and keep them as settable properties.
 */
using System;
using System.Collections.Generic;

namespace TelriNia.PowerMailChimp.Types
{
    /// <summary>A list as the API returns it.</summary>
    public class MCList<T> : List<T>
    {
    }

    /// <summary>A dictionary as the API returns it.</summary>
    public class MCDict<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }

    /// <summary>A value that the API may leave out.</summary>
    public struct MCNull<T>
    {
        /// <summary>
        /// Value means something only when HasValue is true. A default MCNull&lt;int&gt; has
        /// HasValue false and Value 0, so an unset count reads as absent, not as zero.
        /// </summary>
        public T Value { get; set; }
        public bool HasValue { get; set; }
    }

    /// <summary>A folder of the account.</summary>
    public static class Folder
    {
        /// <summary>
        /// FoldersList sends the member name lowercased as the folder type, so a new member must
        /// match an API type in that form.
        /// </summary>
        public enum Type
        {
            Template,
            Campaign
        }
    }

    /// <summary>A date from the API; a blank date keeps default(DateTime).</summary>
    public class MCDateTime
    {
        /// <summary>
        /// Because this is a class, a property of this type can be null as well as hold
        /// default(DateTime).
        /// </summary>
        public DateTime Value { get; set; }
    }
}

namespace TelriNia.PowerMailChimp.Types.Campaign
{
    /// <summary>How the conditions of a segment combine, in the spellings of the API's versions.</summary>
    public enum Match
    {
        /// <summary>
        /// Any and any, and Or and OR, are separate members with separate values (1 and 4, 3 and
        /// 5), so a comparison against one spelling does not match the other.
        /// </summary>
        All,
        Any,
        And,
        Or,
        any,
        OR
    }

    /// <summary>A campaign's status; parsed from the API's text without regard to case.</summary>
    public enum Status
    {
        /// <summary>
        /// Save has the value 0, so it is also the default of an unset Status.
        /// </summary>
        Save,
        Paused,
        Schedule,
        Sending,
        Sent
    }

    /// <summary>Which campaigns Campaigns(Filter) lists.</summary>
    public class Filter
    {
        public string CampaignID { get; set; }
        /// <summary>
        /// These are nullable, so each can be left unset.
        /// </summary>
        public DateTime? SendtimeStart { get; set; }
        public DateTime? SendtimeEnd { get; set; }
        /// <summary>
        /// This is a string, unlike the Status enum that CampaignsDataItem uses.
        /// </summary>
        public string Status { get; set; }
    }

    /// <summary>The campaigns found, and how many there are in all.</summary>
    public class Campaigns
    {
        /// <summary>
        /// Total and Data are stored independently, and nothing here keeps Total equal to
        /// Data.Count.
        /// </summary>
        public Campaigns(int total, MCList<CampaignsDataItem> data)
        {
            Total = total;
            Data = data;
        }

        public int Total { get; set; }
        public MCList<CampaignsDataItem> Data { get; set; }
    }

    public class CampaignsDataItem
    {
        /// <summary>
        /// Title and SegmentOpts are not set here and stay null until assigned.
        /// </summary>
        public CampaignsDataItem(string id, Status status, string subject, MCDateTime sendTime)
        {
            Id = id;
            Status = status;
            Subject = subject;
            SendTime = sendTime;
        }

        public string Id { get; set; }
        public Status Status { get; set; }
        public string Subject { get; set; }
        public string Title { get; set; }
        public MCDateTime SendTime { get; set; }
        public SegmentOptions SegmentOpts { get; set; }
    }

    /// <summary>A campaign's segment: its conditions and how they combine.</summary>
    public class SegmentOptions
    {
        /// <summary>
        /// The condition list is stored as given, by reference.
        /// </summary>
        public SegmentOptions(Match match, List<SegmentCondition> conditions)
        {
            Match = match;
            Conditions = conditions;
        }

        public Match Match { get; set; }
        public List<SegmentCondition> Conditions { get; set; }
    }

    /// <summary>One condition of a campaign's segment.</summary>
    public class SegmentCondition
    {
        /// <summary>
        /// Extra and ValueList are not set here and stay null until assigned.
        /// </summary>
        public SegmentCondition(string field, string op, string value)
        {
            Field = field;
            Op = op;
            Value = value;
        }

        public string Field { get; set; }
        public string Op { get; set; }
        public string Value { get; set; }
        public string Extra { get; set; }
        public MCList<string> ValueList { get; set; }
    }
}

namespace TelriNia.PowerMailChimp.Types.Campaign.Content
{
    /// <summary>A campaign's plain content.</summary>
    public class Base
    {
        public string Text { get; set; }
    }
}

namespace TelriNia.PowerMailChimp.Types.Campaign.Stats
{
    public class AbuseReport
    {
        public AbuseReport(MCDateTime date, string type, string email)
        {
            Date = date;
            Type = type;
            Email = email;
        }

        /// <summary>
        /// Unlike MemberStaticSegment.DateAdded, this date is held as an MCDateTime rather than as
        /// text.
        /// </summary>
        public MCDateTime Date { get; set; }
        public string Type { get; set; }
        public string Email { get; set; }
    }

    public class AbuseReportData
    {
        /// <summary>
        /// As in Campaigns, Total is not checked against Data.Count.
        /// </summary>
        public AbuseReportData(int total, MCList<AbuseReport> data)
        {
            Total = total;
            Data = data;
        }

        public int Total { get; set; }
        public MCList<AbuseReport> Data { get; set; }
    }
}

namespace TelriNia.PowerMailChimp.Types.List
{
    public enum EmailType
    {
        /// <summary>
        /// Html has the value 0, so it is the default of an unset EmailType.
        /// </summary>
        Html,
        Text
    }

    /// <summary>A member's merge values, by tag.</summary>
    public class Merges : Dictionary<string, string>
    {
    }

    public class EmailError
    {
        public EmailError(string email, string error)
        {
            Email = email;
            Error = error;
        }

        public string Email { get; set; }
        public string Error { get; set; }
    }

    public class Geo
    {
        public Geo(double latitude, double longitude, int dstOff, int gmtOff, string timezone, string region, string countryCode)
        {
            Latitude = latitude;
            Longitude = longitude;
            DstOff = dstOff;
            GmtOff = gmtOff;
            Timezone = timezone;
            Region = region;
            CountryCode = countryCode;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public int DstOff { get; set; }
        public int GmtOff { get; set; }
        public string Timezone { get; set; }
        public string Region { get; set; }
        public string CountryCode { get; set; }
    }

    public class Client
    {
        public Client(string name, string iconUrl)
        {
            Name = name;
            IconUrl = iconUrl;
        }

        public string Name { get; set; }
        public string IconUrl { get; set; }
    }

    /// <summary>
    /// DateAdded stays the API's text and is not parsed into a DateTime.
    /// </summary>
    public class MemberStaticSegment
    {
        public MemberStaticSegment(int id, string name, string dateAdded)
        {
            Id = id;
            Name = name;
            DateAdded = dateAdded;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string DateAdded { get; set; }
    }

    /// <summary>One member of a list as listMemberInfo gives it.</summary>
    public class MemberInfoDataItem
    {
        /// <summary>
        /// Every property is set from this constructor in declared order; WebIdText and WebId are
        /// separate values, one a string and one an int.
        /// </summary>
        public MemberInfoDataItem(string webIdText, string id, EmailType emailType, string status, string ipSignup, int memberRating,
            MCDateTime timestamp, int webId, string euid, Merges merges, string ipOpt, MCDateTime lastChanged,
            MCDict<string, string> lists, Geo geo, MCList<Client> clients, MCList<MemberStaticSegment> staticSegments)
        {
            WebIdText = webIdText;
            Id = id;
            EmailType = emailType;
            Status = status;
            IpSignup = ipSignup;
            MemberRating = memberRating;
            Timestamp = timestamp;
            WebId = webId;
            Euid = euid;
            Merges = merges;
            IpOpt = ipOpt;
            LastChanged = lastChanged;
            Lists = lists;
            Geo = geo;
            Clients = clients;
            StaticSegments = staticSegments;
        }

        public string WebIdText { get; set; }
        public string Id { get; set; }
        public EmailType EmailType { get; set; }
        public string Status { get; set; }
        public string IpSignup { get; set; }
        public int MemberRating { get; set; }
        public MCDateTime Timestamp { get; set; }
        public int WebId { get; set; }
        public string Euid { get; set; }
        public Merges Merges { get; set; }
        public string IpOpt { get; set; }
        public MCDateTime LastChanged { get; set; }
        public MCDict<string, string> Lists { get; set; }
        public Geo Geo { get; set; }
        public MCList<Client> Clients { get; set; }
        public MCList<MemberStaticSegment> StaticSegments { get; set; }
    }

    public class MemberInfo
    {
        /// <summary>
        /// The counts are MCNull, so an answer without them can be told apart from a count of zero;
        /// Data and Errors are stored as given.
        /// </summary>
        public MemberInfo(MCNull<int> successCount, MCNull<int> errorCount, MCList<MemberInfoDataItem> data, MCList<EmailError> errors)
        {
            SuccessCount = successCount;
            ErrorCount = errorCount;
            Data = data;
            Errors = errors;
        }

        public MCNull<int> SuccessCount { get; set; }
        public MCNull<int> ErrorCount { get; set; }
        public MCList<MemberInfoDataItem> Data { get; set; }
        public MCList<EmailError> Errors { get; set; }
    }
}

namespace TelriNia.PowerMailChimp.Types.Member
{
    /// <summary>The CRM entities of ExtensionPlugin.SendBlast.VarifyListsAndSendBlast: members, their blast actions and queue, and the blast.</summary>
    public static class Member
    {
        /// <summary>
        /// These are the logical names of the CRM entities; as const strings, they are compiled
        /// into the code that uses them.
        /// </summary>
        public const string EntityLogicalName = "ba_member";
    }

    public static class BlastAction
    {
        public const string EntityLogicalName = "ba_blastaction";
    }

    public static class BlastMemberQueue
    {
        public const string EntityLogicalName = "ba_blastmemberqueue";
    }

    public static class Blast
    {
        public const string EntityLogicalName = "ba_blast";
    }
}
