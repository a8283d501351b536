/*
 * Wraps a license key in a JSON object with a Success flag, written out through the inherited
 * ToJSONString.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public class LicenseKeyWrapper : JSONserializable
    {
        
        public LicenseKeyWrapper(string strLicenseKey)
        {
            // Only null is rejected; an empty key is accepted.
            if (strLicenseKey == null) { throw new Exception("The license key cannot be null" ); }
            this.LicenseKey = strLicenseKey;
        }

        /// <summary>
        /// Always written as true; any value set during deserialization is discarded.
        /// </summary>
        [DataMember]
        public bool Success { get { return true; } set { ;} }
        [DataMember]
        public string LicenseKey { get; set; }
    }
}
