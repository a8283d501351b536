using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    /// <summary>
    /// Content for a social card. Any string left null is not written.
    /// </summary>
    [DataContract]
    public class SocialCard
    {
        /// <summary>
        /// The URL for the header image for the card.(String)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "image_url" )]
        public string ImageURL { get; set; }
        /// <summary>
        /// A short summary of the campaign to display.(String)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "description" )]
        public string Description { get; set; }
        /// <summary>
        /// The title for the card.(String)
        /// </summary>
        [DataMember( EmitDefaultValue = false, Name = "title" )]
        public string Title { get; set; }
    }
}
