/*
 * Names the CRM entity, key and attributes PowerPackLoader queries and updates to find and store
 * the license key.
 */
namespace TelriNia.Xrm.PowerPack
{
    public class ConfigurationEntity
    {
        public string EntityName { get; set; }
        public string PrimaryKey { get; set; }
        public string POName { get; set; }
        public string PONameValue { get; set; }
        public string POValue { get; set; }
        public string POValueValue { get; set; }
    }
}
