/*
 * Interest category display kinds; plain enum, so checkboxes is the default value 0.
 */
namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    public enum InterestCategoryType
    {
        checkboxes,
        dropdown,
        radio,
        hidden
    }  
}
