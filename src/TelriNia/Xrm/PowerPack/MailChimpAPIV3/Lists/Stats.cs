/*
 * Holds a list's average open and click rates; a rate of exactly 0.0 is omitted when written, so
 * absent and zero look alike.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class Stats
    {
        #region Properties

        [DataMember(EmitDefaultValue = false, Name = "avg_open_rate")]
        public double AvgOpenRate { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "avg_click_rate")]
        public double AvgClickRate { get; set; }

        #endregion

        public Stats()
        {
        }
    }
}
