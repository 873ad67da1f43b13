/*
 * Gives each test its own site database, a WebServicesStandIn on a free port and a tracking
 * service, and opens the onboarding main form against them through Session.Run. The constructor
 * marks the Ikn eligible unless told not to. Onboarded and Records write and read onboarding
 * records over HTTP. The static helpers find controls by name, find a grid row by school name,
 * click a cell with the real pointer and then pump the message loop so the form handles the click.
 * Dispose releases the services, then the site.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Zalnevel.Extras.Providers;
using Zalnevel.KidReportsOnboarding;
using Zalnevel.KidReportsOnboarding.Models;
using Zalnevel.StandIns;

namespace Zalnevel.Tests
{
    /// <summary>
    /// The onboarding window over a site's database and the onboarding stand-in, behind the test's
    /// own tracking service.
    /// </summary>
    public sealed class Window : IDisposable
    {
        public const string Ikn = "ZN447102";

        public Site Site { get; } = new Site();
        public WebServicesStandIn Services { get; } = new WebServicesStandIn(Site.FreePort());
        public TrackingAllowed Tracking { get; } = new TrackingAllowed();

        public Window(bool eligible = true)
        {
            // When eligible is false the Ikn is left unmarked.
            if (eligible)
            {
                Services.MarkEligible(Ikn);
            }
        }

        /// <summary>
        /// Each access builds a new provider over the services' base address.
        /// </summary>
        public V11ApiServiceProvider Onboarding => new V11ApiServiceProvider(Services.BaseAddress);

        public void Onboarded(string sku, params int[] schoolIds)
        {
            // Posts one active record per school id, all with the same sku. With no ids an empty
            // array is posted.
            Onboarding.ExecutePost(Ikn, $"/api/onboarding/save/{Ikn}", schoolIds.Select(id => new OnboardedSchoolDto
            {
                Ikn = Ikn, SchoolId = id, Active = true, Sku = sku, SignupDate = new DateTime(2026, 3, 2), UpdatedBy = "9"
            }).ToArray());
        }

        public OnboardedSchoolDto[] Records()
        {
            return Onboarding.ExecuteGet<OnboardedSchoolDto[]>(Ikn, $"/api/onboarding/LoadbyIkn/{Ikn}");
        }

        public Session Run(Action<MainForm, Session> actions = null, params DialogResult[] answers)
        {
            return Run(Services.BaseAddress, actions, answers);
        }

        /// <summary>
        /// Lets a test send the form to a different onboarding address while it keeps the same site
        /// database and tracking address.
        /// </summary>
        public Session Run(string onboardingAddress, Action<MainForm, Session> actions = null, params DialogResult[] answers)
        {
            return Session.Run(() => KidReportsOnboarding.Program.CreateMainForm(new[] { Site.ConnectionString, "5", "3" }, onboardingAddress, Tracking.Address), actions, answers);
        }

        public void Dispose()
        {
            Services.Dispose();
            Tracking.Dispose();
            Site.Dispose();
        }

        public static T Get<T>(Form form, string name) where T : Control
        {
            // Searches nested controls too. Single throws if the name matches no control or more
            // than one.
            return (T)form.Controls.Find(name, true).Single();
        }

        public static DataGridView Grid(Form form)
        {
            return Get<DataGridView>(form, "gridOnboardedSchools");
        }

        public static int Row(Form form, string schoolName)
        {
            // Single throws unless exactly one row shows that school name.
            return Grid(form).Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["colSchoolName"].Value == schoolName).Index;
        }

        /// <summary>
        /// A real left click of the X pointer in the middle of a cell, then the events it brings.
        /// </summary>
        public static void Click(Form form, string column, string schoolName)
        {
            var grid = Grid(form);
            Click(grid, grid.GetCellDisplayRectangle(grid.Columns[column].Index, Row(form, schoolName), false));
        }

        public static void Click(Control control, Rectangle area)
        {
            var point = control.RectangleToScreen(area);
            // Clicks the center of the area in screen coordinates. For example, an area at
            // (100,200) sized 80x20 is clicked at (140,210). WaitForExit makes sure the click has
            // been sent before pumping.
            Process.Start("xdotool", $"mousemove {point.X + point.Width / 2} {point.Y + point.Height / 2} click 1").WaitForExit();
            Pump();
        }

        public static void Pump()
        {
            // Runs DoEvents about every 10 ms for 500 ms, so this thread handles the messages the
            // click brings.
            for (var until = DateTime.Now.AddMilliseconds(500); DateTime.Now < until; Thread.Sleep(10))
            {
                Application.DoEvents();
            }
        }
    }
}
