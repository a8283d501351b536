/*
 * Plain property bag naming an entity, its value and name fields, and the name value that
 * identifies one record.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    public class ConfigEntityInfo
    {
        public string EntityName { get; set; }
        public string ValueField { get; set; }
        public string NameField { get; set; }
        public string NameFieldValue { get; set; }


        public ConfigEntityInfo()
        {
        }
    }
}
