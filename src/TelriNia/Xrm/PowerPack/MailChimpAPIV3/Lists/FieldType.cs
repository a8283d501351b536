/*
 * Merge field data types; NotSpecified is listed first, so it is the default value 0 of an unset
 * field.
 */
namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    public enum FieldType
    {
        NotSpecified,
        email,
        text,
        number,
        radio,
        dropdown,
        date,
        address,
        phone,
        url,
        imageurl
    }  
}
