/*
 * Models a set of lists: MCList pairs a Total with one Data entry per list, and each Data carries
 * that list's settings and a Stats list of counters. The Data and Stats members are fields
 * initialised to empty lists, so a new object can be added to without a null check unless the
 * field is replaced.
 */
using System.Collections.Generic;

namespace TelriNia.PowerMailChimp
{
    public sealed class MCList
    {
        public int Total { get; set; }
        public List<Data> Data = new List<Data>();
    }

    public sealed class Data
    {
        public string Id { get; set; }
        public int Web_id { get; set; }
        public string Name { get; set; }
        public string Date_created { get; set; }
        public bool Email_type_option { get; set; }
        public bool Use_awesomebar { get; set; }
        public string Default_from_name { get; set; }
        public string Default_from_email { get; set; }
        public string Default_subject { get; set; }
        public string Default_language { get; set; }
        /// <summary>
        /// List_rating is the one decimal member; every other numeric member in this file is an
        /// int.
        /// </summary>
        public decimal List_rating { get; set; }
        public List<Stats> Stats = new List<Stats>();
        
    }

    /// <summary>
    /// Groups the counters for one list; each is an int that stays zero unless assigned.
    /// </summary>
    public sealed class Stats
    {
        public int Member_count { get; set; }
        public int Unsubscribe_count { get; set; }
        public int Cleaned_count { get; set; }
        public int Member_count_since_send { get; set; }
        public int Unsubscribe_count_since_send { get; set; }
        public int Cleaned_count_since_send { get; set; }
        public int Campaign_count { get; set; }
        public int Grouping_count { get; set; }
        public int Group_count { get; set; }
        public int Merge_var_count { get; set; }
        public int Avg_sub_rate { get; set; }
        public int Avg_unsub_rate { get; set; }
        public int Target_sub_rate { get; set; }
        public int Open_rate { get; set; }
        public int Click_rate { get; set; }
    }
}
