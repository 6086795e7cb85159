/*
 * Describes a route section by its start and end point indexes, with an optional section type and
 * an optional travel mode; both of those classes have no members.
 */
using ActDataModels.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace ActDataModels.Models
{
    public class Section
    {
        public int StartPointIndex { get; set; }
        public int EndPointIndex { get; set; }
        public Sectiontype? SectionType { get; set; }
        public Travelmode? TravelMode { get; set; }
    }
    public class Sectiontype
    {
    }
    public class Travelmode
    {
    }
}
