/*
 * Pairs a non-null RetrieveResults with a Success flag that always serializes as true, for output
 * through the inherited ToJSONString.
 */
using TelriNia.Xrm.PowerPack.RegistrationService;
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public class RetrieveResponseWrapper : JSONserializable
    {
        public RetrieveResponseWrapper(RetrieveResults resp)
        {
            if (resp == null) { throw new ArgumentNullException("The RetrieveResults cannot be null.");}
            this.Response = resp;
        }

        [DataMember]
        public bool Success { get { return true; } set { ;} }
        [DataMember]
        public RetrieveResults Response { get; set; }
    }
}
