using System;
using System.Collections.Generic;

namespace TelriNia.PowerMailChimp.Types
{
    /// <summary>A list as the API returns it.</summary>
    public class MCList<T> : List<T>
    {
    }

    /// <summary>A date from the API; a blank date keeps default(DateTime).</summary>
    public class MCDateTime
    {
        public DateTime Value { get; set; }
    }
}

namespace TelriNia.PowerMailChimp.Types.Campaign
{
    /// <summary>How the conditions of a segment combine.</summary>
    public enum Match
    {
        any
    }

    /// <summary>One condition of a campaign's segment.</summary>
    public class SegmentCondition
    {
        public SegmentCondition(string field, string op, string value)
        {
            Field = field;
            Op = op;
            Value = value;
        }

        public string Field { get; set; }
        public string Op { get; set; }
        public string Value { get; set; }
        public string Extra { get; set; }
    }
}

namespace TelriNia.PowerMailChimp.Types.Campaign.Content
{
    /// <summary>A campaign's plain content.</summary>
    public class Base
    {
        public string Text { get; set; }
    }
}

namespace TelriNia.PowerMailChimp.Types.Campaign.Stats
{
    public class AbuseReport
    {
        public AbuseReport(MCDateTime date, string type, string email)
        {
            Date = date;
            Type = type;
            Email = email;
        }

        public MCDateTime Date { get; set; }
        public string Type { get; set; }
        public string Email { get; set; }
    }

    public class AbuseReportData
    {
        public AbuseReportData(int total, MCList<AbuseReport> data)
        {
            Total = total;
            Data = data;
        }

        public int Total { get; set; }
        public MCList<AbuseReport> Data { get; set; }
    }
}
