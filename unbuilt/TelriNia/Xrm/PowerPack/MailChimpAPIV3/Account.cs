using System.Runtime.Serialization;
using TelriNia.Xrm.PowerPack.MailChimpAPIV3;

namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3
{
    /// <summary>
    /// The snake_case names match the service's JSON keys; the C# names differ, for example EmailId
    /// maps to "email".
    /// </summary>
    [DataContract]
    public class Account
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Account()
        {
            // This runs only for objects built in code. DataContract deserialization skips
            // constructors, so AccountContact is null when "contact" is missing from the reply.
            AccountContact = new Contact();
        }

        /// <summary>
        /// Account Id
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "account_id")]
        public string AccountId { get; set; }

        /// <summary>
        /// Account Name
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "account_name")]
        public string AccountName { get; set; }

        /// <summary>
        /// User Name
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "username")]
        public string UserName { get; set; }

        /// <summary>
        /// Email Address
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "email")]
        public string EmailId { get; set; }

        /// <summary>
        /// Contact Details
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "contact")]
        public Contact AccountContact { get; set; }

        /// <summary>
        /// Pro Enabled - Pro Account enabled
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "pro_enabled")]
        public bool ProEnabled { get; set; }

        /// <summary>
        /// Last Login Date 
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "last_login")]
        public string LastLogin { get; set; }

        /// <summary>
        /// Total Subscribers
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "total_subscribers")]
        public int TotalSubscribers { get; set; }

        /// <summary>
        /// IsActive - Account is Active or not
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Exception while fetching account
        /// </summary>
        public string Exception { get; set; }
    }

    [DataContract]
    public class Contact
    {
        /// <summary>
        /// Company
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "company")]
        public string Company { get; set; }

        /// <summary>
        /// Address One
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "addr1")]
        public string Address1 { get; set; }

        /// <summary>
        /// Address Two
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "addr2")]
        public string Address2 { get; set; }

        /// <summary>
        /// City
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "city")]
        public string City { get; set; }

        /// <summary>
        /// State
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "state")]
        public string State { get; set; }

        /// <summary>
        /// Zip
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "zip")]
        public string Zip { get; set; }

        /// <summary>
        /// Country
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "country")]
        public string Country { get; set; }
    }
}
