using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    /// <summary>
    /// Rates are percentages from 0 to 100, not fractions. For example, 25.5 means a quarter of
    /// sends were opened.
    /// </summary>
    [DataContract]
    public class Stats
    {
        #region Constructors
        /// <summary>
        /// A rate of exactly zero is left out when written, because of EmitDefaultValue = false.
        /// </summary>
        public Stats()
        {
        
        }
        #endregion

        #region Properties
        //The average open rate (a percentage represented as a value between 0 and 100) per campaign for the list
        [DataMember(EmitDefaultValue = false, Name = "avg_open_rate")]
        public double AvgOpenRate { get; set; }

        //The average click rate (a percentage represented as a value between 0 and 100) per campaign for the list
        [DataMember(EmitDefaultValue = false, Name = "avg_click_rate")]
        public double AvgClickRate { get; set; }

        #endregion
    }
}
