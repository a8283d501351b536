/*
 * Gathers CRM logical names as constants in nested static classes: an entity class holds its
 * logical name, and its Columns class holds attribute names. Some names appear more than once,
 * such as timezonedefinition here and in PmcTimeZone; only PowerMailChimpList.EntityLogicalName is
 * tied to another constant, and the other copies are separate literals that must be kept equal by
 * hand.
 */
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Types
{
    /// <summary>The CRM entities that ExtensionPlugin.ScheduleBlast reads and writes.</summary>
    public static class Entities
    {
        public const string PowerMailChimpSettings = "pmc_powermailchimpsettings";
        /// <summary>
        /// The built-in marketing list entity, list, carrying the extra pmc_ columns below rather
        /// than an entity of its own.
        /// </summary>
        public const string PowerMailChimpList = "list";
        public const string CrmTimeZoneDefinitionBase = "timezonedefinition";
        public const string TimeZoneRule = "timezonerule";
    }

    public static class PowerMailChimpSettings
    {
        public static class Columns
        {
            public const string PowerMailChimpSettingsName = "pmc_name";
            public const string PowerMailChimpSettingsValue = "pmc_value";
        }
    }

    public static class AccountApiKey
    {
        public static class Columns
        {
            /// <summary>The settings row "mailchimp.accountapikey" holds the MailChimp API key.</summary>
            public const string AccountApiKey = "accountapikey";
        }
    }

    public static class Contact
    {
        public const string EntityLogicalName = "contact";

        public static class Columns
        {
            /// <summary>
            /// contactid is both the contact's key and the listmember column pointing to it, so Id
            /// here and ListMember.Columns.Contact are one string under two names.
            /// </summary>
            public const string Id = "contactid";
            public const string FirstName = "firstname";
        }
    }

    public static class ListMember
    {
        public const string EntityLogicalName = "listmember";

        public static class Columns
        {
            public const string Contact = "contactid";
            public const string List = "listid";
            public const string CreatedOn = "createdon";
            /// <summary>The contact's MailChimp list (a lookup to the contact on the marketing list).</summary>
            public const string MyList = "pmc_mylist";
        }
    }

    /// <summary>The marketing list, with the schedule columns the extension writes.</summary>
    public static class PowerMailChimpList
    {
        /// <summary>
        /// A const defined from another const, so it always equals Entities.PowerMailChimpList at
        /// compile time.
        /// </summary>
        public const string EntityLogicalName = Entities.PowerMailChimpList;

        public static class Columns
        {
            public const string SentStatus = "pmc_sentstatus";
            public const string ExecutionStatus = "pmc_executionstatus";
            public const string ScheduledStatus = "pmc_scheduledstatus";
            public const string ScheduledTime = "pmc_scheduledtime";
        }
    }

    public static class CrmTimeZoneDefinitionBase
    {
        public static class Columns
        {
            /// <summary>
            /// The same strings as PmcTimeZone.SiTimeZoneCode and, for standardname,
            /// PmcTimeZone.StandardName, kept in step only by hand.
            /// </summary>
            public const string TimeZoneCode = "timezonecode";
            public const string Bias = "bias";
        }
    }

    public static class TimeZoneRule
    {
        public static class Columns
        {
            public const string StandardName = "standardname";
        }
    }
}
