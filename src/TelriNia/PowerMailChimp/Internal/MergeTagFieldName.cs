/*
 * Wraps one changeable string for internal use; the constructor sets it, and it can be read or
 * replaced later.
 */
namespace TelriNia.PowerMailChimp.Internal
{
    internal sealed class MergeTagFieldName
    {
        private string mergeTagField;
        
        internal MergeTagFieldName(string mergeTagField)
        {
            // Nothing is checked here, so null or empty input is stored as given.
            MergeTagField = mergeTagField;
        }
        
        internal string MergeTagField
        {
            get
            {
                return mergeTagField;
            }
            set
            {
                mergeTagField = value;
            }
        }
    }
}
