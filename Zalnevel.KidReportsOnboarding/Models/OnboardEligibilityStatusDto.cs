/*
 * Holds a single eligibility answer, which is false on a new instance.
 */
namespace Zalnevel.KidReportsOnboarding.Models
{
    public class OnboardEligibilityStatusDto
    {
        public bool Eligible { get; set; }
    }
}
