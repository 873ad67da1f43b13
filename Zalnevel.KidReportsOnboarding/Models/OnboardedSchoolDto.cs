using System;

namespace Zalnevel.KidReportsOnboarding.Models
{
    /// <summary>
    /// One school's onboarding record at the onboarding service.
    /// </summary>
    public class OnboardedSchoolDto
    {
        public string Ikn { get; set; }
        public int SchoolId { get; set; }
        public bool Active { get; set; }
        public DateTime SignupDate { get; set; }
        public string Sku { get; set; }
        public string UpdatedBy { get; set; }
    }
}
