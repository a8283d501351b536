using System;
using System.Text;

namespace TelriNia.Xrm.Common
{
    /// <summary>
    /// Identifies this CRM organisation to the remote services: the organisation's id and name, Base64-encoded.
    /// </summary>
    public class OrgToken
    {
        private readonly Guid orgId;
        private readonly string orgName;

        public OrgToken(Guid orgId, string orgName)
        {
            this.orgId = orgId;
            this.orgName = orgName;
        }

        public string ToTokenString()
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(orgId.ToString() + "|" + orgName));
        }
    }
}
