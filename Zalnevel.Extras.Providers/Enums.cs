/*
 * Numeric codes for event-log entries and for modules. The event-log enums start at 1, so their
 * default value 0 matches no member.
 */
namespace Zalnevel.Extras.Enums
{
    public enum EventLogSeverity
    {
        Information = 1,
        Warning = 2,
        Error = 3
    }

    public enum EventLogType
    {
        Application = 1
    }

    public enum EventLogComponent
    {
        Extras = 1
    }

    /// <summary>
    /// The site's modules, as G_Schools_GetLockOverviewForSchool reports them.
    /// </summary>
    public enum Module
    {
        None,
        FamilyData,
        FamilyAccounting,
        AgencyAccounting,
        MealTracker,
        EmployeeData,
        Payroll,
        ExpenseLedger,
        /// <summary>
        /// These are aliases that share values: SchoolExtensions equals FamilyData (1) and
        /// EmployeeExtension equals EmployeeData (5).
        /// </summary>
        SchoolExtensions = FamilyData,
        EmployeeExtension = EmployeeData
    }
}
