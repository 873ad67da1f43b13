/*
 * Plain property bags for school records in two shapes and for keyed data per school. They hold no
 * logic, so nothing validates ids, fills defaults or links the classes.
 */
namespace Zalnevel.Extras.Models
{
    public class School
    {
        public int SchoolId { get; set; }
        public string Name { get; set; }
        public string DirectorName { get; set; }
        public string SchoolEmail { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string Region { get; set; }
        public string PostalCode { get; set; }
        public string AreaCode { get; set; }
        public string PhoneNumber { get; set; }
    }

    /// <summary>
    /// A second school shape. Besides contact fields it carries region id, region name, sort
    /// orders, a school code and a Selected flag, and it names fields differently from School
    /// (SchoolName, SchoolDirector).
    /// </summary>
    public class School2
    {
        public bool Selected { get; set; }
        public int RegionID { get; set; }
        public string Region { get; set; }
        public int RegionSortOrder { get; set; }
        public int SchoolId { get; set; }
        public string SchoolCode { get; set; }
        public string SchoolName { get; set; }
        public string SchoolDirector { get; set; }
        public string SchoolEmail { get; set; }
        public int SchoolSortOrder { get; set; }
    }

    public class ExtraData
    {
        public int ExtraDataId { get; set; }
        public int SchoolId { get; set; }
        public string KeyValue { get; set; }
        public string Data1 { get; set; }
    }
}
