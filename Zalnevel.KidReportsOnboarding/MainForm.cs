/*
 * Shows a Windows Forms dialog where the user picks which schools to submit to a remote onboarding
 * service, chooses a SKU and turns attendance syncing on or off per school. On load it checks the
 * database, posts a tracking record that can deny access, and asks the v11 API whether this Ikn is
 * eligible. It then merges the provider's school list with the service's onboarded records into
 * grid rows. Grid handlers decide which checkboxes may change, enable the submit button and set
 * the shared syncAttendanceChanged flag. Submit turns the bound rows into DTOs, posts them when
 * there is something to onboard, and saves the sync-attendance school IDs through the data
 * provider. WndProc handles two custom window messages that open and remove a lock splash over the
 * form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Reflection;
using System.Net;
using Zalnevel.Extras;
using Zalnevel.Extras.Providers;
using Zalnevel.KidReportsOnboarding.Models;
using Zalnevel.KidReportsOnboarding.Properties;
using LockScreenHelper;
using Module = Zalnevel.Extras.Enums.Module;

namespace Zalnevel.KidReportsOnboarding
{
    public class MainForm : Form
    {
        /// <summary>
        /// Passed as the id argument of PostExtraTrackingRecord when the form loads.
        /// </summary>
        private const int ExtraId = 77;
        /// <summary>
        /// Compared with the Sku of the first onboarded record, and copied into the Sku of every
        /// DTO built on submit.
        /// </summary>
        private const string KRSkuStandard = "KRStandard";
        private const string KRSkuLite = "KRLite";

        /// <summary>
        /// Set only by the parameterized constructor. With the parameterless one they stay null, so
        /// MainForm_Load throws on its first call, shows its error message and closes.
        /// </summary>
        private readonly ExtraArgumentProvider extraArgumentProvider;
        private readonly ZalnevelDataProvider zalnevelDataProvider;
        private readonly V11ApiServiceProvider v11ApiServiceProvider;
        private readonly DatabaseAccessProvider databaseAccessProvider;
        private readonly ExtraApiServiceProvider extraApiServiceProvider;

        /// <summary>
        /// The service's records for this Ikn, assigned before SetupDataGrid binds the grid.
        /// CellValueChanged reads it to keep schools the service holds as active checked.
        /// </summary>
        private OnboardedSchoolDto[] onboardedSchools;
        /// <summary>
        /// Set when any Sync Attendance cell value changes, including changes made in code when
        /// Onboard toggles. It is not reset in this form.
        /// </summary>
        private bool syncAttendanceChanged = false;
        /// <summary>
        /// Stays empty when the service returns no records, so IsVersionUpgrade is then true for
        /// either radio button.
        /// </summary>
        private string OriginalSku = string.Empty;

        /// <summary>
        /// Keeps a repeated lock message from opening a second splash; cleared when the unlock
        /// message closes it.
        /// </summary>
        private bool isLocked = false;
        private LockSplash lockScreen;
        private FormIterate _formLoop;
        /// <summary>
        /// Size returned by RepositionOpenForms, padded in LockExtra and handed to the splash.
        /// </summary>
        private Size maxSize = Size.Empty;

        private IContainer components;
        private Label lblBrochure;
        private PictureBox KidReportsLogo;
        private Label lblInstructions;
        private Label lblSchools;
        private Button btnSubmit;
        private Button btnExit;
        private RadioButton optKidReportsVersionStandard;
        private RadioButton optKidReportsVersionLite;
        private Label lblSku;
        private Label label1;
        private Label lblDbVersion;
        private Label label2;
        private Label lblProgramVersion;
        private DataGridView gridOnboardedSchools;
        private DataGridViewCheckBoxColumn colSelected;
        private DataGridViewTextBoxColumn colSchoolName;
        private DataGridViewTextBoxColumn colDirectorName;
        private DataGridViewTextBoxColumn colSchoolEmail;
        private DataGridViewCheckBoxColumn colCurrentlyOnboarded;
        private DataGridViewTextBoxColumn colSchoolId;
        private DataGridViewTextBoxColumn colHasMissingModules;
        private DataGridViewTextBoxColumn colStatus;
        private DataGridViewTextBoxColumn colSignupDate;
        private DataGridViewCheckBoxColumn colSyncAttendance;

        #region Constructor

        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the controls exist before the providers are
        /// stored.
        /// </summary>
        public MainForm(
            ExtraArgumentProvider extraArgumentProvider,
            ZalnevelDataProvider zalnevelDataProvider,
            V11ApiServiceProvider v11ApiServiceProvider,
            DatabaseAccessProvider databaseAccessProvider,
            ExtraApiServiceProvider extraApiServiceProvider
            ) : this()
        {
            this.extraArgumentProvider = extraArgumentProvider;
            this.zalnevelDataProvider = zalnevelDataProvider;
            this.v11ApiServiceProvider = v11ApiServiceProvider;
            this.databaseAccessProvider = databaseAccessProvider;
            this.extraApiServiceProvider = extraApiServiceProvider;
        }

        #endregion Constructor

        #region Events

        /// <summary>
        /// Steps run in a fixed order: database check, version labels, tracking record,
        /// eligibility, then the school data. Any exception in the outer try shows one message and
        /// closes the form.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                // Turning a false result into an exception routes it through the same catch as
                // every other load failure.
                if (!databaseAccessProvider.VerifyDatabase())
                    throw new InvalidOperationException("Cannot connect to database.");

                lblProgramVersion.Text = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

                var version = databaseAccessProvider.DatabaseVersion();
                lblDbVersion.Text = version.ToString();

                string ikn = zalnevelDataProvider.GetIkn();
                // Returns whether use is allowed. The version argument is a fixed literal, not the
                // file version shown in lblProgramVersion.
                var isAllowed = extraApiServiceProvider
                    .PostExtraTrackingRecord(ikn, ExtraId, extraArgumentProvider.CurrentUserId.ToString(), extraArgumentProvider.CurrentSchoolId, null, null, "1.0.0.0");
                // A denial closes the form before any school data is fetched.
                if (!isAllowed)
                {
                    MessageBox.Show(extraApiServiceProvider.DeniedMessage);
                    Close();
                    return;
                }

                // Only WebException is caught here, so a network or HTTP failure on this call
                // shows the upsell dialog instead of an error. Other exceptions reach the outer
                // catch.
                try
                {
                    var eligibilityResult = v11ApiServiceProvider.ExecuteGet<OnboardEligibilityStatusDto>(ikn, $"/api/onboarding/LoadEligibilityStatus/{ikn}");
                    if(eligibilityResult.Eligible == false)
                    {
                        new frmUpsell().ShowDialog();
                        Close();
                        return;
                    }
                }
                catch (WebException)
                {
                    new frmUpsell().ShowDialog();
                    Close();
                    return;
                }



                // The grid is bound before SetSelectedSku runs, and both use this same array.
                onboardedSchools =  v11ApiServiceProvider.ExecuteGet<OnboardedSchoolDto[]>(ikn, $"/api/onboarding/LoadbyIkn/{ikn}");

                SetupDataGrid(onboardedSchools);
                // Checking the Lite radio here raises CheckedChanged, which enables btnSubmit.
                // When the first record's Sku is not the standard SKU, the button is therefore
                // already enabled when the form opens. The Standard radio starts checked, so
                // choosing it raises no event.
                SetSelectedSku(onboardedSchools);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"An error was encountered launching Kid Reports: {ex.Message}");
                Close();
                return;
            }
        }

        /// <summary>
        /// Row index -1 is the column header. Clicking a Sync Attendance cell enables submit at
        /// once, but an Onboard click must pass each check below first.
        /// </summary>
        private void GridOnboardedSchools_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if(e.RowIndex == -1)
            {
                return;
            }

            var cell = gridOnboardedSchools[e.ColumnIndex, e.RowIndex];

            if(cell.OwningColumn.Name == "colSyncAttendance")
            {
                btnSubmit.Enabled = true;
            }

            // Beyond this point only the Onboard column is handled.
            if (cell.OwningColumn.Name != "colSelected")
            {
                return;
            }

            // Guards the bool cast below.
            if(cell.Value == null)
            {
                return;
            }

            // If the row is not bound to this type, an empty row is used, so the checks below run
            // on its default values instead of throwing.
            var dataRow = (gridOnboardedSchools.Rows[e.RowIndex].DataBoundItem as OnboardedSchoolDataRow) ?? new OnboardedSchoolDataRow();

            // Each failed check shows its message and returns, leaving btnSubmit as it was.
            if ((bool)cell.Value && dataRow.CurrentlyOnboarded)
            {
                MessageBox.Show("This school has already been submitted.  Please contact KidReports to make changes.");
                return;
            }

            if (dataRow.HasMissingModules)
            {
                MessageBox.Show("This school has missing modules that must be updated prior to submission.");
                return;
            }

            if(string.IsNullOrEmpty(dataRow.DirectorName))
            {
                MessageBox.Show("This school is missing a director's name and cannot be submitted.  Provide a director’s name through Edit School Information under System Configuration.");
                return;
            }

            if (string.IsNullOrEmpty(dataRow.SchoolEmail))
            {
                MessageBox.Show("This school is missing an email address and cannot be submitted.  Provide an email through Edit School Information under System Configuration.");
                return;
            }

            btnSubmit.Enabled = true;
        }

        private void GridOnboardedSchools_CellMouseUp(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex == -1)
            {
                return;
            }

            var cell = gridOnboardedSchools[e.ColumnIndex, e.RowIndex];
            if (cell.OwningColumn.Name == "colSelected" || cell.OwningColumn.Name == "colSyncAttendance")
            {
                // A checkbox click stays an uncommitted edit until the cell leaves edit mode.
                // Ending the edit here commits it at once, so CellValueChanged runs on the click
                // itself, for Onboard and for Sync Attendance alike.
                gridOnboardedSchools.EndEdit();
            }
        }

        /// <summary>
        /// A change to Onboard drives the Sync Attendance cell in the same row. Checking it makes
        /// the sync cell writable and checked. Unchecking it makes the sync cell read-only and
        /// cleared. Assigning the sync cell's value raises this event again for the sync column, so
        /// toggling Onboard alone also sets syncAttendanceChanged.
        /// </summary>
        private void GridOnboardedSchools_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if(e.RowIndex > -1)
            {
                var cell = gridOnboardedSchools[e.ColumnIndex, e.RowIndex];
                if (cell.OwningColumn.Name == "colSelected")
                {
                    var syncAttendanceCell = gridOnboardedSchools.Rows[e.RowIndex].Cells["colSyncAttendance"];

                    // The cast assumes a non-null value, which holds for rows bound to the bool
                    // Selected property.
                    if ((bool)cell.Value)
                    {
                        syncAttendanceCell.ReadOnly = false;
                        syncAttendanceCell.Value = true;
                    }
                    else
                    {
                        syncAttendanceCell.ReadOnly = true;
                        syncAttendanceCell.Value = false;
                    }

                    //Check all cells by default if already submitted
                    var schoolIdCell = gridOnboardedSchools["colSchoolId", e.RowIndex];
                    // The hidden SchoolId column is bound to the int SchoolId property, so the
                    // unboxing cast matches.
                    var schoolID = (int)schoolIdCell.Value;
                    // A school the service holds as active is forced back to checked; one it holds
                    // as inactive can be unchecked. The assignment re-enters this handler with true,
                    // which makes its sync cell writable and checked again. Mono raises
                    // CellValueChanged for an unchanged value too, so only an unchecked cell is
                    // assigned.
                    if (!(bool)cell.Value && onboardedSchools.Where(school => school.SchoolId == schoolID && school.Active).Any())
                    {
                        cell.Value = true;
                    }
                }

                if(cell.OwningColumn.Name == "colSyncAttendance")
                {
                    syncAttendanceChanged = true;
                }
            }
        }

        /// <summary>
        /// Checks run in this order: missing modules, then director, then email. The first one that
        /// matches paints the row red and makes the whole row read-only. Otherwise an onboarded row
        /// turns gray with only Sync Attendance editable. A row that is not onboarded keeps Onboard
        /// editable, and its sync cell stays locked until CellValueChanged unlocks it.
        /// </summary>
        private void GridOnboardedSchools_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            // Update rows for colors.
            // Gray - Already onboarded
            // Red - Missing modules, director's name or school email
            foreach (DataGridViewRow row in gridOnboardedSchools.Rows)
            {
                var dataRow = row.DataBoundItem as OnboardedSchoolDataRow;
                if(dataRow != null)
                {
                    if (dataRow.HasMissingModules)
                    {
                        row.DefaultCellStyle.BackColor = Color.FromArgb(167, 56, 62);
                        row.DefaultCellStyle.ForeColor = Color.FromArgb(251, 167, 171);
                        // A read-only row blocks the Onboard checkbox from changing.
                        // CellContentClick still shows the matching message on a click.
                        row.ReadOnly = true;
                    }
                    else if (string.IsNullOrEmpty(dataRow.DirectorName))
                    {
                        row.DefaultCellStyle.BackColor = Color.FromArgb(167, 56, 62);
                        row.DefaultCellStyle.ForeColor = Color.FromArgb(251, 167, 171);
                        row.ReadOnly = true;
                        continue;
                    }
                    else if (string.IsNullOrEmpty(dataRow.SchoolEmail))
                    {
                        row.DefaultCellStyle.BackColor = Color.FromArgb(167, 56, 62);
                        row.DefaultCellStyle.ForeColor = Color.FromArgb(251, 167, 171);
                        row.ReadOnly = true;
                        continue;
                    }
                    else
                    {
                        if (dataRow.CurrentlyOnboarded)
                        {
                            row.DefaultCellStyle.BackColor = Color.FromArgb(220, 220, 220);
                            row.DefaultCellStyle.ForeColor = Color.FromArgb(80, 80, 80);
                            // user shouldnt have to send another notification email when a school is already onboarded.
                            // Made read-only cell by cell, so the sync cell below stays editable: Mono
                            // lets no cell of a read-only row be edited.
                            foreach (DataGridViewCell rowCell in row.Cells)
                            {
                                rowCell.ReadOnly = true;
                            }

                            // User can only check or uncheck sync attendance
                            row.Cells["colSyncAttendance"].ReadOnly = false;
                        }

                        if (!dataRow.CurrentlyOnboarded)
                        {
                            row.Cells["colSyncAttendance"].ReadOnly = true;
                        }
                    }
                }
            }
        }

        private void GridOnboardedSchools_Sorted(object sender, EventArgs e)
        {
            // A sort rebuilds the rows, and Mono raises no DataBindingComplete after it, so the
            // row rules are applied again here.
            GridOnboardedSchools_DataBindingComplete(sender, new DataGridViewBindingCompleteEventArgs(ListChangedType.Reset));
        }

        /// <summary>
        /// Clearing on every change keeps any row from being drawn with selection colors, so the
        /// colors set in DataBindingComplete stay visible.
        /// </summary>
        private void GridOnboardedSchools_SelectionChanged(object sender, EventArgs e)
        {
            gridOnboardedSchools.ClearSelection(); // Prevent selection
        }

        /// <summary>
        /// Any SKU change enables submit. BtnSubmit_Click then decides whether there is anything to
        /// send.
        /// </summary>
        private void OptKidReportsVersionLite_CheckedChanged(object sender, EventArgs e)
        {
            btnSubmit.Enabled = true;
        }

        private void OptKidReportsVersionStandard_CheckedChanged(object sender, EventArgs e)
        {
            btnSubmit.Enabled = true;
        }

        /// <summary>
        /// Example: the original Sku is the lite one, the user picks Standard, and one school is
        /// active, so a request is made. Switching SKU with no active school and no newly checked
        /// school sends nothing. Checking a school that is not yet onboarded always makes a
        /// request.
        /// </summary>
        private void BtnSubmit_Click(object sender, EventArgs e)
        {
            try
            {
                string ikn = zalnevelDataProvider.GetIkn();

                // An iterator, so the DTOs, including their Sku, are built only when the sequence
                // is enumerated during the post. It yields every bound row, and unchecked rows get
                // Active false.
                var selectedSchools = GetSelectedSchools(ikn);  // Schools that are checked.
                // Also deferred; it is evaluated by the Aggregate below.
                var syncAttendanceSchoolIds = GetSyncAttendanceSchools(ikn);

                var isSkuVersionUpgrade = IsVersionUpgrade();
                var hasActiveSchools = AnyActive();
                var hasReadyToSubmitSchools = AnyReadyToSubmit();
                var onboardingRequest = (isSkuVersionUpgrade && hasActiveSchools) || hasReadyToSubmitSchools;  // Should not make an onboarding request with no schools.
                var hasSyncAttendanceChanged = syncAttendanceChanged;
                if (onboardingRequest)
                {
                    // Cancel returns before anything is posted, so a pending sync change is not
                    // saved either.
                    if(MessageBox
                        .Show("You are about to send your selection to KidReports.", "KidReports Onboarding Confirmation", MessageBoxButtons.OKCancel) != DialogResult.OK)
                    {
                        return;
                    }

                    // The post comes before the sync write. If it throws, the catch shows the
                    // error, nothing is saved for sync, and the form stays open.
                    PostOnboardedSchools(ikn, selectedSchools);

                    MessageBox.Show("Onboarding submission complete.");
                }

                if (hasSyncAttendanceChanged)
                {
                    // Joins the IDs of rows that are both Selected and SyncAttendance. For
                    // example, IDs 3 and 8 build "3,8," and TrimEnd makes it "3,8". With no rows
                    // the result is an empty string.
                    string syncAttendanceSchoolIdList = syncAttendanceSchoolIds.Aggregate("", (list, schoolId) => list + schoolId.ToString() + ",").TrimEnd(',');
                    zalnevelDataProvider.UpdateSchoolsSyncAttendance(syncAttendanceSchoolIdList);
                }

                // Reached when submit was enabled but neither condition holds; the form stays
                // open.
                if (!onboardingRequest && !hasSyncAttendanceChanged)
                {
                    MessageBox.Show("There is nothing to submit.");
                    return;
                }

                Close();
                return;
            }
            catch(Exception ex)
            {
                MessageBox.Show($"An error was encountered submitting your data: {ex.Message}");
                return;
            }
        }

        private void BtnExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        #endregion Events

        #region Methods

        /// <summary>
        /// Builds one row per school from the provider. A matching service record's Active sets
        /// both CurrentlyOnboarded and Selected; schools the service lacks start unselected.
        /// List.Sort uses the default comparer, so OnboardedSchoolDataRow must be comparable or
        /// Sort throws InvalidOperationException.
        /// </summary>
        private void SetupDataGrid(OnboardedSchoolDto[] onboardedSchools)
        {

            var sourceList = new List<OnboardedSchoolDataRow>();
            // ToArray throws on a null result, and MainForm_Load's catch reports it.
            var schools = ToArray(zalnevelDataProvider.GetAllSchools());
            var schoolSyncAttendances = zalnevelDataProvider.GetAllSchoolsSyncAttendance();

            foreach (var school in schools)
            {
                // One provider call per school.
                var lockedModules = ToArray(zalnevelDataProvider.GetLockedModules(school.SchoolId));

                var onboardedSchool = GetOnboardedSchoolById(onboardedSchools, school.SchoolId);

                var dataRow = new OnboardedSchoolDataRow()
                {
                    CurrentlyOnboarded = false,
                    Selected = false,
                    SchoolId = school.SchoolId,
                    DirectorName = school.DirectorName,
                    SchoolName = school.Name,
                    SchoolEmail = school.SchoolEmail
                };

                if(onboardedSchool != null)
                {
                    dataRow.CurrentlyOnboarded = onboardedSchool.Active;
                    dataRow.SignupDate = onboardedSchool.SignupDate;
                    dataRow.Selected = onboardedSchool.Active;
                }

                dataRow.HasMissingModules = MissingRequiredModules(lockedModules);
                // Selected equals the service's Active flag here, so an active school's status is
                // Submitted.
                dataRow.Status = GetOnboardingStatus(dataRow.Selected, school.DirectorName, school.SchoolEmail, lockedModules);

                bool syncAttendance;
                // A school with no entry is left with the default value false.
                schoolSyncAttendances.TryGetValue(school.SchoolId, out syncAttendance);
                dataRow.SyncAttendance = syncAttendance;
                // Only onboarded schools show their stored sync setting; for all others the
                // displayed value is false.
                if (!dataRow.CurrentlyOnboarded) // if a school has been onboarded already then controls should be unchecked and read only and user can only turn on and off
                {
                    dataRow.SyncAttendance = false; // Just display false.
                }

                sourceList.Add(dataRow);
            }
            sourceList.Sort();
            gridOnboardedSchools.DataSource = new SortableBindingList<OnboardedSchoolDataRow>(sourceList);
            // colSelected keeps display position 0. The other hidden columns are not reordered.
            gridOnboardedSchools.Columns["colCurrentlyOnboarded"].DisplayIndex = 1;
            gridOnboardedSchools.Columns["colSchoolName"].DisplayIndex = 2;
            gridOnboardedSchools.Columns["colDirectorName"].DisplayIndex = 3;
            gridOnboardedSchools.Columns["colSchoolEmail"].DisplayIndex = 4;
            gridOnboardedSchools.Columns["colStatus"].DisplayIndex = 5;
            gridOnboardedSchools.Columns["colSignupDate"].DisplayIndex = 6;
            gridOnboardedSchools.Columns["colSyncAttendance"].DisplayIndex = 7;
            // Then colCurrentlyOnboarded moves last, so every hidden column follows the visible ones,
            // whose order stays as set above. Mono counts hidden columns' widths when it scrolls a
            // clicked cell into view, and would scroll Onboard out of view for Sync Attendance.
            gridOnboardedSchools.Columns["colCurrentlyOnboarded"].DisplayIndex = gridOnboardedSchools.Columns.Count - 1;
        }

        /// <summary>
        /// Only the first record's Sku is read. The standard SKU also disables the Lite radio, so
        /// the choice cannot be moved back. Any other value, lite or not, checks Lite. With an
        /// empty array the designer default of Standard stays checked and OriginalSku stays empty.
        /// </summary>
        private void SetSelectedSku(OnboardedSchoolDto[] onboardedSchools)
        {
            if (onboardedSchools.Length == 0)
            {
                return;
            }

            var school = onboardedSchools[0];
            if(school.Sku == KRSkuStandard)
            {
                optKidReportsVersionStandard.Checked = true;
                optKidReportsVersionLite.Enabled = false;
            }
            else
            {
                optKidReportsVersionLite.Checked = true;
            }
            OriginalSku = school.Sku;
        }

        /// <summary>
        /// Any state other than Standard checked counts as the lite SKU.
        /// </summary>
        private string GetSelectedSku()
        {
            if (optKidReportsVersionStandard.Checked)
            {
                return KRSkuStandard;
            }

            return KRSkuLite;
        }

        /// <summary>
        /// Gets the schools from the grid.
        /// </summary>
        private IEnumerable<OnboardedSchoolDto> GetSelectedSchools(string ikn)
        {
            // If the data source is not a sequence of rows, a single default DTO is yielded.
            // Otherwise each row yields one DTO, and every DTO, including those of schools already
            // onboarded, gets today's date as its SignupDate.
            var dataSource = gridOnboardedSchools.DataSource as IEnumerable<OnboardedSchoolDataRow>;
            if (dataSource == null)
            {
                yield return new OnboardedSchoolDto();
            }
            else
            {
                foreach (var school in dataSource)
                {
                    var dto = new OnboardedSchoolDto()
                    {
                        Active = school.Selected,
                        Ikn = ikn,
                        SchoolId = school.SchoolId,
                        SignupDate = DateTime.Today,
                        Sku = GetSelectedSku(),
                        UpdatedBy = extraArgumentProvider.CurrentUserId.ToString()
                    };

                    yield return dto;
                }
            }
        }

        /// <summary>
        /// Only rows both checked for Onboard and for Sync Attendance are returned.
        /// </summary>
        private IEnumerable<int> GetSyncAttendanceSchools(string ikn)
        {
            var dataSource = gridOnboardedSchools.DataSource as IEnumerable<OnboardedSchoolDataRow>;
            if (dataSource == null)
            {
                return Enumerable.Empty<int>();
            }
            else
            {
                return dataSource
                    .Where(school => school.Selected && school.SyncAttendance)
                    .Select(school => school.SchoolId);
            }
        }

        /// <summary>
        /// Both SchoolExtensions and EmployeeExtension must be in the locked-module list. For
        /// example, a list holding only SchoolExtensions returns true.
        /// </summary>
        private bool MissingRequiredModules(Module[] lockedModules)
        {
            bool missingSchoolExt = !Contains(lockedModules, Module.SchoolExtensions);
            bool missingEmployeeApi = !Contains(lockedModules, Module.EmployeeExtension);

            if (missingSchoolExt || missingEmployeeApi)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Precedence is Submitted, then module gaps, then director, then email, then Available.
        /// For example, an active school with no email still reads Submitted. Entering the module
        /// branch always returns one of its three strings.
        /// </summary>
        private string GetOnboardingStatus(bool onboardedSchoolIsActive, string directorName, string schoolEmail, Module[] lockedModules)
        {
            if (onboardedSchoolIsActive)
            {
                return "Submitted";
            }

            if (MissingRequiredModules(lockedModules))
            {
                bool missingSchoolExt = !Contains(lockedModules, Module.SchoolExtensions);
                bool missingEmployeeApi = !Contains(lockedModules, Module.EmployeeExtension);
                if (missingSchoolExt && missingEmployeeApi)
                {
                    return "Missing Modules - Family Data and Employee Data";
                }

                if (missingSchoolExt)
                {
                    return "Missing Modules - Family Data";
                }

                if (missingEmployeeApi)
                {
                    return "Missing Modules - Employee Data";
                }
            }

            if(string.IsNullOrEmpty(directorName))
            {
                return "Missing Director's Name";
            }

            if (string.IsNullOrEmpty(schoolEmail))
            {
                return "Missing School Email";
            }

            return "Available";
        }

        private void PostOnboardedSchools(string ikn, IEnumerable<OnboardedSchoolDto> onboardedSchools)
        {
            // Sends the whole sequence, including rows with Active false.
            v11ApiServiceProvider.ExecutePost<IEnumerable<OnboardedSchoolDto>>(ikn, $"/api/onboarding/save/{ikn}", onboardedSchools);
        }

        /// <summary>
        /// A linear scan using Equals; an empty collection gives false.
        /// </summary>
        private bool Contains<TSource>(IEnumerable<TSource> collection, TSource value)
        {
            foreach (var item in collection)
            {
                if (item.Equals(value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies through a List; a null source raises ArgumentNullException with no parameter
        /// name.
        /// </summary>
        private TSource[] ToArray<TSource>(IEnumerable<TSource> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException();
            }

            return new List<TSource>(source).ToArray();
        }

        /// <summary>
        /// Reads the displayed Onboard cell rather than the bound item, and returns true for the
        /// first checked row that was not onboarded at load.
        /// </summary>
        private bool AnyReadyToSubmit()
        {
            foreach (DataGridViewRow row in gridOnboardedSchools.Rows)
            {
                var dataRow = row.DataBoundItem as OnboardedSchoolDataRow;
                if(dataRow != null)
                {
                    var selected = (bool)row.Cells["colSelected"].Value;
                    if (dataRow.CurrentlyOnboarded == false && selected)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when any row was onboarded at load, whatever its current Onboard check.
        /// </summary>
        private bool AnyActive()
        {
            foreach (DataGridViewRow row in gridOnboardedSchools.Rows)
            {
                var dataRow = row.DataBoundItem as OnboardedSchoolDataRow;
                if (dataRow != null)
                {
                    if(dataRow.CurrentlyOnboarded)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Example: OriginalSku is the lite value and Standard is checked, so this returns true.
        /// </summary>
        private bool IsVersionUpgrade()
        {
            return GetSelectedSku() != OriginalSku;
        }

        /// <summary>
        /// Returns the first match, or null when absent; SetupDataGrid treats null as not
        /// onboarded.
        /// </summary>
        private OnboardedSchoolDto GetOnboardedSchoolById(IEnumerable<OnboardedSchoolDto> onboardedSchools, int schoolId)
        {
            foreach(var school in onboardedSchools)
            {
                if(school.SchoolId == schoolId)
                {
                    return school;
                }
            }

            return null;
        }

        #endregion Methods

        /// <summary>
        /// Both custom messages are handled here and not passed to the base WndProc. The unlock
        /// branch uses the FormIterate created by an earlier lock message.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x8250)     //WM_EXTRAWINDOWREQUEST custom windows message
            {
                if (_formLoop == null)
                {
                    _formLoop = new FormIterate(this.Name);
                }

                // Replaced on every lock message, so LockExtra's padding does not pile up across
                // locks.
                maxSize = _formLoop.RepositionOpenForms();

                // Invoke runs LockExtra on the form's thread. ShowDialog there runs a modal
                // message loop, so the unlock message still reaches this method while the splash
                // is open.
                this.Invoke(new MethodInvoker(LockExtra));
            }    //LockExtra - nested fuction to call LockScreenSplash in the context of the parent form
                 // LockScreenSplash must be called in the context of the parent form to prevent a cross thread call
            else if (m.Msg == 0x8750)      //WM_LOCKSCREENUP - custom windows message
            {
                // With no splash open, only the form positions are restored.
                if (lockScreen != null)
                {
                    lockScreen.Close();     //Close the form
                    lockScreen.Dispose();   //Destroy the form
                    lockScreen = null;      //Break the reference
                    isLocked = false;       //reset the boolean flag
                }

                _formLoop.RestoreOpenFormPositions();
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Example: RepositionOpenForms returns 600 by 400, so the splash receives 750 by 440.
        /// </summary>
        private void LockExtra()
        {
            if (isLocked == false)
            {
                isLocked = true;

                //Give it some padding
                maxSize.Width += 150;
                maxSize.Height += 40;

                Form _form = this;
                // LockSplash takes the form by ref, so the form is first copied into a local
                // variable.
                lockScreen = new LockSplash(ref _form, maxSize);
                lockScreen.ShowDialog(this);
            }
        }

        /// <summary>
        /// Disposes designer components before the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each column's DataPropertyName binds it to an OnboardedSchoolDataRow property of that
        /// name; the handlers names depend on are wired here, and btnSubmit starts disabled.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            DataGridViewCellStyle gridDefaultCellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle gridRowsDefaultCellStyle = new DataGridViewCellStyle();
            this.lblBrochure = new Label();
            this.lblInstructions = new Label();
            this.lblSchools = new Label();
            this.optKidReportsVersionStandard = new RadioButton();
            this.optKidReportsVersionLite = new RadioButton();
            this.lblSku = new Label();
            this.label1 = new Label();
            this.lblDbVersion = new Label();
            this.label2 = new Label();
            this.lblProgramVersion = new Label();
            this.btnExit = new Button();
            this.btnSubmit = new Button();
            this.KidReportsLogo = new PictureBox();
            this.gridOnboardedSchools = new DataGridView();
            this.colSelected = new DataGridViewCheckBoxColumn();
            this.colSchoolName = new DataGridViewTextBoxColumn();
            this.colDirectorName = new DataGridViewTextBoxColumn();
            this.colSchoolEmail = new DataGridViewTextBoxColumn();
            this.colCurrentlyOnboarded = new DataGridViewCheckBoxColumn();
            this.colSchoolId = new DataGridViewTextBoxColumn();
            this.colHasMissingModules = new DataGridViewTextBoxColumn();
            this.colStatus = new DataGridViewTextBoxColumn();
            this.colSignupDate = new DataGridViewTextBoxColumn();
            this.colSyncAttendance = new DataGridViewCheckBoxColumn();
            ((ISupportInitialize)(this.KidReportsLogo)).BeginInit();
            ((ISupportInitialize)(this.gridOnboardedSchools)).BeginInit();
            this.SuspendLayout();
            // 
            // lblBrochure
            // 
            this.lblBrochure.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lblBrochure.Location = new Point(141, 12);
            this.lblBrochure.Name = "lblBrochure";
            this.lblBrochure.Size = new Size(701, 95);
            this.lblBrochure.TabIndex = 1;
            this.lblBrochure.Text = resources.GetString("lblBrochure.Text");
            // 
            // lblInstructions
            // 
            this.lblInstructions.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lblInstructions.Location = new Point(9, 117);
            this.lblInstructions.Name = "lblInstructions";
            this.lblInstructions.Size = new Size(833, 97);
            this.lblInstructions.TabIndex = 1;
            this.lblInstructions.Text = resources.GetString("lblInstructions.Text");
            // 
            // lblSchools
            // 
            this.lblSchools.AutoSize = true;
            this.lblSchools.Location = new Point(9, 294);
            this.lblSchools.Name = "lblSchools";
            this.lblSchools.Size = new Size(102, 13);
            this.lblSchools.TabIndex = 4;
            this.lblSchools.Text = "Select your schools:";
            // 
            // optKidReportsVersionStandard
            // 
            this.optKidReportsVersionStandard.AutoSize = true;
            this.optKidReportsVersionStandard.Checked = true;
            this.optKidReportsVersionStandard.Location = new Point(12, 251);
            this.optKidReportsVersionStandard.Name = "optKidReportsVersionStandard";
            this.optKidReportsVersionStandard.Size = new Size(68, 17);
            this.optKidReportsVersionStandard.TabIndex = 7;
            this.optKidReportsVersionStandard.TabStop = true;
            this.optKidReportsVersionStandard.Text = "Standard";
            this.optKidReportsVersionStandard.UseVisualStyleBackColor = true;
            this.optKidReportsVersionStandard.CheckedChanged += new EventHandler(this.OptKidReportsVersionStandard_CheckedChanged);
            // 
            // optKidReportsVersionLite
            // 
            this.optKidReportsVersionLite.AutoSize = true;
            this.optKidReportsVersionLite.Location = new Point(12, 274);
            this.optKidReportsVersionLite.Name = "optKidReportsVersionLite";
            this.optKidReportsVersionLite.Size = new Size(42, 17);
            this.optKidReportsVersionLite.TabIndex = 7;
            this.optKidReportsVersionLite.Text = "Lite";
            this.optKidReportsVersionLite.UseVisualStyleBackColor = true;
            this.optKidReportsVersionLite.CheckedChanged += new EventHandler(this.OptKidReportsVersionLite_CheckedChanged);
            // 
            // lblSku
            // 
            this.lblSku.AutoSize = true;
            this.lblSku.Location = new Point(9, 235);
            this.lblSku.Name = "lblSku";
            this.lblSku.Size = new Size(100, 13);
            this.lblSku.TabIndex = 4;
            this.lblSku.Text = "KidReports Version:";
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label1.AutoSize = true;
            this.label1.Location = new Point(14, 598);
            this.label1.Name = "label1";
            this.label1.Size = new Size(62, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "Db Version:";
            // 
            // lblDbVersion
            // 
            this.lblDbVersion.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblDbVersion.AutoSize = true;
            this.lblDbVersion.Location = new Point(82, 598);
            this.lblDbVersion.Name = "lblDbVersion";
            this.lblDbVersion.Size = new Size(40, 13);
            this.lblDbVersion.TabIndex = 8;
            this.lblDbVersion.Text = "0.0.0.0";
            // 
            // label2
            // 
            this.label2.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label2.AutoSize = true;
            this.label2.Location = new Point(14, 579);
            this.label2.Name = "label2";
            this.label2.Size = new Size(87, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "Program Version:";
            // 
            // lblProgramVersion
            // 
            this.lblProgramVersion.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblProgramVersion.AutoSize = true;
            this.lblProgramVersion.Location = new Point(107, 579);
            this.lblProgramVersion.Name = "lblProgramVersion";
            this.lblProgramVersion.Size = new Size(40, 13);
            this.lblProgramVersion.TabIndex = 8;
            this.lblProgramVersion.Text = "0.0.0.0";
            // 
            // btnExit
            // 
            this.btnExit.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnExit.Image = Resources.ExitForm_24;
            this.btnExit.Location = new Point(787, 553);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new Size(58, 62);
            this.btnExit.TabIndex = 6;
            this.btnExit.Text = "Exit";
            this.btnExit.TextAlign = ContentAlignment.BottomCenter;
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new EventHandler(this.BtnExit_Click);
            // 
            // btnSubmit
            // 
            this.btnSubmit.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnSubmit.Enabled = false;
            this.btnSubmit.Image = Resources.Submit_24;
            this.btnSubmit.Location = new Point(723, 553);
            this.btnSubmit.Name = "btnSubmit";
            this.btnSubmit.Size = new Size(58, 62);
            this.btnSubmit.TabIndex = 5;
            this.btnSubmit.Text = "Submit";
            this.btnSubmit.TextAlign = ContentAlignment.BottomCenter;
            this.btnSubmit.UseVisualStyleBackColor = true;
            this.btnSubmit.Click += new EventHandler(this.BtnSubmit_Click);
            // 
            // KidReportsLogo
            // 
            this.KidReportsLogo.Image = Resources.kidreports_small;
            this.KidReportsLogo.Location = new Point(12, 12);
            this.KidReportsLogo.Name = "KidReportsLogo";
            this.KidReportsLogo.Size = new Size(123, 95);
            this.KidReportsLogo.SizeMode = PictureBoxSizeMode.AutoSize;
            this.KidReportsLogo.TabIndex = 2;
            this.KidReportsLogo.TabStop = false;
            // 
            // gridOnboardedSchools
            // 
            this.gridOnboardedSchools.AllowUserToAddRows = false;
            this.gridOnboardedSchools.AllowUserToDeleteRows = false;
            this.gridOnboardedSchools.AllowUserToResizeRows = false;
            this.gridOnboardedSchools.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.gridOnboardedSchools.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridOnboardedSchools.Columns.AddRange(new DataGridViewColumn[] {
                this.colSelected,
                this.colSchoolName,
                this.colDirectorName,
                this.colSchoolEmail,
                this.colCurrentlyOnboarded,
                this.colSchoolId,
                this.colHasMissingModules,
                this.colStatus,
                this.colSignupDate,
                this.colSyncAttendance});
            gridDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            gridDefaultCellStyle.BackColor = SystemColors.Window;
            gridDefaultCellStyle.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            gridDefaultCellStyle.ForeColor = SystemColors.ControlText;
            gridDefaultCellStyle.SelectionBackColor = SystemColors.Window;
            gridDefaultCellStyle.SelectionForeColor = SystemColors.ControlText;
            gridDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            this.gridOnboardedSchools.DefaultCellStyle = gridDefaultCellStyle;
            this.gridOnboardedSchools.Location = new Point(12, 310);
            this.gridOnboardedSchools.MultiSelect = false;
            this.gridOnboardedSchools.Name = "gridOnboardedSchools";
            this.gridOnboardedSchools.RowHeadersVisible = false;
            gridRowsDefaultCellStyle.SelectionBackColor = SystemColors.Highlight;
            this.gridOnboardedSchools.RowsDefaultCellStyle = gridRowsDefaultCellStyle;
            this.gridOnboardedSchools.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.gridOnboardedSchools.Size = new Size(833, 237);
            this.gridOnboardedSchools.TabIndex = 9;
            this.gridOnboardedSchools.CellContentClick += new DataGridViewCellEventHandler(this.GridOnboardedSchools_CellContentClick);
            this.gridOnboardedSchools.CellMouseUp += new DataGridViewCellMouseEventHandler(this.GridOnboardedSchools_CellMouseUp);
            this.gridOnboardedSchools.CellValueChanged += new DataGridViewCellEventHandler(this.GridOnboardedSchools_CellValueChanged);
            this.gridOnboardedSchools.DataBindingComplete += new DataGridViewBindingCompleteEventHandler(this.GridOnboardedSchools_DataBindingComplete);
            this.gridOnboardedSchools.SelectionChanged += new EventHandler(this.GridOnboardedSchools_SelectionChanged);
            this.gridOnboardedSchools.Sorted += new EventHandler(this.GridOnboardedSchools_Sorted);
            // 
            // colSelected
            // 
            this.colSelected.DataPropertyName = "Selected";
            this.colSelected.HeaderText = "Onboard";
            this.colSelected.Name = "colSelected";
            this.colSelected.SortMode = DataGridViewColumnSortMode.Automatic;
            this.colSelected.Width = 55;
            // 
            // colSchoolName
            // 
            this.colSchoolName.DataPropertyName = "SchoolName";
            this.colSchoolName.HeaderText = "School Name";
            this.colSchoolName.MinimumWidth = 100;
            this.colSchoolName.Name = "colSchoolName";
            this.colSchoolName.ReadOnly = true;
            this.colSchoolName.Width = 145;
            // 
            // colDirectorName
            // 
            this.colDirectorName.DataPropertyName = "DirectorName";
            this.colDirectorName.HeaderText = "Director";
            this.colDirectorName.MinimumWidth = 50;
            this.colDirectorName.Name = "colDirectorName";
            // 
            // colSchoolEmail
            // 
            this.colSchoolEmail.DataPropertyName = "SchoolEmail";
            this.colSchoolEmail.HeaderText = "School Email";
            this.colSchoolEmail.MinimumWidth = 100;
            this.colSchoolEmail.Name = "colSchoolEmail";
            this.colSchoolEmail.Width = 160;
            // 
            // colCurrentlyOnboarded
            // 
            this.colCurrentlyOnboarded.DataPropertyName = "CurrentlyOnboarded";
            this.colCurrentlyOnboarded.HeaderText = "CurrentlyOnboarded";
            this.colCurrentlyOnboarded.Name = "colCurrentlyOnboarded";
            this.colCurrentlyOnboarded.SortMode = DataGridViewColumnSortMode.Automatic;
            this.colCurrentlyOnboarded.Visible = false;
            // 
            // colSchoolId
            // 
            this.colSchoolId.DataPropertyName = "SchoolId";
            this.colSchoolId.HeaderText = "SchoolId";
            this.colSchoolId.Name = "colSchoolId";
            this.colSchoolId.ReadOnly = true;
            this.colSchoolId.Visible = false;
            // 
            // colHasMissingModules
            // 
            this.colHasMissingModules.DataPropertyName = "HasMissingModules";
            this.colHasMissingModules.HeaderText = "HasMissingModules";
            this.colHasMissingModules.Name = "colHasMissingModules";
            this.colHasMissingModules.Visible = false;
            // 
            // colStatus
            // 
            this.colStatus.DataPropertyName = "Status";
            this.colStatus.HeaderText = "Status";
            this.colStatus.MinimumWidth = 100;
            this.colStatus.Name = "colStatus";
            this.colStatus.ReadOnly = true;
            this.colStatus.Width = 165;
            // 
            // colSignupDate
            // 
            this.colSignupDate.DataPropertyName = "SignupDate";
            this.colSignupDate.HeaderText = "Signup Date";
            this.colSignupDate.Name = "colSignupDate";
            this.colSignupDate.Width = 90;
            // 
            // colSyncAttendance
            // 
            this.colSyncAttendance.DataPropertyName = "SyncAttendance";
            this.colSyncAttendance.HeaderText = "Sync Attendance";
            this.colSyncAttendance.Name = "colSyncAttendance";
            this.colSyncAttendance.SortMode = DataGridViewColumnSortMode.Automatic;
            this.colSyncAttendance.Width = 115;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(857, 625);
            this.Controls.Add(this.gridOnboardedSchools);
            this.Controls.Add(this.lblProgramVersion);
            this.Controls.Add(this.lblDbVersion);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.optKidReportsVersionLite);
            this.Controls.Add(this.optKidReportsVersionStandard);
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.btnSubmit);
            this.Controls.Add(this.lblSku);
            this.Controls.Add(this.lblSchools);
            this.Controls.Add(this.KidReportsLogo);
            this.Controls.Add(this.lblBrochure);
            this.Controls.Add(this.lblInstructions);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.Text = "KidReports";
            this.Load += new EventHandler(this.MainForm_Load);
            ((ISupportInitialize)(this.KidReportsLogo)).EndInit();
            ((ISupportInitialize)(this.gridOnboardedSchools)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
