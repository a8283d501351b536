/*
 * Reports whether a campaign call succeeded, with an accompanying message.
 */
namespace TelriNia.PowerMailChimp
{
    public sealed class CampaignResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
