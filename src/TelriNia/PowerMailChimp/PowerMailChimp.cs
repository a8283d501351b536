using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using Newtonsoft.Json.Linq;

namespace TelriNia.PowerMailChimp
{
    public partial class PowerMailChimp
    {
        private string ApiKey { get; set; }
        private string UriScheme { get; set; }
        private string URLArguments { get; set; }

        

        public PowerMailChimp(string APIKey)
        {
            ApiKey = APIKey;
            UriScheme = "https";
        }

        public PowerMailChimp(string APIKey,string UriScheme)
        {
            ApiKey = APIKey;
            // Callers pass other things here too ("en-us", "2.0", a URL): only http is taken as a scheme.
            if (UriScheme != Uri.UriSchemeHttp)
                this.UriScheme = "https";
            else
                this.UriScheme = UriScheme;
        }

        private string SendRequest(string method, Dictionary<string, string> arguments)
        {
            string Dc = string.Empty;
            
            // The data-center prefix is the part of the key after the first '-', but only when
            // that '-' is past index 1. For example, "abc123-us2" gives Dc "us2". A key with no
            // usable suffix falls back to "api".
            if (ApiKey.IndexOf(@"-") > 1)
                Dc = ApiKey.Substring(ApiKey.IndexOf(@"-") + 1).Trim();
            
            if (string.IsNullOrWhiteSpace(Dc))
                Dc = "api";

            // For "Post" the arguments are appended onto the URI as its query. For any other method
            // they become the form body. Both start with '?'.
            URLArguments = "?apikey=" + ApiKey.Trim();

            foreach (KeyValuePair<string, string> keyValue in arguments)
            {
                // A null value is sent as an empty string. Other values are percent-escaped so
                // that '&' or '=' inside a value cannot split the query.
                string sValue = keyValue.Value == null ? string.Empty : Uri.EscapeDataString(keyValue.Value);
                URLArguments = URLArguments + "&" + keyValue.Key + "=" + sValue;
            }
            
            Random RandomNumber = new Random();
            // A random number is appended to every call, so two identical requests never produce
            // the same argument string.
            URLArguments = URLArguments + "&TelriNia=" + RandomNumber.Next();
            ASCIIEncoding encoding = new ASCIIEncoding();
            // The argument string is encoded as ASCII. Escaping has already reduced every value to
            // ASCII characters.
            byte[] postData = encoding.GetBytes(URLArguments);

            string chimpURI = method.Equals("Post") ? UriScheme + @"://" + Dc + @"."
                + @"api/2.0/" + method.Trim() + URLArguments : UriScheme + @"://" + Dc + @"."
                + @"api/2.0/" + method.Trim();
            // MAILCHIMP_API_ROOT, when set, replaces scheme://dc.api/2.0 (a stand-in on this machine).
            string apiRoot = Environment.GetEnvironmentVariable("MAILCHIMP_API_ROOT");
            if (!string.IsNullOrWhiteSpace(apiRoot))
                chimpURI = apiRoot.TrimEnd('/') + "/" + method.Trim() + (method.Equals("Post") ? URLArguments : "");

            HttpWebRequest chimpRequest = (HttpWebRequest)WebRequest.Create(new Uri(chimpURI));
            chimpRequest.KeepAlive = false;
            // The timeout is 180000 ms, which is 3 minutes, leaving room for large list exports.
            chimpRequest.Timeout = 180000;
            chimpRequest.Method = "Post";
            chimpRequest.ContentType = "application/x-www-form-urlencoded";

            // A body is written only when the method is not "Post". In that case ContentLength
            // must be set before the request stream is opened.
            if (!method.Equals("Post"))
            {
                chimpRequest.ContentLength = postData.Length;
                Stream newStream = chimpRequest.GetRequestStream();
                newStream.Write(postData, 0, postData.Length);
                newStream.Close();
            }
            
            return ReadResponse(chimpRequest);
        }

        private string ReadResponse(HttpWebRequest chimpRequest)
        {
            StreamReader streamReader = null;
            string responseString = string.Empty;
            try
            {
                streamReader = new StreamReader(chimpRequest.GetResponse().GetResponseStream());
                responseString = streamReader.ReadToEnd();
            }
            catch(Exception e)
            {
                // On any failure the exception message is returned in place of the response. The
                // caller then tries to parse that message as JSON.
                return e.Message;
            }
            finally
            {
                if (streamReader != null)
                {
                    chimpRequest.GetResponse().GetResponseStream().Close();
                    streamReader.Close();
                }
                streamReader = null;
            }
            return responseString;

        }

        /// <summary>
        /// The arguments are a copy of Segment (none when it is null), so "id" is not added to the
        /// caller's instance. If Segment already holds "id", Add throws. A merge field that repeats
        /// one of the six built-in names also throws at the Add below.
        /// </summary>
        public List<MCUserInformation> List(string ListID, Dictionary<string, string> Segment,List<string> MergeTagsFields)
        {
           
            Dictionary<string, string> args = new Dictionary<string, string>();

                args = Segment == null ? args : new Dictionary<string, string>(Segment);
                
                args.Add("id", ListID.Trim());
                string MCResponse= SendRequest("Post", args);
                string line = string.Empty;
                List<MCUserInformation> Users = new List<MCUserInformation>();
                StringReader sr = new StringReader(MCResponse);

                int i = 0, x = 0;
                var outputTagPair = new Dictionary<MergeTagKey, int> { { new MergeTagKey("EMAIL"), -1 }, 
                { new MergeTagKey("LEID"), -1 }, { new MergeTagKey("FNAME"), -1 },{ new MergeTagKey("LNAME"), -1 },
                {new MergeTagKey("OPTINTIME"), -1 },{new MergeTagKey("OPTINIP"), -1 }};
            
                // Add the Merged Tags Option from the user ...
                foreach (var MergeField in MergeTagsFields)
                {
                    outputTagPair.Add(new MergeTagKey(MergeField), -1);
                }

                // It's looping through the Row(0) of the output Dictionary to 
                // identify the index of the Key (Output tags)
                if (sr.Peek() != -1)
                {
                    // Loop through the header
                    line = sr.ReadLine();
                    // The first line of the export is the header row. If it is not a JSON array,
                    // it is read as an object, and an "error" token in it is raised as an
                    // exception.
                    JArray jArray = new JArray();
                    try
                    {
                        jArray = JArray.Parse(line);
                    }
                    catch
                    {
                        var tmpObj = JObject.Parse(line);
                        if(tmpObj.SelectToken("error") != null)
                            throw new Exception(tmpObj.SelectToken("error").ToString());
                    }

                    // i tracks the current column index, and x counts how many tags have been
                    // located. The scan stops early once every tag has a column.
                    foreach (var item in jArray)
                    {
                        // Make sure to grab either the tag in the outputTag or the backup Backup tag. 
                        // Stop looping once all were identified.
                        if (x == outputTagPair.Count) break;
                        // A header column is assigned to the first tag whose name equals it
                        // exactly, and to at most one tag. Any tag that no header matches keeps
                        // the index -1.
                        foreach (var elements in outputTagPair.Where(outputCheck => outputCheck.Key.MergeTagField.Equals(item.ToString()) || outputCheck.Key.MergeTagField.Equals("BACKUPEMAIL" + outputCheck.Key.MergeTagField)).ToDictionary(outputCheck => outputCheck.Key, outputCheck => outputCheck.Value))
                        {
                            outputTagPair[elements.Key] = i;
                            x++;
                            break;
                        }
                        // Increment the row# for the array col Number
                        i++;
                    }

                }

                // if we have the information it is time to output the rows
                try
                {
                    while (sr.Peek() != -1)
                    {
                        line = sr.ReadLine();
                        // Each line after the header is one subscriber, with values in the same
                        // column order as the header.
                        JArray output = JArray.Parse(line);
                        Dictionary<MergeTagField, string> MoreFields = new Dictionary<MergeTagField, string>();
                        string Email = string.Empty;
                        string FirstName = string.Empty;
                        string LastName = string.Empty;
                        string OptinTime = string.Empty;
                        string OptinIP = string.Empty;
                        string LeId = string.Empty;
                        
                        // A built-in tag left at -1 would index output[-1]; that, like a row that
                        // fails to parse, is thrown to the caller.
                        foreach (var val in outputTagPair)
                        {
                            // Make sure to check if it was previously asigned by the BackUp Value or the normal one
                            if (val.Key.MergeTagField.Equals("EMAIL") && string.IsNullOrWhiteSpace(Email))
                            {
                                Email = output[val.Value].ToString();
                                continue;
                            }
                            if (val.Key.MergeTagField.Equals("FNAME") && string.IsNullOrWhiteSpace(FirstName))
                            {
                                FirstName = output[val.Value].ToString();
                                continue;
                            }
                            if (val.Key.MergeTagField.Equals("LNAME") && string.IsNullOrWhiteSpace(LastName))
                            {
                                LastName = output[val.Value].ToString();
                                continue;
                            }
                            if (val.Key.MergeTagField.Equals("OPTINTIME") && string.IsNullOrWhiteSpace(OptinTime))
                            {
                                OptinTime = output[val.Value].ToString();
                                continue;
                            }
                            if (val.Key.MergeTagField.Equals("OPTINIP") && string.IsNullOrWhiteSpace(OptinIP))
                            {
                                OptinIP = output[val.Value].ToString();
                                continue;
                            }
                            if (val.Key.MergeTagField.Equals("LEID") && string.IsNullOrWhiteSpace(LeId))
                            {
                                LeId = output[val.Value].ToString();
                                continue;
                             }
                            
                            // Requested extra fields that are absent from the header come back as
                            // empty strings instead of failing.
                            MoreFields.Add(new MergeTagField(val.Key.MergeTagField), val.Value != -1 ? output[val.Value].ToString() : string.Empty);
                        }

                        Users.Add(new MCUserInformation(FirstName, LastName, Email, OptinTime, OptinIP, LeId, MoreFields));

                    }
                return Users;
            }
            catch
            {
                throw;
            }

        }

        public List<MCUserInformation> List(string ListID, List<string> MergeTagsFields)
        {
            // A fresh dictionary is passed here, so the "id" added downstream never touches caller
            // data.
            return List(ListID, new Dictionary<string,string>(),MergeTagsFields);
        }

        public List<MCUserInformation> List(string ListID, Dictionary<string,string> Segment)
        {
            return List(ListID, Segment, new List<string>());
        }

        public List<MCUserInformation> List(string ListID)
        {
            return List(ListID, new Dictionary<string, string>());
        }
    }
}
