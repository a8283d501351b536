namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Capitalised Unsubscribed serializes as written, unlike subscribed.
    /// </summary>
    [DataContract]
    public enum SubscribeStatus
    {
        [EnumMember]
        subscribed,

        [EnumMember]
        Unsubscribed
    }
}
