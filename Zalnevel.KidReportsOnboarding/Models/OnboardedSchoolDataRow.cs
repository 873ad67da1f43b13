/*
 * Holds one school's onboarding state for display. Its CompareTo gives the order that List<T>.Sort
 * and similar calls use when no comparer is passed.
 */
using System;

namespace Zalnevel.KidReportsOnboarding.Models
{
    /// <summary>
    /// One row of the school grid. Rows sort by school name, then school id.
    /// </summary>
    public class OnboardedSchoolDataRow : IComparable<OnboardedSchoolDataRow>
    {
        public bool Selected { get; set; }
        public string SchoolName { get; set; }
        public string DirectorName { get; set; }
        public string SchoolEmail { get; set; }
        public bool CurrentlyOnboarded { get; set; }
        public int SchoolId { get; set; }
        public bool HasMissingModules { get; set; }
        public string Status { get; set; }
        public DateTime? SignupDate { get; set; }
        public bool SyncAttendance { get; set; }

        public int CompareTo(OnboardedSchoolDataRow other)
        {
            // The name comparison ignores case under the current culture, so "oak" and "Oak" tie
            // and SchoolId decides: (Oak, 9) follows (oak, 7). A null SchoolName sorts first, and
            // a null other throws NullReferenceException.
            int byName = string.Compare(SchoolName, other.SchoolName, StringComparison.CurrentCultureIgnoreCase);
            return byName != 0 ? byName : SchoolId.CompareTo(other.SchoolId);
        }
    }
}
