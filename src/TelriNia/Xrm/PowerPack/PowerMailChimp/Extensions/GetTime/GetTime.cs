/*
 * Turns a pipe-delimited request with two timestamps and a user id into a date and time in that
 * user's configured zone. Execute parses the parameters and takes the date from the start value
 * and the time of day from the end value. GetLocalDateTime converts that moment to UTC.
 * GetandReturnIanaTimezone reads the user's timezonecode and finds the matching timezonedefinition
 * standardname. GetZonedTimeConverted then shifts the UTC moment into the system zone whose Id
 * equals that name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelriNia.Xrm.Common;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions.GetTime
{
    public class GetTime : POExtension
    {
        /// <summary>
        /// Parameter format 
        /// startdatetime=2018-03-02T06:10:46.153Z|enddatetime=2018-03-03T06:10:46.153Z|getuser=00000000-0000-0000-0000-000000000000
        /// </summary>
        public override string Execute(string strParams, IServiceProvider serviceProvider, IOrganizationService orgService)
        {
            if(string.IsNullOrWhiteSpace(strParams))
                throw new POExtensionException("Parameters are expected");

            ITracingService tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            tracing.Trace("======TRACE START=========");
            // Each item must be key=value. An item without '=' or a repeated key throws here, and
            // text after a second '=' is dropped. Because this runs outside the try block, these
            // errors reach the caller instead of being returned as a message.
            Dictionary<string, string> parameters = strParams.Split('|').Select(item => item.Split('=')).ToDictionary(row => row[0], row => row[1]);
            // Any of these three keys being absent throws KeyNotFoundException, also outside the
            // try.
            string _startdatetime = parameters["startdatetime"];
            string _enddatetime = parameters["enddatetime"];
            string _getuser = parameters["getuser"];
            tracing.Trace("_getuser:" + _getuser +" _strartdatetime:" + _startdatetime + " _enddatetime:" + _enddatetime);
            try
            {
                // Convert.ToDateTime uses the current culture, and unparsable text ends up as the
                // returned message.
                DateTime dtStartDateTime = Convert.ToDateTime(_startdatetime);
                DateTime dtEndDateTime = Convert.ToDateTime(_enddatetime);

                // Only the start's date and the end's hour, minute and second are kept, so
                // milliseconds are lost.
                DateTime StartDateTime = GetLocalDateTime(dtStartDateTime, dtEndDateTime);
                tracing.Trace("StartddateTime:" + StartDateTime.ToString());

                string _ianatimezone = GetandReturnIanaTimezone(orgService, new Guid(_getuser),tracing);

                tracing.Trace("_ianatimezone=" + _ianatimezone);



                DateTime ZonedDateTime = GetZonedTimeConverted(StartDateTime, _ianatimezone);

                tracing.Trace("StartddateTime:" + StartDateTime.ToString() + " IANATimeZone:" + _ianatimezone + " ZonedDateTime:" + ZonedDateTime.ToString());
                // Fields are unpadded. A zoned time of 2 March 2018 14:05 starts the string as
                // "3|2|2018|14|5|", followed by the zone name, both converted times and the raw
                // inputs.
                return ZonedDateTime.Month.ToString() + "|"
                    + ZonedDateTime.Day.ToString() + "|"
                    + ZonedDateTime.Year.ToString() + "|"
                    + ZonedDateTime.Hour.ToString() + "|"
                    + ZonedDateTime.Minute.ToString() + "|"
                    + _ianatimezone + "|"
                    + ZonedDateTime.ToString() + "|"
                    + StartDateTime.ToString() + "|"
                    + _startdatetime + "|"
                    + _enddatetime;
            }
            catch (Exception ex)
            {
                // Errors come back as plain text, so a caller cannot tell them from a result by
                // type.
                return ex.Message;
            }


        }
        private DateTime ConvertToUTC(DateTime d)
        {
            return TimeZoneInfo.ConvertTime(d, TimeZoneInfo.Utc);

        }
        private DateTime GetLocalDateTime(DateTime d, DateTime d1)
        {
            // A start on 2 March and an end at 09:15:00 give 2 March 09:15:00 with Kind
            // Unspecified, which ConvertTime reads as server local time and returns as UTC.
            DateTime Time = new DateTime(d.Year, d.Month, d.Day,d1.Hour,d1.Minute,d1.Second);
            return TimeZoneInfo.ConvertTime(Time, TimeZoneInfo.Utc);
        }
        private string GetandReturnIanaTimezone(IOrganizationService service, Guid systemUserId, ITracingService tracing)
        {
            tracing.Trace("==Get IANATimeZone from SystemUser Start==");
            string ianatimezone = string.Empty;
            // -1 means no code was found, which skips the zone lookup and leaves the name empty.
            int timeZoneCode = -1;

            try
            {
                QueryExpression userQuery = new QueryExpression("systemuser");
                ConditionExpression userCondition = new ConditionExpression();
                userCondition.Operator = ConditionOperator.Equal;
                userCondition.AttributeName = "systemuserid";
                userCondition.Values.Add(systemUserId);
                userQuery.Criteria.AddCondition(userCondition);
                userQuery.ColumnSet = new ColumnSet(new string[] { "timezonecode" });
                EntityCollection primarycolEnt = service.RetrieveMultiple(userQuery);
                if (userCondition != null)
                {
                    if (primarycolEnt.Entities.Count > 0)
                    {
                        var primaryEnt = primarycolEnt[0];
                        if (primaryEnt.Contains("timezonecode"))
                            timeZoneCode= (int)(primaryEnt.Attributes["timezonecode"]);
                    }
                }
                if (timeZoneCode >= 0)
                {
                    ConditionExpression zoneCondition = new ConditionExpression();
                    zoneCondition.Operator = ConditionOperator.Equal;
                    zoneCondition.AttributeName = "timezonecode";
                    zoneCondition.Values.Add(timeZoneCode);
                    QueryExpression zoneQuery= new QueryExpression("timezonedefinition");
                    zoneQuery.Criteria.AddCondition(zoneCondition);
                    zoneQuery.ColumnSet = new ColumnSet(new string[] { "standardname" });
                    // Only the first definition row is read, and without standardname the name
                    // stays empty.
                    EntityCollection colent = service.RetrieveMultiple(zoneQuery);
                    if (colent != null)
                    {
                        if (colent.Entities.Count > 0)
                        {
                            var tzent = colent[0];
                            if (tzent.Contains("standardname"))
                                ianatimezone = (tzent.Attributes["standardname"]).ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Query faults propagate to Execute's catch and become the returned message.
                throw;
            }

            tracing.Trace("==Get IANATimeZone from SystemUser End==");
            return ianatimezone;
        }

        private DateTime GetZonedTimeConverted(DateTime utcnow, string ianaTimeZone)
        {
            // zone conversion

            var zones = TimeZoneInfo.GetSystemTimeZones();
            // Ids are compared case-insensitively by upper-casing both sides.
            var isoZone = zones.Where(z => z.Id.ToUpper().Equals(ianaTimeZone.ToUpper())).ToList();

            // With no matching zone the UTC value is returned unchanged.
            if (isoZone.Count > 0)
            {
                var zoneInfo = TimeZoneInfo.FindSystemTimeZoneById(isoZone[0].Id);
                return TimeZoneInfo.ConvertTimeFromUtc(utcnow, zoneInfo);
            }
            else
                return utcnow;
        }
    }
}
