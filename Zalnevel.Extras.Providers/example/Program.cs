using System;
using Zalnevel.Extras.Providers;

namespace Zalnevel.Extras.Example
{
    /// <summary>
    /// What an extra writes to use the site's database: pass the connection string as the argument.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var database = new DatabaseAccessProvider(args[0]);
            var data = new ZalnevelDataProvider(database);

            Console.WriteLine($"Database version {database.DatabaseVersion()}, site {data.GetIkn()}");
            foreach (var school in data.GetAllSchools())
            {
                Console.WriteLine($"{school.SchoolId}: {school.Name} ({school.DirectorName})");
            }

            data.InsertUpdateSchoolOption(3, "ExampleGreeting", "Hello");
            Console.WriteLine($"ExampleGreeting at school 3: {data.GetSchoolOptionValue(3, "ExampleGreeting")}");
        }
    }
}
