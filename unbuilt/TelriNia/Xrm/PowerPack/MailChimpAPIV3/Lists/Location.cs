/*
 * Carries the coordinates, offsets, country code and time zone of a subscriber location as a
 * DataContract, where properties at their defaults are not written.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3.Lists
{
    [DataContract]
    public class Location
    {
        #region Constructors
        /// <summary>
        /// Leaves every member at its default, so a new instance serializes with no keys at all; a
        /// latitude or longitude of exactly 0.0 is likewise dropped.
        /// </summary>
        public Location()
        {
        
        }
        #endregion

        #region Properties
        //Latitude
        [DataMember(EmitDefaultValue = false, Name = "latitude")]
        public double Latitude { get; set; }

        //Longitude
        [DataMember(EmitDefaultValue = false, Name = "longitude")]
        public double Longitude { get; set; }

        //GMT Offset
        [DataMember(EmitDefaultValue = false, Name = "gmtoff")]
        public int GMTOff { get; set; }

        //DST Offset
        [DataMember(EmitDefaultValue = false, Name = "dstoff")]
        public int DSTOff { get; set; }

        //Country Code
        [DataMember(EmitDefaultValue = false, Name = "country_code")]
        public string CountryCode { get; set; }

        //Time Zone
        [DataMember(EmitDefaultValue = false, Name = "timezone")]
        public string TimeZone { get; set; }

        #endregion
    }
}
