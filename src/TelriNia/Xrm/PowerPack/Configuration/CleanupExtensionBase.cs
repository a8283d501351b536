using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;

namespace TelriNia.Xrm.PowerPack.Configuration
{
    /// <summary>
    /// An extension that removes an add-on's components before the add-on is uninstalled: every web resource, and
    /// every record of the given component types, whose name is one of the given component names. Other records
    /// stay. The reply is this object as JSON, listing what was deleted.
    /// </summary>
    [DataContract]
    public abstract class CleanupExtensionBase : POExtension
    {
        /// <summary>The logical name of the PowerAction custom action that runs the extensions.</summary>
        public const string LogicalName = "pow_poweraction";

        private readonly string[] componentNames;
        private readonly string[] componentTypes;

        protected CleanupExtensionBase(string[] componentNames, string[] componentTypes)
        {
            this.componentNames = componentNames;
            this.componentTypes = componentTypes;
        }

        /// <summary>"type:name" of each component deleted.</summary>
        [DataMember]
        public List<string> Deleted { get; private set; } = new List<string>();

        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService service)
        {
            foreach (string componentType in new[] { "webresource" }.Concat(componentTypes).Distinct())
            {
                var manager = new SolutionComponentManager(componentType, "name", componentNames, service);
                if (!manager.AnyExist()) continue;
                Deleted.AddRange(componentNames.Where(name => manager.AllExist(new[] { name })).Select(name => componentType + ":" + name));
                manager.DeleteAll();
            }
            return ToJSONString();
        }
    }
}
