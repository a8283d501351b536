/*
 * Defines a CleanupExtensionBase subclass whose only behaviour is passing two fixed lists of
 * entity logical names to the base constructor; any use of those lists happens in the base class.
 */
using TelriNia.Xrm.PowerPack.Configuration;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
{
    /// <summary>
    /// The DataContract attribute lets DataContractSerializer handle this type, and the class
    /// declares no data members of its own.
    /// </summary>
    [DataContract]
    public class PowerMailChimpCleanupExtension : CleanupExtensionBase
    {
        /// <summary>
        /// The first array is LogicalName followed by nine pow_ names, and the second is a fixed
        /// list of other entity names. Each construction builds new arrays, so instances never pass
        /// the same array objects to the base.
        /// </summary>
        public PowerMailChimpCleanupExtension() : base(new string[] { LogicalName, "pow_snapshotsegment", "pow_snapshotsegment_definition", "pow_definition", "pow_interest", "pow_interestcategory", "pow_emailstopublish", "pow_campaignstopublish", "pow_integrationsync", "pow_synctask" }, new string[] { "activityfileattachment", "activityparty", "bulkdeletefailure", "connection", "duplicaterecord",
                "recommendationmodelmapping", "recommendationtype", "team", "salesliterature", "connectionrole",
                "topic", "asyncoperation", "connector",
                "role", "annotation", "organizationui", "sharepointdocumentlocation", "workflowlog",
                "attributemap", "behaviordefinition", "message", "defaultrecommendation", "dependency", "hierarchyrule", "comment", "listmember", "integrationstatus",
                "marketinglistsuppressionmap", "businessunit", "salesliteratureitem", "duplicatebase", "dependencynode", "systemuser", "queue", "listaccount", "workflow", "organization",
                "site", "channelaccessprofile", "processsession", "usersettings", "importmap", "duplicatematchingrecord", "col_synctask","campaignactivity", "workflowbinary",
                "userquery", "column", "webresource"
            }) { }
    }
}
