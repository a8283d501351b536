/*
 * Holds constant texts for the Operations plug-ins' traces and exceptions, and the attribute that
 * holds a campaign's MailChimp id.
 */
namespace TelriNia.XRT.Resources
{
    /// <summary>The messages that the Operations plug-ins trace and throw.</summary>
    public static class Translations
    {
        /// <summary>
        /// This text ends in ": " so that the cause can follow it; ResourceFaultException ends the
        /// same way.
        /// </summary>
        public const string ResourceNoData = "Unable to read the service settings: ";
        public const string ResourceNoEntityConfigValue = "No settings were found in new_customsetting.";
        public const string ResourceInvalidEntity = "This plug-in is not registered for this entity.";
        public const string ResourceInvalidEntityMessage = "This plug-in runs only on the delete of its entity.";
        public const string ResourceNoPreEntityImage = "The step needs a pre-image named PreImage.";
        public const string ResourceEntityTrace = "Reading the pre-image.";
        public const string ResourceIdNoValue = "The record has no MailChimp id: nothing to delete in MailChimp.";
        public const string ResourceHaveNoValue = "The record has no MailChimp interest or category id: nothing to delete in MailChimp.";
        public const string ResourceNoWebServiceValue = "The service gave no answer.";
        public const string ResourceFaultException = "The CRM reported a fault: ";
    }

    /// <summary>Attribute names of the campaign entity lk_mc_campaign.</summary>
    public static class ResourceMCCampaign
    {
        public const string Id = "lk_mailchimpcampaignid";
    }
}
