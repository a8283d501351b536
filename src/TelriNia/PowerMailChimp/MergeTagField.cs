/*
 * Public holder of one field name string, set at construction and changeable afterward.
 */
namespace TelriNia.PowerMailChimp
{
    public sealed class MergeTagField
    {
        public MergeTagField(string fieldName)
        {
            FieldName = fieldName;
        }

        public string FieldName { get; set; }   
    }
}
