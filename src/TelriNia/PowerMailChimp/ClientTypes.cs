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

    /// <summary>The result of adding members to a static segment: the count added and the errors.</summary>
    public sealed class ListStaticSegmentAddMembersResults
    {
        public int Success { get; set; }
        public List<ListStaticSegmentAddMembersError> Errors { get; set; } = new List<ListStaticSegmentAddMembersError>();
    }

    public sealed class ListStaticSegmentAddMembersError
    {
        public ListStaticSegmentAddMembersError(string code, string error, string email)
        {
            Code = code;
            Error = error;
            Email = email;
        }

        public string Code { get; set; }
        public string Error { get; set; }
        public string Email { get; set; }
    }

    /// <summary>One of the account's templates.</summary>
    public sealed class ListTemplatesResults
    {
        public ListTemplatesResults(int id, string name, string layout, string dateCreated, string type, bool active)
        {
            Id = id;
            Name = name;
            Layout = layout;
            DateCreated = dateCreated;
            Type = type;
            Active = active;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Layout { get; set; }
        public string DateCreated { get; set; }
        public string Type { get; set; }
        public bool Active { get; set; }
    }

    /// <summary>Which kinds of template to list.</summary>
    public sealed class Template_Types_Options
    {
        public bool User { get; set; } = true;
        public bool Gallery { get; set; }
        public bool Base { get; set; }
    }

    /// <summary>Whether inactive templates are listed too, or only they.</summary>
    public sealed class Template_Inactives_Options
    {
        public bool Include { get; set; }
        public bool Only { get; set; }
    }

    /// <summary>A template's default content, sections, source and preview.</summary>
    public sealed class TemplateInfo
    {
        public Dictionary<string, string> DefaultContent { get; set; }
        public List<string> Sections { get; set; }
        public string Source { get; set; }
        public string Preview { get; set; }
    }

    /// <summary>The kind of template asked for ("user", "gallery" or "base"; blank is "user").</summary>
    public sealed class Template_Info_Types_Options
    {
        public string Type { get; set; }
    }

    /// <summary>A folder of templates or campaigns.</summary>
    public sealed class FolderListResult
    {
        public int FolderId { get; set; }
        public string FolderName { get; set; }
        public string DateCreated { get; set; }
    }

    /// <summary>Which templates TemplatesList gives.</summary>
    public sealed class TemplateFilters
    {
        public string Category { get; set; }
        public string FolderID { get; set; }
        public bool IncludeDragDrop { get; set; }
    }

    /// <summary>The user templates that TemplatesList gives.</summary>
    public sealed class TemplateListResult
    {
        public List<TemplateListInfo> UserTemplates { get; set; } = new List<TemplateListInfo>();
    }

    public sealed class TemplateListInfo
    {
        public int TemplateID { get; set; }
        public string Name { get; set; }
        public string Layout { get; set; }
        public bool EditSource { get; set; }
        public string DateCreated { get; set; }
    }
}
