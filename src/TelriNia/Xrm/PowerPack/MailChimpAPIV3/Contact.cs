/*
 * Holds company and postal address fields as a data contract whose serialized keys are short
 * lowercase names such as addr1, addr2 and zip. Every property is a string over a private backing
 * field with no validation, and each sets EmitDefaultValue false, so a null member is left out of
 * the output rather than written as null.
 */
namespace TelriNia.Xrm.PowerPack.MailChimpAPIV3
{
    using System.Runtime.Serialization;

    [DataContractAttribute]
    public class Contact
    {
        private string CompanyField;
        private string Address1Field;
        private string Address2Field;
        private string CityField;
        private string StateField;
        private string ZipField;
        private string CountryField;

        /// <summary>
        /// An unset Company writes no company key, so a Contact with nothing assigned serializes as
        /// an object with no members.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="company")]
        public string Company
        {
            get
            {
                return this.CompanyField;
            }
            set
            {
                this.CompanyField = value;
            }
        }

        [DataMemberAttribute(EmitDefaultValue=false, Name="addr1")]
        public string Address1
        {
            get
            {
                return this.Address1Field;
            }
            set
            {
                this.Address1Field = value;
            }
        }

        [DataMemberAttribute(EmitDefaultValue=false, Name="addr2")]
        public string Address2
        {
            get
            {
                return this.Address2Field;
            }
            set
            {
                this.Address2Field = value;
            }
        }

        [DataMemberAttribute(EmitDefaultValue=false, Name="city")]
        public string City
        {
            get
            {
                return this.CityField;
            }
            set
            {
                this.CityField = value;
            }
        }

        [DataMemberAttribute(EmitDefaultValue=false, Name="state")]
        public string State
        {
            get
            {
                return this.StateField;
            }
            set
            {
                this.StateField = value;
            }
        }

        /// <summary>
        /// Zip is a string rather than a number, so leading zeros and letters in a postal code
        /// survive a round trip.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="zip")]
        public string Zip
        {
            get
            {
                return this.ZipField;
            }
            set
            {
                this.ZipField = value;
            }
        }

        /// <summary>
        /// Country text is passed through exactly as given, and no check is made on its form.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=false, Name="country")]
        public string Country
        {
            get
            {
                return this.CountryField;
            }
            set
            {
                this.CountryField = value;
            }
        }
    }
}
