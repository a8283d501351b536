/*
 * Wraps one merge tag field string passed to the constructor.
 */
namespace TelriNia.PowerMailChimp
{
    public sealed class MergeTagKey
    {
        #region Constructor(s)

        public MergeTagKey(string mergeTagField)
        {
            // Stored as given without checks, so null or empty values stay.
            MergeTagField = mergeTagField;
        }

        #endregion Constructor(s)

        #region Properties

        /// <summary>
        /// Public setter lets the field change after construction.
        /// </summary>
        public string MergeTagField { get; set; }

        #endregion Properties
    }
}
