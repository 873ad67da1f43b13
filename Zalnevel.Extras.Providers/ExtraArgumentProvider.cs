using System;

namespace Zalnevel.Extras.Providers
{
    /// <summary>
    /// The arguments the desktop program starts an extra with: the site database's connection
    /// string, the signed-in user's id and the current school's id, in that order.
    /// </summary>
    public class ExtraArgumentProvider
    {
        public string ConnectionString { get; }
        public int CurrentUserId { get; }
        public int CurrentSchoolId { get; }

        public ExtraArgumentProvider(string[] args)
        {
            int userId, schoolId;
            if (args.Length < 3 || !int.TryParse(args[1], out userId) || !int.TryParse(args[2], out schoolId))
            {
                throw new ArgumentException("Expected arguments: \"<connection string>\" <user id> <school id>");
            }

            ConnectionString = args[0];
            CurrentUserId = userId;
            CurrentSchoolId = schoolId;
        }
    }
}
