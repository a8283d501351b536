using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    /// <summary>
    /// Delivery status of a sent campaign. Any field at its default (false, 0 or null) is left out
    /// when written. When read, a missing field comes back as that same default.
    /// </summary>
    [DataContract]
    public class DeliveryStatus
    {
        /// <summary>
        /// Whether campaign delivery status tracking is enabled for the account.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "enabled" )]
        public bool Enabled { get; set; }
        /// <summary>
        /// Whether the parent campaign can be canceled. Cancellation is allowed when this value is true.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "can_cancel" )]
        public bool CanCancel { get; set; }
        /// <summary>
        /// The current status of the delivery.Possible Values: delivering, delivered, canceling, canceled, errored
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "status" )]
        public string Status { get; set; }
        /// <summary>
        /// The number of emails successfully sent for the campaign.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "emails_sent" )]
        public int EmailsSent { get; set; }
        /// <summary>
        /// The number of emails canceled for the campaign.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "emails_canceled" )]
        public int EmailsCanceled { get; set; }
    }
}
