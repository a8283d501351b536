namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Unsubscribed serializes as the service's value, unsubscribed.
    /// </summary>
    [DataContract]
    public enum SubscribeStatus
    {
        [EnumMember]
        subscribed,

        [EnumMember(Value = "unsubscribed")]
        Unsubscribed
    }
}
