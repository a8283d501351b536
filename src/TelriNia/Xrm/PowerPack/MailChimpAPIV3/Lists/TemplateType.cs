/*
 * Template origins, user or gallery; the typed template retrieval operations take one as a filter.
 */
namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    public enum TemplateType
    {
        user,
        gallery
    }  
}
