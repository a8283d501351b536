namespace TelriNia.Xrm.PowerPack.PowerMailChimp.Extensions
{
    /// <summary>The CRM names of the campaign that ScheduleBlast schedules.</summary>
    public static class PmcCampaign
    {
        public const string EntityLogicalName = "pmc_pmccampaign";
        public const string Pk = "pmc_pmccampaignid";
        /// <summary>The campaign's lookup to its schedule blast.</summary>
        public const string ScheduleBlast = PmcScheduleBlast.Pk;
        public const string SiTimeZoneCode = "pmc_timezonecode";
    }

    public static class PmcScheduleBlast
    {
        public const string EntityLogicalName = "pmc_scheduleblast";
        public const string Pk = "pmc_scheduleblastid";
    }

    public static class PmcEmailGroup
    {
        public const string EntityLogicalName = "pmc_emailgroup";
        public const string LegOrder = "pmc_legorder";
        public const string LastModifiedOn = "modifiedon";
        public const string CampaignId = "pmc_pmccampaignid";
    }

    /// <summary>The CRM's time zone definitions.</summary>
    public static class PmcTimeZone
    {
        public const string EntityLogicalName = "timezonedefinition";
        public const string SiTimeZoneCode = "timezonecode";
        public const string StandardName = "standardname";
    }

    /// <summary>The schedule columns of the campaign, written once the service has scheduled it.</summary>
    public static class AsyncPmcBlastTable
    {
        public static class ColumnNames
        {
            public const string IsSplit = "pmc_issplit";
            public const string Scheduled = "pmc_scheduled";
            public const string DateTimeToSend = "pmc_datetimetosend";
            public const string ScheduleStatus = "pmc_schedulestatus";
        }
    }
}
