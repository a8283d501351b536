/*
 * Data contracts for a campaign's content, with CampaignTemplate nested under the template key.
 * Every member except TemplateId sets EmitDefaultValue=false, so null members are left out of the
 * serialized JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Campaigns
{
    [DataContract]
    public class CampaignContent
    {
        [DataMember(EmitDefaultValue = false, Name = "id")]
        public string CampaignId { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "plain_text")]
        public string PlainText { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "html")]
        public string HTML { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "template")]
        public CampaignTemplate Template { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "url")]
        public string URL { get; set; }
    }

    [DataContract]
    public class CampaignTemplate
    {
        /// <summary>
        /// Always emitted, even as 0 when unset, because EmitDefaultValue keeps its default of
        /// true.
        /// </summary>
        [DataMember(Name = "id")]
        public int TemplateId { get; set; }

        /// <summary>
        /// Typed as object, so any section shape can pass through, and it is omitted when null.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "sections")]
        public object Sections { get; set; }
    }
}
