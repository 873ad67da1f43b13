/*
 * Tests the data provider and database access provider directly against a fresh Site. xUnit
 * creates a new instance of the class for every test and disposes it afterwards, so each test gets
 * its own database loaded from the same scripts, and nothing written in one test reaches another.
 * Extra rows are seeded with raw SQL through Execute, and results are then read back through
 * provider calls.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;
using Zalnevel.Extras.Enums;
using Zalnevel.Extras.Providers;

#pragma warning disable CS0618 // The key-value lookups are obsolete but still called.

namespace Zalnevel.Tests
{
    public class ProvidersTests : IDisposable
    {
        /// <summary>
        /// Created once per test instance, so every test starts from the scripted data and is torn
        /// down in Dispose.
        /// </summary>
        private readonly Site site = new Site();
        private ZalnevelDataProvider Data => site.Data;

        public void Dispose()
        {
            site.Dispose();
        }

        private void Execute(string sql, params object[] values)
        {
            site.Scalar(sql, values.Select((value, i) => new SqlParameter("@p" + i, value)).ToArray());
        }

        [Fact]
        public void TheIknComesWithoutHyphensOrSpaces()
        {
            // The expected code contains no hyphens or spaces, whatever form it is stored in.
            Assert.Equal("ZN447102", Data.GetIkn());
        }

        [Fact]
        public void OptionsAreInsertedUpdatedReadAndDeleted()
        {
            // Inserting the same option name twice returns the same id and replaces the value, so
            // the call acts as an upsert keyed by name.
            var defaultId = Data.InsertUpdateDefaultOption("Theme", "Blue", "Colour", true);
            Assert.Equal(defaultId, Data.InsertUpdateDefaultOption("Theme", "Green"));
            Assert.Equal(defaultId, Data.GetDefaultOptionID("Theme"));
            Assert.Equal("Green", Data.GetDefaultOptionValue("Theme"));

            var schoolOptionId = Data.InsertUpdateSchoolOption(3, "Theme", "Red");
            Assert.Equal(schoolOptionId, Data.InsertUpdateSchoolOption(3, "Theme", "Gold"));
            Assert.Equal("Gold", Data.GetSchoolOptionValue(3, "Theme"));
            // With a school value present, loading the option for that school returns the school's
            // value instead of the default.
            Assert.Equal("Gold", Data.LoadDefaultOption(3, "Theme"));
            // A school with no value of its own gets null from the school lookup, not the default.
            Assert.Null(Data.GetSchoolOptionValue(7, "Theme"));

            // The first school to set an unknown option also sets its default.
            Data.InsertUpdateSchoolOption(7, "Greeting", "Hello");
            Assert.Equal("Hello", Data.GetDefaultOptionValue("Greeting"));

            Data.DeleteDefaultOption("Theme");
            // Deleting an option that does not exist must not throw.
            Data.DeleteDefaultOption("Missing");
            Assert.Null(Data.GetDefaultOptionID("Theme"));
        }

        [Fact]
        public void EventsAreLoggedToTheDatabaseOrAFileAndQueriedNewestFirst()
        {
            Data.InsertEventLogEntry(EventLogSeverity.Information, EventLogType.Application, EventLogComponent.Extras, 3, 5, "first", "PC1", new DateTime(2026, 1, 1, 8, 30, 0));
            Data.InsertEventLogEntry(EventLogSeverity.Warning, EventLogType.Application, EventLogComponent.Extras, 7, 5, "second from school 7", "", new DateTime(2026, 1, 2));
            Data.InsertEventLogEntry(EventLogSeverity.Warning, EventLogType.Application, EventLogComponent.Extras, 12, 5, "third", "", new DateTime(2026, 1, 3));

            // Renders each returned row as message@day hour:minute, so a single string checks both
            // the row order and the stored times.
            Func<DataSet, string> messages = events => string.Join(",", events.Tables[0].Rows.Cast<DataRow>().Select(row => $"{row["EventMessage"]}@{(DateTime)row["EventDate"]:dd HH:mm}"));
            Assert.Equal("first@01 08:30", messages(Data.GetEvents(1, 3, null)));
            Assert.Equal("second from school 7@02 00:00,first@01 08:30", messages(Data.GetEvents(1, 3, "school 7")));
            // With these arguments the two newest events across all schools come back, newest
            // first, limited by the final argument of 2.
            Assert.Equal("third@03 00:00,second from school 7@02 00:00", messages(Data.GetEvents(1, 99, "", 2)));

            var file = Path.GetTempFileName();
            // Writing to a file appends a text entry that includes a line of the form "Message: "
            // followed by the text.
            Data.WriteEventLogEntry(file, EventLogSeverity.Information, EventLogType.Application, EventLogComponent.Extras, 3, 5, "to the file");
            Assert.Contains("Message: to the file" + Environment.NewLine, File.ReadAllText(file));
            File.Delete(file);

            var folder = Path.GetTempPath();
            // A folder is passed where a file is expected. The write fails, and the failure is
            // logged to the database for school 21 with Error severity and a message naming the
            // path.
            Data.WriteEventLogEntry(folder, EventLogSeverity.Information, EventLogType.Application, EventLogComponent.Extras, 21, 5, "lost");
            Assert.Equal((int)EventLogSeverity.Error, site.Scalar("SELECT Severity FROM G_EventLog WHERE SchoolID = @p", new SqlParameter("@p", 21)));
            Assert.StartsWith($"There was an error writing to the '{folder}' log file.", (string)Data.GetEvents(1, 21, null).Tables[0].Rows[0]["EventMessage"]);
        }

        [Fact]
        public void ExtrasDataIsReadByKeyOrRecordTypeUpsertedAndDeleted()
        {
            Data.InsertExtrasData(77, 3, "key1", "Data-One", "second");
            // The id found by key equals the id found by record type 1, so an insert without a
            // record type uses record type 1.
            int id = Data.GetExtrasDataId(77, 3, "key1");
            Assert.True(id > 0);
            Assert.Equal(id, Data.GetExtrasDataId(77, 3, 1));
            Assert.Equal("Data-One", Data.GetExtrasData(77, 3, "key1"));
            // Listing by record type returns Data1 in lower case, even though the lookup by key
            // returns it as stored.
            Assert.Equal("3 key1 data-one", string.Join(",", Data.GetExtrasData(77, 1).Select(e => $"{e.SchoolId} {e.KeyValue} {e.Data1}")));

            Data.InsertUpdateExtrasData(77, 3, "key1", "Changed");
            Data.InsertUpdateExtrasData(77, 3, 2, "key2", "Two");
            // A second upsert for the same extra, school and record type replaces the key as well
            // as the value. The count of 2 shows there is one row per record type.
            Data.InsertUpdateExtrasData(77, 3, 2, "key2b", "Two b");
            Assert.Equal("Changed", Data.GetExtrasData(77, 3, 1));
            Assert.Equal("Two b", Data.GetExtrasData(77, 3, "key2b"));
            Assert.Equal(2, site.Scalar("SELECT COUNT(*) FROM G_ExtrasData"));

            Data.DeleteExtrasData(77, 3, "key1");
            Assert.Null(Data.GetExtrasData(77, 3, "key1"));
            // Once the row is deleted, both id lookups fall back to 0 rather than null.
            Assert.Equal(0, Data.GetExtrasDataId(77, 3, "key1"));
            Assert.Equal(0, Data.GetExtrasDataId(77, 3, 1));

            Data.InsertExtrasData(77, 7, "key3", recordType: 3);
            // An insert without data leaves Data1 null. The listing returns only the record type
            // asked for.
            Assert.Null(Data.GetExtrasData(77, 3).Single().Data1);
        }

        [Fact]
        public void SchoolsAreReadOneByOneAllOrWithTheirRegions()
        {
            var school = Data.GetSchoolInfo(3);
            Assert.Equal("Maple Street Center|Ann Lee|maple@example.org|Springfield|IL|62702|217|5550103",
                string.Join("|", school.Name, school.DirectorName, school.SchoolEmail, school.City, school.Region, school.PostalCode, school.AreaCode, school.PhoneNumber));
            // An unknown school id gives null rather than an exception.
            Assert.Null(Data.GetSchoolInfo(999));

            Assert.Equal(new[] { 3, 7, 12, 15, 18, 21 }, Data.GetAllSchools().Select(s => s.SchoolId).OrderBy(i => i));
            // This listing comes sorted by region and then by school id, with each region
            // formatted as a code, a dash and a name.
            Assert.Equal(new[] { "N - North 3", "N - North 7", "S - South 12", "S - South 15", "S - South 18", "S - South 21" },
                Data.GetAllSchools2().Select(s => $"{s.Region} {s.SchoolId}"));
        }

        [Fact]
        public void SyncAttendanceIsSavedForTheListedSchoolsOnly()
        {
            // The comma-separated id list sets the flag for those schools only, and every other
            // school ends up false.
            Data.UpdateSchoolsSyncAttendance("3,12");
            Assert.Equal("3 True,7 False,12 True,15 False,18 False,21 False",
                string.Join(",", Data.GetAllSchoolsSyncAttendance().OrderBy(p => p.Key).Select(p => $"{p.Key} {p.Value}")));
        }

        [Fact]
        public void LockedModulesComeInOrderNoneWithoutARowAndEmptyWhenNothingIsLocked()
        {
            // Locked modules come back in a fixed order. A school with no lock row yields a single
            // None, while a row with every flag cleared yields an empty sequence.
            Assert.Equal(new[] { Module.FamilyData, Module.FamilyAccounting, Module.EmployeeData }, Data.GetLockedModules(3).ToArray());
            Assert.Equal(new[] { Module.None }, Data.GetLockedModules(21).ToArray());
            Execute("INSERT INTO G_SchoolLocks (SchoolID, AGLocked, MTLocked, PRLocked, ELLocked) VALUES (@p0, 1, 1, 1, 1)", 99);
            Assert.Equal(new[] { Module.AgencyAccounting, Module.MealTracker, Module.Payroll, Module.ExpenseLedger }, Data.GetLockedModules(99).ToArray());
            Execute("UPDATE G_SchoolLocks SET AGLocked = 0, MTLocked = 0, PRLocked = 0, ELLocked = 0 WHERE SchoolID = @p0", 99);
            Assert.Empty(Data.GetLockedModules(99));
        }

        [Fact]
        public void TheExternalMappingIdIsFoundOrZero()
        {
            // A mapping is matched on extra id, school and key name. No match returns 0.
            Execute("INSERT INTO G_ExternalSystemMap (ExtraID, SchoolID, ExternalKeyName, ExternalKeyValue) VALUES (@p0, @p1, @p2, @p3)", 77, 3, "Room", "R1");
            Assert.True(Data.GetExtrasMappingId(77, 3, "Room") > 0);
            Assert.Equal(0, Data.GetExtrasMappingId(77, 12, "Room"));
        }

        [Fact]
        public void ThePayerCheckTellsOneAccountNoAccountAPersonGoneAndSeveralAccounts()
        {
            // Three payers are seeded: one with one account, one with none, and one with two.
            // Account 10 has two ledger relations, agency -1 and agency 4, and the agency -1
            // relation, 100, is the one reported.
            Guid one = Guid.NewGuid(), none = Guid.NewGuid(), several = Guid.NewGuid();
            Execute("INSERT INTO G_Person (PersonID, PersonGlobalID, FirstName, LastName) VALUES (1, @p0, 'Ada', 'One'), (2, @p1, 'Bo', 'None'), (3, @p2, 'Cy', 'Many')", one, none, several);
            Execute("INSERT INTO AR_Account (AccountID, SchoolID, AccountKey) VALUES (10, 3, 'K10'), (11, 3, 'K11'), (12, 3, 'K12')");
            Execute("INSERT INTO AR_AccountPayorRel (AccountID, PersonID) VALUES (10, 1), (11, 3), (12, 3)");
            Execute("INSERT INTO AR_AccountLedgerRel (AccountLedgerRelID, AccountID, AgencyID) VALUES (100, 10, -1), (101, 10, 4), (110, 11, -1), (120, 12, -1)");
            string relId;

            // A suffix after the GUID in the string form still matches the person. Null means the
            // check passed.
            Assert.Null(Data.IsPayorPrimaryOnOneAccount(3, one.ToString() + "-extra", "T1", out relId));
            Assert.Equal("100", relId);
            Assert.Equal("Unable to process transaction ID 'T2'. Zalnevel Payer 'Bo None' is no longer associated with an account. To resolve this add the person to an account and manually Transmit.",
                Data.IsPayorPrimaryOnOneAccount(3, none, "T2", out relId));
            Assert.Equal("Unable to process transaction ID 'T3'. Zalnevel Payer no longer exists.",
                Data.IsPayorPrimaryOnOneAccount(3, Guid.NewGuid(), "T3", out relId));
            // Each conflicting account is listed with its ledger relation and key. The out value
            // is left holding the last relation listed.
            Assert.Equal("Unable to process transaction ID 'T4'. Zalnevel Payer 'Cy Many' is associated with multiple accounts 'Account Ledger Id: 110 - Account Key: K11, Account Ledger Id: 120 - Account Key: K12'. To resolve this remove the person from all but one account and manually Transmit.",
                Data.IsPayorPrimaryOnOneAccount(3, several, "T4", out relId));
            Assert.Equal("120", relId);
        }

        [Fact]
        public void TheDatabaseIsVerifiedVersionedAndQueried()
        {
            Assert.True(site.Database.VerifyDatabase());
            Assert.Equal(new Version(1, 0, 0, 0), site.Database.DatabaseVersion());
            Assert.Equal(5, site.Database.ExecuteScalar("SELECT COUNT(*) FROM G_Schools WHERE SchoolID > @Min", CommandType.Text, new SqlParameter("@Min", 5)));
            // A query that finds no row yields 0 from ExecuteScalar here, not null.
            Assert.Equal(0, site.Database.ExecuteScalar("SELECT SchoolID FROM G_Schools WHERE SchoolID = 999", CommandType.Text));
            // Every column in the procedure's first row is read as a bool. For school 3, the
            // number of true columns less one must be 2.
            Assert.Equal(2, site.Database.GetDataSet("G_Schools_GetLockOverviewForSchool", CommandType.StoredProcedure, new SqlParameter("@schoolId", 3)).Tables[0].Rows[0].ItemArray.Count(locked => (bool)locked) - 1);
            // An unreachable server makes VerifyDatabase return false instead of throwing.
            Assert.False(new DatabaseAccessProvider($"Data Source=127.0.0.1,{Site.FreePort()};User ID=x;Password=x;Connect Timeout=2").VerifyDatabase());
        }
    }
}
