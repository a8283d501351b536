/*
 * Holds one failed entry of a batch: an email, a numeric code and a message.
 */
namespace TelriNia.PowerMailChimp
{
    public sealed class BatchError
    {
        public string Email { get; set; }
        public int Code { get; set; }
        public string Message { get; set; }
    }

}
