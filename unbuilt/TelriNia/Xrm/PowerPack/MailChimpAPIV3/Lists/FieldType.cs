namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    /// <summary>
    /// NotSpecified is pinned to 0 so an unset field reads as unknown, not email; the others count
    /// up from email 1 to imageurl 10.
    /// </summary>
    public enum FieldType
    {
        /// <summary>
        /// Unknown or not set
        /// </summary>
        NotSpecified = 0, 
        /// <summary>
        /// An email address
        /// </summary>
        email,
        /// <summary>
        /// A string up to 255 characters
        /// </summary>
        text,
        /// <summary>
        /// An integer value
        /// </summary>
        number,
        /// <summary>
        /// Multiple options with one selected
        /// </summary>
        radio,
        /// <summary>
        /// One option out of a dropdown list
        /// </summary>
        dropdown,
        /// <summary>
        /// A date, any format is allowed but will be normalized to YYYY-MM-DD
        /// </summary>
        date,
        /// <summary>
        /// A full mailing address
        /// </summary>
        address,
        /// <summary>
        /// A phone number that will be normalized to XXX-XXX-XXXX
        /// </summary>
        phone,
        /// <summary>
        /// A URL
        /// </summary>
        url,
        /// <summary>
        /// A link to an image
        /// </summary>
        imageurl
    }
}
