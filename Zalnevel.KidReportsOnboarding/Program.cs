using System;
using System.Configuration;
using System.Windows.Forms;
using Zalnevel.Extras.Providers;

namespace Zalnevel.KidReportsOnboarding
{
    public static class Program
    {
        /// <summary>
        /// Started by the desktop program with the site database's connection string, the user's
        /// id and the school's id.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            MainForm mainForm;
            try
            {
                mainForm = CreateMainForm(args, ConfigurationManager.AppSettings["V11ApiBaseAddress"],
                    ConfigurationManager.AppSettings["ExtraTrackingAddress"]);
            }
            catch (ArgumentException ex)
            {
                MessageBox.Show(ex.Message, "KidReports");
                return;
            }

            Application.Run(mainForm);
        }

        /// <summary>
        /// Joins the providers from the host's arguments and the two service addresses.
        /// </summary>
        public static MainForm CreateMainForm(string[] args, string v11ApiBaseAddress, string extraTrackingAddress)
        {
            var extraArgumentProvider = new ExtraArgumentProvider(args);
            var databaseAccessProvider = new DatabaseAccessProvider(extraArgumentProvider.ConnectionString);

            return new MainForm(
                extraArgumentProvider,
                new ZalnevelDataProvider(databaseAccessProvider),
                new V11ApiServiceProvider(v11ApiBaseAddress),
                databaseAccessProvider,
                new ExtraApiServiceProvider(extraTrackingAddress));
        }
    }
}
