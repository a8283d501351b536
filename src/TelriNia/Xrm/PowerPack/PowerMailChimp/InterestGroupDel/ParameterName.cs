/*
 * Holds as constants the CRM names the InterestGroupDel plug-in works with: a plug-in
 * configuration entity with its name and value attributes, list and interest attributes, and the
 * entity and attributes of its log records.
 */
namespace TelriNia.Xrm.PowerPack.PowerMailChimp.InterestGroupDel
{
    /// <summary>The CRM names that the InterestGroupDel plug-in reads.</summary>
    public static class ParameterName
    {
        public const string Entity = "telrinia_pluginconfiguration";
        public const string PluginConfigurationName = "telrinia_name";
        public const string PluginConfigurationValue = "telrinia_value";
        public const string APIKeyName = "MailChimpAPIKey";
        public const string PreImage = "PreImage";
        public const string MailChimpListId = "telrinia_mailchimplistid";
        public const string InterestGroupingName = "telrinia_interestgroupingname";
        public const string InterestGroupName = "telrinia_interestgroupname";
    }

    /// <summary>Where the InterestGroupDel plug-in logs.</summary>
    public static class GlobalSettings
    {
        public const string Entity_PluginLogName = "telrinia_pluginlog";
        public const string EntityLog_AttributeLogLevel = "telrinia_loglevel";
        public const string EntityLog_AttributeLogMessage = "telrinia_logmessage";
        /// <summary>
        /// A literal copy of the namespace, so moving the namespace leaves this name as it is.
        /// </summary>
        public const string LogPluginName = "TelriNia.Xrm.PowerPack.PowerMailChimp.InterestGroupDel";
    }
}
