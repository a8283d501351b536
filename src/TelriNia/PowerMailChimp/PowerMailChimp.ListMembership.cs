/*
 * Wraps two list-membership calls. ListsForEmail asks which lists hold an address, and
 * ListUnsubscribe removes an address from one list. Both build a string dictionary of parameters
 * and pass it to SendRequest with an endpoint path. They then read the returned text, and when it
 * is not the expected shape they look for an "error" token and throw its text as a plain
 * Exception.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using TelriNia.PowerMailChimp.Types;
using Newtonsoft.Json.Linq;

#endregion

namespace TelriNia.PowerMailChimp
{
    public partial class PowerMailChimp
    {
        /// <summary>
        /// Returns a list of list ids that the email passed in is a member of.
        /// </summary>
        /// <param name="Email">Email Address to check for List Membership</param>
        public MCList<string> ListsForEmail(string Email)
        {
            // Null, empty or whitespace input is rejected before any request is sent, and the
            // address is trimmed so surrounding spaces are not sent.
            if (string.IsNullOrWhiteSpace(Email)) throw new Exception("Email is Required!");
            var parameters = new Dictionary<string, string>();
            parameters.Add("email_address", Email.Trim());
            string result = SendRequest("helper/lists-for-email", parameters);
            MCList<string> ids = new MCList<string>();
            try
            {
                // A normal reply is a JSON array of values. Any exception in this block, such as
                // non-array text or an item that is not a JValue, falls to the catch below.
                var rtnList = JArray.Parse(result);
                foreach (JValue item in rtnList)
                {
                    ids.Add(item.ToString());
                }
            }
            catch
            {
                // If the object has no error token, the ids gathered so far are returned, possibly
                // none. If the text is not valid JSON, the parse exception escapes.
                JObject rsltObject = JObject.Parse(result);
                if (rsltObject.SelectToken("error") != null) throw new Exception(rsltObject.SelectToken("error").ToString());
            }
            return ids;
        }

        public bool ListUnsubscribe(string ListID, string Email, UnsubscribeOptions Options)
        {
            var parameters = new Dictionary<string, string>();
            parameters.Add("id", ListID);
            // Email must not be null, because Trim is called on it; ListID is sent as given.
            parameters.Add("email_address", Email.Trim());

            // Each option is sent only when it has a value, and bool.ToString yields "True" or
            // "False", so DeleteMember = true adds delete_member=True.
            if (Options != null)
            {
                if (Options.DeleteMember.HasValue) parameters.Add("delete_member", Options.DeleteMember.Value.ToString());
                if (Options.SendGoodby.HasValue) parameters.Add("send_goodbye", Options.SendGoodby.Value.ToString());
                if (Options.SendNotify.HasValue) parameters.Add("send_notify", Options.SendNotify.Value.ToString());
            }
            

            var post = SendRequest("lists/unsubscribe", parameters);
            bool rslt = false;

            // A plain true or false reply is parsed after trimming. Any other text is parsed as a
            // JSON object, and its error token is thrown if present.
            if(!bool.TryParse(post.Trim().ToLower(), out rslt))
            {
                JObject error = JObject.Parse(post);
                if (error.SelectToken("error") != null) throw new Exception(error.SelectToken("error").ToString());
                // Reached when the reply is an object without an error token; TryParse has already
                // set rslt to false, so the call reports failure.
                return rslt;
            }

            return rslt;
        }
        /// <summary>
        /// Remove an Email from the ListID assigned.
        /// </summary>
        public bool ListUnsubscribe(string ListID, string Email)
        {
            // Passes null options, so only id and email_address are sent.
            return ListUnsubscribe(ListID, Email, null);
        }
    }
    
}
