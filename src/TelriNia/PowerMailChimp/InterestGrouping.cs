/*
 * Describes one interest grouping: its numeric ID, name, form field type, display order text and
 * the InterestGroup entries it contains.
 */
using System.Collections.Generic;

namespace TelriNia.PowerMailChimp
{
    public sealed class InterestGrouping
    {
        public InterestGrouping(int iD, string name, GroupingType formField, string displayOrder, List<InterestGroup> groups)
        {
            DisplayOrder = displayOrder;
            FormField = formField;
            Groups = groups;
            ID = iD;
            Name = name;
        }
        /// <summary>
        /// Leaves Groups and the strings null and ID zero until they are set through the
        /// properties.
        /// </summary>
        public InterestGrouping()
        {
            
        }
        public string DisplayOrder { get; set; }

        public GroupingType FormField { get; set; }

        public List<InterestGroup> Groups { get; set; }

        public int ID {get;set;}

        public string Name { get; set; }

    }
}
