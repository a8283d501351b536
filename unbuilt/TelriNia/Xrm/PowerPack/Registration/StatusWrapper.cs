/*
 * Pairs a Status value with a Success flag that always serializes as true, for JSON output through
 * ToJSONString.
 */
using TelriNia.Xrm.PowerPack.RegistrationService;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public class StatusWrapper : JSONserializable
    {
        public StatusWrapper(Status status)
        {
            // The status is stored as given, with no null check.
            this.Status = status;
        }

        [DataMember]
        public bool Success { get { return true; } set { ;} }
        [DataMember]
        public Status Status { get; set; }
    }

}
