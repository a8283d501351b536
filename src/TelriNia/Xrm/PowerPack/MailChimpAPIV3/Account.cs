/*
 * Holds account data as a data contract whose serialized keys come from the DataMember names, such
 * as account_id and total_subscribers, rather than from the property names. Each property is a
 * plain get/set over a private backing field with no checks, and the nested contact is a Contact
 * object. IsActive and Exception carry no DataMember attribute, so they stay out of the contract
 * and hold only in-memory state.
 */
namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3
{
    using System;
    using System.Runtime.Serialization;

    [DataContractAttribute]
    public class Account
    {
        private string AccountIdField;
        private string AccountNameField;
        private string UserNameField;
        private string EmailIdField;
        private Contact AccountContactField;
        private bool ProEnabledField;
        private string LastLoginField;
        private int TotalSubscribersField;
        private bool IsActiveField;
        private string ExceptionField;

        public Account()
        {
            // Gives AccountContact an empty Contact, so code that builds an Account can set
            // address fields without a null check first.
            this.AccountContact = new Contact();
        }

        /// <summary>
        /// With EmitDefaultValue false, a null AccountId is left out of the written output instead
        /// of being written as null, and each serialized member in this class follows the same
        /// rule.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="account_id")]
        public string AccountId
        {
            get
            {
                return this.AccountIdField;
            }
            set
            {
                this.AccountIdField = value;
            }
        }

        [DataMemberAttribute(EmitDefaultValue=false, Name="account_name")]
        public string AccountName
        {
            get
            {
                return this.AccountNameField;
            }
            set
            {
                this.AccountNameField = value;
            }
        }

        [DataMemberAttribute(EmitDefaultValue=false, Name="username")]
        public string UserName
        {
            get
            {
                return this.UserNameField;
            }
            set
            {
                this.UserNameField = value;
            }
        }

        [DataMemberAttribute(EmitDefaultValue=false, Name="email")]
        public string EmailId
        {
            get
            {
                return this.EmailIdField;
            }
            set
            {
                this.EmailIdField = value;
            }
        }

        [DataMemberAttribute(EmitDefaultValue=false, Name="contact")]
        public Contact AccountContact
        {
            get
            {
                return this.AccountContactField;
            }
            set
            {
                this.AccountContactField = value;
            }
        }

        /// <summary>
        /// A false ProEnabled equals the bool default, so it is omitted when written and
        /// pro_enabled appears only when it is true.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="pro_enabled")]
        public bool ProEnabled
        {
            get
            {
                return this.ProEnabledField;
            }
            set
            {
                this.ProEnabledField = value;
            }
        }

        /// <summary>
        /// last_login is kept as raw text, and nothing here parses it into a date.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="last_login")]
        public string LastLogin
        {
            get
            {
                return this.LastLoginField;
            }
            set
            {
                this.LastLoginField = value;
            }
        }

        /// <summary>
        /// The int default 0 is omitted too: an account with 0 subscribers writes no
        /// total_subscribers key, and reading a body without that key leaves 0.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="total_subscribers")]
        public int TotalSubscribers
        {
            get
            {
                return this.TotalSubscribersField;
            }
            set
            {
                this.TotalSubscribersField = value;
            }
        }

        /// <summary>
        /// Without a DataMember attribute this flag is not part of the contract and is neither
        /// written nor read.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return this.IsActiveField;
            }
            set
            {
                this.IsActiveField = value;
            }
        }

        /// <summary>
        /// Also outside the contract, so any text stored here stays local to the object.
        /// </summary>
        public string Exception
        {
            get
            {
                return this.ExceptionField;
            }
            set
            {
                this.ExceptionField = value;
            }
        }
    }
}
