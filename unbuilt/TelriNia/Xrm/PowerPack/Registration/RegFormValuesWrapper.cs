/*
 * Parses a JSON string, encoded as UTF-8, into a RegistrationService.RegFormValues object through
 * DataContractJsonSerializer; the static method needs no instance.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class RegFormValuesWrapper
    {

        public RegFormValuesWrapper()
        {

        }

        /// <summary>
        /// A null string fails in Encoding.GetBytes before any parsing starts.
        /// </summary>
        public static RegistrationService.RegFormValues GetRegFormValues(string strJSON)
        {
            using (var stmMemory = new MemoryStream(Encoding.UTF8.GetBytes(strJSON)))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(RegistrationService.RegFormValues));
                return (RegistrationService.RegFormValues)ser.ReadObject(stmMemory);
            }
        }
    }
}
