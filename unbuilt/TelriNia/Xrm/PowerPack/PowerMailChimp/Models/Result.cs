/*
 * Wraps an operation's outcome in three parts: a Success flag, a Message and a typed Data payload.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Models
{
    [DataContract]
    public class Result<T>
    {
        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public T Data { get; set; }
    }
}
