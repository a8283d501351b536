using System.CodeDom.Compiler;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    /// <summary>
    /// No DataContract attributes here, unlike the campaign enums; an unset value is checkboxes,
    /// the member at 0.
    /// </summary>
    public enum InterestCategoryType
    {
        /// <summary>
        /// This will show a category field for list members with a set of checkboxes provided by the interests field.
        /// </summary>
        checkboxes,

        /// <summary>
        /// This will show a category field for list members with a set of dropdown options provided by the interests field.
        /// </summary>
        dropdown,

        /// <summary>
        /// This will show a category field for list members with a set of radio options provided by the interests field.
        /// </summary>
        radio,

        /// <summary>
        /// Interests with this field will not be shown on the signup form but can be used to group subscribes by a common field.  An example may be an internal organization code.
        /// </summary>
        hidden
    }
}
