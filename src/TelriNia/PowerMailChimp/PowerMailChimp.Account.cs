/*
 * Fetches account details from the remote service and maps the JSON reply onto an AccountDetails
 * object. The request is sent through SendRequest with an empty parameter dictionary. A reply that
 * carries an "error" token is raised as an exception. Otherwise each of the five fields is read
 * when present and replaced by a fixed default when absent.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace TelriNia.PowerMailChimp
{
    public partial class PowerMailChimp
    {
        #region Account
        public AccountDetails GetAccountDetails()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();

            String response = SendRequest("getAccountDetails", values);

            JObject responseData = JObject.Parse(response);
            // The text of the "error" token becomes the exception message, so no partial
            // AccountDetails is ever built from a failed reply.
            if (responseData.SelectToken("error") != null) throw new Exception(responseData.SelectToken("error").ToString());

            // Missing fields fall back to defaults: empty strings for text, false for is_trial and
            // true for has_activated. The flags are converted from their text, so a value that is
            // not a boolean word makes Convert.ToBoolean throw a FormatException.
            AccountDetails account = new AccountDetails(responseData.SelectToken("username") != null ? responseData.SelectToken("username").ToString() : string.Empty,
                                                        responseData.SelectToken("api_key") != null ? responseData.SelectToken("api_key").ToString() : string.Empty,
                                                        responseData.SelectToken("is_trial") != null ? Convert.ToBoolean(responseData.SelectToken("is_trial").ToString().ToLower()) : false,
                                                        responseData.SelectToken("has_activated") != null ? Convert.ToBoolean(responseData.SelectToken("has_activated").ToString().ToLower()) : true,
                                                        responseData.SelectToken("timezone") != null ? responseData.SelectToken("timezone").ToString() : string.Empty
                                                    );

            return account;
        }

        #endregion
    }
}
