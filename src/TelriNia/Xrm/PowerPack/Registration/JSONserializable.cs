/*
 * Base for types that render themselves as JSON text through DataContractJsonSerializer;
 * subclasses mark their [DataMember] properties to choose what is written.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public abstract class JSONserializable
    {
        protected JSONserializable() { }

        public string ToJSONString()
        {
            using (MemoryStream stmMemory = new MemoryStream())
            {
                // Built for the runtime type so subclass members are serialized, not only this
                // base; the stream is rewound so the reader starts at the beginning.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(this.GetType());
                ser.WriteObject(stmMemory, this);
                stmMemory.Position = 0;
                using (StreamReader srReader = new StreamReader(stmMemory))
                {
                    return srReader.ReadToEnd();
                }
            }
        }
    }
}
