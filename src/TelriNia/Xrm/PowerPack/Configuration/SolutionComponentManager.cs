/*
 * Looks up records of one entity by a name column for a fixed list of names, reports which of them
 * exist and deletes the ones found. The first call to any public method runs a single query
 * through CheckForComponents and caches one SearchResult per requested name in m_asrComponents.
 * Later calls reuse that cache, and nothing here clears it, so results reflect the state at the
 * first lookup. Deletion goes record by record, except that plugin assemblies go through
 * DeletePluginAssembly so their processing steps are removed first.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace TelriNia.Xrm.PowerPack.Configuration
{
    public class SolutionComponentManager
    {
        protected string m_strEntityName = null;
        protected string m_strNameField = null;
        protected string[] m_astrNames = null;
        protected IOrganizationService m_svc = null;
        /// <summary>
        /// Null until the first lookup, then one entry per element of m_astrNames, in the same
        /// order.
        /// </summary>
        protected SearchResult[] m_asrComponents = null;
        public SolutionComponentManager(string strEntityName, string strNameField, string[] astrNames, IOrganizationService svc)
        {
            m_strEntityName = strEntityName;
            m_strNameField = strNameField;
            m_astrNames = astrNames;
            m_svc = svc;
        }

        /// <summary>
        /// True when every requested name was found; with an empty name list the loop never runs
        /// and the result is true.
        /// </summary>
        public bool AllExist()
        {
            if (m_asrComponents == null) m_asrComponents = CheckForComponents();
            foreach (SearchResult asrResult in m_asrComponents)
                if (!asrResult.Found) return false;
            return true;
        }
        /// <summary>
        /// True when at least one requested name was found; an empty name list gives false.
        /// </summary>
        public bool AnyExist()
        {
            if (m_asrComponents == null) m_asrComponents = CheckForComponents();
            foreach (SearchResult asrResult in m_asrComponents)
                if (asrResult.Found) return true;
            return false;
        }
        /// <summary>
        /// Checks a subset of the constructor's names. For names {"a","b"} with only "a" found,
        /// {"a"} gives true, {"b"} gives false and {"c"} throws. {"b","c"} returns false before "c"
        /// is ever checked, and an empty array gives true.
        /// </summary>
        public bool AllExist(string[] astrName)
        {
            if (m_asrComponents == null) m_asrComponents = CheckForComponents();
            //Only check for the ones we wanted
            foreach (string strCheckName in astrName)
            {
                bool blnFoundInSetAtAll = false;
                foreach (SearchResult asrResult in m_asrComponents)
                    if (asrResult.Name == strCheckName)
                    {
                        if (!asrResult.Found) return false;
                        blnFoundInSetAtAll = true;
                        break;
                    }
                if (!blnFoundInSetAtAll) throw new ArgumentException("Name '" + strCheckName + "' was looked for, but not in the list of potential names.");
            }
            //If we get here we have -all- the ones we checked.
            return true;
        }
        /// <summary>
        /// Deletes only the found entries, using the ids captured by the cached lookup.
        /// </summary>
        public void DeleteAll()
        {
            if (m_asrComponents == null) m_asrComponents = CheckForComponents();
            foreach (SearchResult asrResult in m_asrComponents)
            {
                if (!asrResult.Found) continue;
                if (m_strEntityName.Equals("pluginassembly", StringComparison.InvariantCultureIgnoreCase))
                {
                    DeletePluginAssembly(asrResult.Name, asrResult.Id);
                }
                else
                {
                    m_svc.Delete(m_strEntityName, asrResult.Id);
                }
            }
        }

        /// <summary>
        /// Matches returned rows to names with case-sensitive string equality, so a record whose
        /// name differs only in casing stays marked as not found. Duplicate names each get their
        /// own result pointing to the same record.
        /// </summary>
        protected SearchResult[] CheckForComponents()
        {
            QueryExpression qeSearch = new QueryExpression(m_strEntityName);
            qeSearch.ColumnSet = new ColumnSet(m_strNameField);
            qeSearch.Criteria.AddCondition(
                    new ConditionExpression(
                        m_strNameField,
                        ConditionOperator.In,
                        m_astrNames
                    )
                );
            EntityCollection ecFound = m_svc.RetrieveMultiple(qeSearch);
            SearchResult[] asrResults = new SearchResult[m_astrNames.Length];
            for (int intI = 0; intI < m_astrNames.Length; intI++)
            {
                asrResults[intI] = new SearchResult(m_astrNames[intI]);
                foreach (Entity entResult in ecFound.Entities)
                {
                    if (entResult.GetAttributeValue<string>(m_strNameField) == m_astrNames[intI])
                    {
                        asrResults[intI].Found = true;
                        asrResults[intI].Id = entResult.Id;
                        break;
                    }
                }
            }
            return asrResults;
        } 
        protected class SearchResult
        {
            public SearchResult(string strName)
            {
                Name = strName;
                Found = false;
            }
            public string Name { get; set; }
            public bool Found { get; set; }
            public Guid Id { get; set; }
        }

        /// <summary>
        /// Queries the assembly by name with inner joins to its plugin types and their steps, which
        /// gives one row per step with the step id under the pluginStep alias. Each step is deleted
        /// before the assembly itself is deleted by the id passed in. An assembly with no steps
        /// yields no rows and is deleted directly.
        /// </summary>
        protected void DeletePluginAssembly(string strPluginAssemblyName, Guid idPlugInAssembly)
        {
            QueryExpression qeSearch = new QueryExpression("pluginassembly");
            qeSearch.ColumnSet = new ColumnSet("pluginassemblyid");
            qeSearch.Criteria.AddCondition(
                new ConditionExpression(
                        "name",
                        ConditionOperator.Equal,
                        strPluginAssemblyName
                    )
                );
            LinkEntity lePluginType = new LinkEntity("pluginassembly", "plugintype", "pluginassemblyid", "pluginassemblyid", JoinOperator.Inner);
            qeSearch.LinkEntities.Add(lePluginType);
            LinkEntity lePluginStep = new LinkEntity("plugintype", "sdkmessageprocessingstep", "plugintypeid", "plugintypeid", JoinOperator.Inner);
            lePluginStep.Columns = new ColumnSet("sdkmessageprocessingstepid");
            lePluginStep.EntityAlias = "pluginStep";
            lePluginType.LinkEntities.Add(lePluginStep);
            EntityCollection ecFound = m_svc.RetrieveMultiple(qeSearch);
            foreach (Entity entResult in ecFound.Entities)
            {
                if (entResult.Attributes.ContainsKey("pluginStep.sdkmessageprocessingstepid"))
                {
                    Guid sdkmessageprocessingstepid = (Guid)entResult.GetAttributeValue<AliasedValue>("pluginStep.sdkmessageprocessingstepid").Value;
                    m_svc.Delete("sdkmessageprocessingstep", sdkmessageprocessingstepid);
                }
            }
            m_svc.Delete("pluginassembly", idPlugInAssembly);
        }
    }
}
