/*
 * Drives the main form end to end and checks what the user would see and what gets stored. Each
 * test builds a Window in a using block, scripts clicks in a lambda that receives the form and its
 * Session, and then asserts three things: the message box texts in the order they appeared,
 * whether the form was still open after the lambda, and the records and sync flags that were
 * saved. Grid clicks name a column and a school, so the target row is found by name and still
 * works after sorting. Trailing DialogResult arguments answer message boxes in turn; any box
 * without a queued answer gets OK.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LockScreenHelper;
using Xunit;
using Zalnevel.KidReportsOnboarding;
using Zalnevel.StandIns;
using Program = Zalnevel.KidReportsOnboarding.Program;

namespace Zalnevel.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// These constants are compared with the recorded message box text character for character,
        /// so the wording and spacing must match exactly.
        /// </summary>
        private const string UpsellError = "There was an error launching the page: http://vendor.example/products-and-services/services/kidreports/";
        private const string Confirmation = "You are about to send your selection to KidReports.";
        private const string Complete = "Onboarding submission complete.";

        /// <summary>
        /// Reads the sync-attendance flag stored for one school through the data provider, so the
        /// check sees what was saved rather than what the grid shows.
        /// </summary>
        private static bool SyncAttendance(Window window, int schoolId)
        {
            return window.Site.Data.GetAllSchoolsSyncAttendance()[schoolId];
        }

        [Fact]
        public void WithNoDatabaseTheWindowShowsTheErrorAndCloses()
        {
            // The port comes from FreePort and nothing listens on it, so the connection is
            // refused. The two-second connect timeout keeps that failure quick. The remaining
            // arguments are a user id and a school id, in the same positions the tracking record
            // shows for the next test.
            var args = new[] { $"Data Source=127.0.0.1,{Site.FreePort()};User ID=extras;Password=extras;Connect Timeout=2", "1", "3" };
            var session = Session.Run(() => Program.CreateMainForm(args, "http://127.0.0.1:1/", "http://127.0.0.1:1/"));

            // The load fails, exactly one error box is shown, and the form closes before the
            // scripted actions could run.
            Assert.Equal(new[] { "An error was encountered launching Kid Reports: Cannot connect to database." }, session.Messages);
            Assert.False(session.OpenAfterActions);
        }

        [Fact]
        public void TheTrackingServiceRefusesWithItsTextAndTheWindowCloses()
        {
            using (var site = new Site())
            using (var services = new WebServicesStandIn(Site.FreePort()))
            {
                // The tracking address here is the services' own tracking route, which refuses
                // this site. Refusal must end the run with the refusal text only.
                var session = Session.Run(() => Program.CreateMainForm(new[] { site.ConnectionString, "5", "3" }, services.BaseAddress, services.BaseAddress + "api/extras/tracking"));

                Assert.Equal(new[] { "KidReports is not enabled for site ZN447102. Contact Zalnevel to enable it." }, session.Messages);
                Assert.False(session.OpenAfterActions);
                // Single proves the tracking call was made exactly once. Its fields combine the
                // site code read from the database, extra id 77, and the user and school from the
                // arguments, plus the database version string.
                var record = services.TrackingRecords.Single();
                Assert.Equal(new object[] { "ZN447102", 77, "5", 3, "1.0.0.0" },
                    new object[] { (string)record["Ikn"], (int)record["ExtraId"], (string)record["UserId"], (int)record["SchoolId"], (string)record["Version"] });
            }
        }

        [Fact]
        public void AnIneligibleSiteOrAFailingServiceGetsTheUpsellWhichOpensThePageAndCloses()
        {
            using (var window = new Window(eligible: false))
            {
                // Two passes are made. The first uses services that report the site as ineligible.
                // The second uses an address on a free port where the call itself fails. Both must
                // lead to the upsell window, which Session clicks.
                foreach (var address in new[] { window.Services.BaseAddress, $"http://127.0.0.1:{Site.FreePort()}/" })
                {
                    var session = window.Run(address);

                    Assert.True(session.UpsellShown);
                    // All is also true for an empty list, so this passes whether or not the page
                    // launch produced its error box. It only forbids any other text.
                    Assert.True(session.Messages.All(m => m == UpsellError));
                    Assert.False(session.OpenAfterActions);
                }
            }
        }

        [Fact]
        public void TheGridShowsEachSchoolWithItsStatusColourAndRecordAndSortsByAColumn()
        {
            using (var window = new Window())
            {
                // Marks school 18 as onboarded on the standard tier before the form loads. That
                // school shows up as the submitted row with a signup date.
                window.Onboarded("KRStandard", 18);
                window.Run((form, session) =>
                {
                    var grid = Window.Grid(form);
                    Assert.Equal("1.0.0.0", Window.Get<Label>(form, "lblDbVersion").Text);
                    // Each row is joined as name, status, red channel of the row colour, whether
                    // the tick cell is read-only, signup date, sync value, and whether sync is
                    // read-only. Blocked schools give 167, the submitted school gives 220, and the
                    // available school gives 0 from an unset colour. Only the available row can be
                    // ticked. Only the submitted row has an editable sync cell.
                    Assert.Equal(new[]
                    {
                        "Birch Lane School|Missing Modules - Family Data and Employee Data|167|True||False|True",
                        "Cedar Park Kids|Missing Modules - Employee Data|167|True||False|True",
                        "Elm Court Early Learning|Submitted|220|True|2026-03-02|True|False",
                        "Maple Street Center|Available|0|False||False|True",
                        "Oak Grove Preschool|Missing Director's Name|167|True||False|True",
                        "Pine Hill Academy|Missing School Email|167|True||False|True",
                    }, grid.Rows.Cast<DataGridViewRow>().Select(row => string.Join("|",
                        row.Cells["colSchoolName"].Value, row.Cells["colStatus"].Value, row.DefaultCellStyle.BackColor.R, row.Cells["colSelected"].ReadOnly,
                        ((DateTime?)row.Cells["colSignupDate"].Value)?.ToString("yyyy-MM-dd"), row.Cells["colSyncAttendance"].Value, row.Cells["colSyncAttendance"].ReadOnly)));
                    // With the site already on the standard tier, the lite option is disabled,
                    // while standard is preselected from the stored tier.
                    Assert.True(Window.Get<RadioButton>(form, "optKidReportsVersionStandard").Checked);
                    Assert.False(Window.Get<RadioButton>(form, "optKidReportsVersionLite").Enabled);

                    // Row index -1 addresses the column header, so each click sorts by name. The
                    // first click sorts ascending and the second descending, which puts the last
                    // name alphabetically at the top.
                    Window.Click(grid, grid.GetCellDisplayRectangle(grid.Columns["colSchoolName"].Index, -1, false));
                    Window.Click(grid, grid.GetCellDisplayRectangle(grid.Columns["colSchoolName"].Index, -1, false));
                    Assert.Equal("Pine Hill Academy", grid.Rows[0].Cells["colSchoolName"].Value);
                    // The grid's DataSource is an IBindingList, and its sort state must follow the
                    // header clicks.
                    Assert.Equal(ListSortDirection.Descending, ((IBindingList)grid.DataSource).SortDirection);
                });
            }
        }

        [Fact]
        public void AfterASortARedSchoolStillCannotBeTickedOrSent()
        {
            using (var window = new Window())
            {
                var session = window.Run((form, s) =>
                {
                    var grid = Window.Grid(form);
                    // Sorting first makes sure the blocked-row rule depends on the school, not on
                    // the row position it had at load time.
                    Window.Click(grid, grid.GetCellDisplayRectangle(grid.Columns["colSchoolName"].Index, -1, false));
                    Window.Click(form, "colSelected", "Birch Lane School");
                    // The refused tick leaves the value false, and its explanation is the first
                    // recorded message.
                    Assert.Equal(false, grid.Rows[Window.Row(form, "Birch Lane School")].Cells["colSelected"].Value);
                    Window.Click(form, "colSelected", "Maple Street Center");
                    Window.Get<Button>(form, "btnSubmit").PerformClick();
                });

                Assert.Equal(new[] { "This school has missing modules that must be updated prior to submission.", Confirmation, Complete }, session.Messages);
                // Every row is posted on submit, so school 21 has a record. It must be inactive
                // with sync off, because its tick was refused.
                Assert.False(window.Records().Single(r => r.SchoolId == 21).Active);
                Assert.False(SyncAttendance(window, 21));
            }
        }

        [Fact]
        public void TickingASchoolShowsWhyItCannotBeSubmittedOrUnlocksItsSync()
        {
            using (var window = new Window())
            {
                window.Onboarded("KRStandard", 18);
                window.Run((form, session) =>
                {
                    // Each click on a blocked or already submitted school is refused with its own
                    // message, in click order. The curly apostrophe in two messages is part of the
                    // exact text.
                    foreach (var school in new[] { "Birch Lane School", "Oak Grove Preschool", "Pine Hill Academy", "Elm Court Early Learning" })
                    {
                        Window.Click(form, "colSelected", school);
                    }

                    Assert.Equal(new[]
                    {
                        "This school has missing modules that must be updated prior to submission.",
                        "This school is missing a director's name and cannot be submitted.  Provide a director’s name through Edit School Information under System Configuration.",
                        "This school is missing an email address and cannot be submitted.  Provide an email through Edit School Information under System Configuration.",
                        "This school has already been submitted.  Please contact KidReports to make changes.",
                    }, session.Messages);
                    // None of the refused ticks counts, so there is still nothing selectable to
                    // submit.
                    Assert.False(Window.Get<Button>(form, "btnSubmit").Enabled);

                    Window.Click(form, "colSelected", "Maple Street Center");
                    var maple = Window.Grid(form).Rows[Window.Row(form, "Maple Street Center")];
                    Assert.True(Window.Get<Button>(form, "btnSubmit").Enabled);
                    // Ticking the available school enables submit and turns its sync on and
                    // editable. Unticking it below reverses all three values.
                    Assert.Equal(new object[] { true, true, false }, new[] { maple.Cells["colSelected"].Value, maple.Cells["colSyncAttendance"].Value, maple.Cells["colSyncAttendance"].ReadOnly });

                    Window.Click(form, "colSelected", "Maple Street Center");
                    Assert.Equal(new object[] { false, false, true }, new[] { maple.Cells["colSelected"].Value, maple.Cells["colSyncAttendance"].Value, maple.Cells["colSyncAttendance"].ReadOnly });
                });
            }
        }

        [Fact]
        public void ASchoolTheServiceHoldsAsInactiveCanBeUntickedAndIsNotSent()
        {
            using (var window = new Window())
            {
                // Stores school 3 as inactive on the lite tier directly through the onboarding
                // service before the form loads, so the grid starts from that saved state.
                window.Onboarding.ExecutePost(Window.Ikn, $"/api/onboarding/save/{Window.Ikn}", new[] { new KidReportsOnboarding.Models.OnboardedSchoolDto { SchoolId = 3, Active = false, Sku = "KRLite" } });
                var session = window.Run((form, s) =>
                {
                    Window.Click(form, "colSelected", "Maple Street Center");
                    // A second click unticks the school, so submit has no active change to send.
                    Window.Click(form, "colSelected", "Maple Street Center");
                    Assert.Equal(false, Window.Grid(form).Rows[Window.Row(form, "Maple Street Center")].Cells["colSelected"].Value);
                    Window.Get<Button>(form, "btnSubmit").PerformClick();
                });

                // No message box appears at all, and the single stored record stays inactive.
                Assert.Empty(session.Messages);
                Assert.False(window.Records().Single().Active);
            }
        }

        [Fact]
        public void SubmitPostsEveryRowShowsCompletionSavesSyncAttendanceAndCloses()
        {
            using (var window = new Window())
            {
                window.Onboarded("KRStandard", 18);
                var session = window.Run((form, s) =>
                {
                    Window.Click(form, "colSelected", "Maple Street Center");
                    Window.Get<Button>(form, "btnSubmit").PerformClick();
                });

                Assert.Equal(new[] { Confirmation, Complete }, session.Messages);
                Assert.False(session.OpenAfterActions);
                // Submit posts every school, not just the ticked one. Each record gets today's
                // signup date, the standard tier, updater "5" and the site code. Only school 3,
                // ticked now, and school 18, already onboarded, are active.
                Assert.Equal(new[] { "3 True", "7 False", "12 False", "15 False", "18 True", "21 False" },
                    window.Records().Where(r => r.SignupDate == DateTime.Today && r.Sku == "KRStandard" && r.UpdatedBy == "5" && r.Ikn == Window.Ikn)
                        .OrderBy(r => r.SchoolId).Select(r => $"{r.SchoolId} {r.Active}"));
                // Sync attendance is saved for the two active schools and left off for the others.
                Assert.True(SyncAttendance(window, 3) && SyncAttendance(window, 18) && !SyncAttendance(window, 12));
            }
        }

        [Fact]
        public void OneClickOnAnOnboardedSchoolsSyncCellIsSavedBySubmit()
        {
            using (var window = new Window())
            {
                window.Onboarded("KRStandard", 18);
                var session = window.Run((form, s) =>
                {
                    // One click on school 18's editable sync cell turns it off. The displayed
                    // check shows the tick column is still in view after that click.
                    Window.Click(form, "colSyncAttendance", "Elm Court Early Learning");
                    Assert.True(Window.Grid(form).Columns["colSelected"].Displayed);
                    Window.Get<Button>(form, "btnSubmit").PerformClick();
                });

                // Submit still posts and closes here without any message box, and the sync change
                // is saved for school 18.
                Assert.Empty(session.Messages);
                Assert.False(session.OpenAfterActions);
                Assert.False(SyncAttendance(window, 18));
            }
        }

        [Fact]
        public void CancellingTheConfirmationSendsAndSavesNothing()
        {
            using (var window = new Window())
            {
                // The Cancel answer goes to the first box shown, which is the confirmation.
                var session = window.Run((form, s) =>
                {
                    Window.Click(form, "colSelected", "Maple Street Center");
                    Window.Get<Button>(form, "btnSubmit").PerformClick();
                }, DialogResult.Cancel);

                Assert.Equal(new[] { Confirmation }, session.Messages);
                Assert.True(session.OpenAfterActions);
                Assert.Empty(window.Records());
                // After cancelling, nothing is stored and the sync flags keep their loaded values:
                // off for school 3 and on for school 18.
                Assert.True(!SyncAttendance(window, 3) && SyncAttendance(window, 18));
            }
        }

        [Fact]
        public void ATierChangeIsSentOnlyForASiteWithOnboardedSchools()
        {
            using (var window = new Window())
            {
                var session = window.Run((form, s) =>
                {
                    // With no school onboarded and nothing ticked, submit starts disabled.
                    // Changing the tier enables it, but the form then answers that there is
                    // nothing to submit and stays open.
                    Assert.False(Window.Get<Button>(form, "btnSubmit").Enabled);
                    var lite = Window.Get<RadioButton>(form, "optKidReportsVersionLite");
                    Window.Click(lite, lite.ClientRectangle);
                    Window.Get<Button>(form, "btnSubmit").PerformClick();
                });
                Assert.Equal(new[] { "There is nothing to submit." }, session.Messages);
                Assert.True(session.OpenAfterActions);

                // Once school 18 is onboarded on lite, switching to standard alone is a change
                // worth sending, and every stored record takes the new tier.
                window.Onboarded("KRLite", 18);
                session = window.Run((form, s) =>
                {
                    var standard = Window.Get<RadioButton>(form, "optKidReportsVersionStandard");
                    Window.Click(standard, standard.ClientRectangle);
                    Window.Get<Button>(form, "btnSubmit").PerformClick();
                });
                Assert.Equal(new[] { Confirmation, Complete }, session.Messages);
                Assert.All(window.Records(), r => Assert.Equal("KRStandard", r.Sku));
            }
        }

        [Fact]
        public void WithTheTierUnchangedAndNothingTickedThereIsNothingToSubmit()
        {
            using (var window = new Window())
            {
                window.Onboarded("KRLite", 18);
                // An untouched form with an onboarded site still enables submit, but reports
                // nothing to send and stays open.
                var session = window.Run((form, s) => Window.Get<Button>(form, "btnSubmit").PerformClick());

                Assert.Equal(new[] { "There is nothing to submit." }, session.Messages);
                Assert.True(session.OpenAfterActions);
            }
        }

        [Fact]
        public void AFailedPostShowsTheErrorAndTheWindowStays()
        {
            using (var window = new Window())
            {
                var session = window.Run((form, s) =>
                {
                    Window.Click(form, "colSelected", "Maple Street Center");
                    // Disposing the services after the tick makes the post fail, which happens
                    // only after the confirmation has been accepted.
                    window.Services.Dispose();
                    Window.Get<Button>(form, "btnSubmit").PerformClick();
                });

                Assert.Equal(Confirmation, session.Messages[0]);
                Assert.StartsWith("An error was encountered submitting your data: ", session.Messages[1]);
                Assert.True(session.OpenAfterActions);
                // Sync attendance is not saved when the post fails, so it is written only after a
                // successful submission.
                Assert.False(SyncAttendance(window, 3));
            }
        }

        [Fact]
        public void ExitClosesTheWindow()
        {
            using (var window = new Window())
            {
                // Exit closes the form directly, with no confirmation box.
                var session = window.Run((form, s) => Window.Get<Button>(form, "btnExit").PerformClick());

                Assert.False(session.OpenAfterActions);
                Assert.Empty(session.Messages);
            }
        }

        [Fact]
        public void TheLockMessageCoversTheWindowWithTheSplashAndTheUnlockMessageRestoresIt()
        {
            using (var window = new Window())
            {
                window.Run((form, s) =>
                {
                    // WndProc is protected, so reflection is the only way to hand the form a raw
                    // window message from here.
                    var wndProc = typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
                    var location = form.Location;
                    Rectangle splash = Rectangle.Empty, covered = Rectangle.Empty;
                    // This is the Windows Forms timer, which ticks on the form's thread. Its tick
                    // can only run if the first WndProc call keeps pumping messages. The
                    // assertions below depend on the tick capturing the splash and form bounds and
                    // sending the second message before that first call returns.
                    var timer = new Timer { Interval = 200 };
                    timer.Tick += (sender, e) =>
                    {
                        timer.Stop();
                        splash = Application.OpenForms.OfType<LockSplash>().Single().Bounds;
                        covered = form.Bounds;
                        wndProc.Invoke(form, new object[] { Message.Create(form.Handle, 0x8750, IntPtr.Zero, IntPtr.Zero) });
                    };
                    timer.Start();
                    wndProc.Invoke(form, new object[] { Message.Create(form.Handle, 0x8250, IntPtr.Zero, IntPtr.Zero) });

                    // The splash is 150 pixels wider and 40 taller than the form and fully
                    // contains the form's bounds while covered. After the second message no splash
                    // is left open, and the form is back at its starting location.
                    Assert.Equal(new Size(form.Width + 150, form.Height + 40), splash.Size);
                    Assert.True(splash.Contains(covered));
                    Assert.Empty(Application.OpenForms.OfType<LockSplash>());
                    Assert.Equal(location, form.Location);
                });
            }
        }
    }
}
