using System.Collections.Generic;

namespace TelriNia.PowerMailChimp
{
    /// <summary>One subscriber of a list export, with the extra merge fields asked for.</summary>
    public sealed class MCUserInformation
    {
        public MCUserInformation(string firstName, string lastName, string email, string optinTime, string optinIP, string leid, Dictionary<MergeTagField, string> moreFields)
        {
            FirstName = firstName;
            LastName = lastName;
            Email = email;
            OptinTime = optinTime;
            OptinIP = optinIP;
            Leid = leid;
            MoreFields = moreFields;
        }

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string OptinTime { get; set; }
        public string OptinIP { get; set; }
        public string Leid { get; set; }
        public Dictionary<MergeTagField, string> MoreFields { get; set; }
    }

    /// <summary>The form field of an interest grouping; lowercased, the names are the API's types.</summary>
    public enum GroupingType
    {
        radiobutton,
        dropdown,
        checkboxes,
        hidden
    }

    /// <summary>One interest group of a grouping.</summary>
    public sealed class InterestGroup
    {
        public string Bit { get; set; }
        public string Name { get; set; }
        public string DisplayOrder { get; set; }
        public int Subscribers { get; set; }
    }

    public enum Field_Type
    {
        Text,
        Number
    }

    /// <summary>The options of a merge var to add or update.</summary>
    public sealed class MergeVar_Options
    {
        public Field_Type Field_Type { get; set; }
        public bool Req { get; set; }
        public bool Public { get; set; }
        public bool Show { get; set; }
        public string Default_Value { get; set; }
        public string NewTag { get; set; }
        public string NewName { get; set; }
    }

    /// <summary>The account behind an API key.</summary>
    public sealed class AccountDetails
    {
        public AccountDetails(string username, string apiKey, bool isTrial, bool hasActivated, string timezone)
        {
            Username = username;
            ApiKey = apiKey;
            IsTrial = isTrial;
            HasActivated = hasActivated;
            Timezone = timezone;
        }

        public string Username { get; set; }
        public string ApiKey { get; set; }
        public bool IsTrial { get; set; }
        public bool HasActivated { get; set; }
        public string Timezone { get; set; }
    }

    /// <summary>What an unsubscribe also does; a null option is not sent.</summary>
    public sealed class UnsubscribeOptions
    {
        public bool? DeleteMember { get; set; }
        public bool? SendGoodby { get; set; }
        public bool? SendNotify { get; set; }
    }
}
