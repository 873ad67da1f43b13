/*
 * Reads and writes school data in SQL Server through one DatabaseAccessProvider, which the
 * constructor receives and every method uses. Option values are stored as defaults keyed by
 * description, with per-school overrides. The insert-or-update methods first look up an ID and
 * then choose an insert or an update call; a school override first makes sure its default row
 * exists. Extras data rows are keyed by extra, school, and either a key value or a record type.
 * Other methods load school lists and module locks, check how a payor is linked to accounts, and
 * log events to the database or a text file, falling back to the database when the file write
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using Zalnevel.Extras.Enums;
using Zalnevel.Extras.Models;

namespace Zalnevel.Extras.Providers
{
    public class ZalnevelDataProvider
    {
        /// <summary>
        /// The only shared state. Every query opens its own connection through this provider, so
        /// the class keeps no connection between calls.
        /// </summary>
        private DatabaseAccessProvider DatabaseAccessProvider { get; }

        public ZalnevelDataProvider(DatabaseAccessProvider databaseAccessProvider)
        {
            DatabaseAccessProvider = databaseAccessProvider;
        }

        /// <summary>
        /// Reads the database-level extended property named IKN; with every level argument left at
        /// default, fn_listextendedproperty looks only at properties on the database itself. The
        /// text then has its hyphens removed and is trimmed, so a value stored with dashes comes
        /// back as one unbroken string.
        /// </summary>
        public string GetIkn()
        {
            return DatabaseAccessProvider.ExecuteScalar<string>(
                "SELECT value FROM fn_listextendedproperty('IKN', default, default, default, default, default, default )",
                CommandType.Text).Replace("-", "").Trim();
        }

        /// <summary>
        /// Returns the school's value for the option with this description, as the stored procedure
        /// resolves it. InsertUpdateSchoolOption also uses it to read the value before an update.
        /// </summary>
        public string LoadDefaultOption(int schoolId, string description)
        {
            return DatabaseAccessProvider.ExecuteScalar<string>("G_OptionsSchool_Value_ByDescriptionSchool",
                CommandType.StoredProcedure,
                new SqlParameter("@SchoolId", schoolId),
                new SqlParameter("@Description", description));
        }

        /// <summary>
        /// Upserts a default option by description and returns its ID as text. If the description
        /// is not found, a new row is inserted with tooltip and sys and its identity is returned.
        /// Otherwise only Description and Value are rewritten, tooltip and sys are ignored, and the
        /// existing ID is returned, e.g. an existing ID "42" returns "42".
        /// </summary>
        public string InsertUpdateDefaultOption(string description, string value, string tooltip = "",
            bool sys = false)
        {
            string optionDefaultId = GetDefaultOptionID(description);

            if (string.IsNullOrEmpty(optionDefaultId))
            {
                optionDefaultId = InsertDefaultOptionValue(description, value, tooltip, sys);
            }
            else
            {
                // GetDefaultOptionID casts the ID to varchar, so int.Parse turns it back into the
                // number the update needs.
                optionDefaultId = UpdateDefaultOptionValue(int.Parse(optionDefaultId), description, value);
            }

            // Covers an insert that returned no identity, so callers get an empty string rather
            // than null.
            if (string.IsNullOrEmpty(optionDefaultId))
            {
                return string.Empty;
            }

            return optionDefaultId;
        }

        public void DeleteDefaultOption(string description)
        {
            // Nothing is deleted when no default row has this description.
            string optionDefaultId = GetDefaultOptionID(description);

            if (!string.IsNullOrEmpty(optionDefaultId))
            {
                DeleteDefaultOptionsValue(Convert.ToInt32(optionDefaultId));
            }
        }

        /// <summary>
        /// Sets one school's value for an option and returns the school row's ID. If the default
        /// option is missing, it is created first with this same value, so a new option's default
        /// and the first school's value start out equal.
        /// </summary>
        public string InsertUpdateSchoolOption(int schoolId, string description, string value, string tooltip = "",
            bool sys = false)
        {
            string optionDefaultId = GetDefaultOptionID(description);

            if (string.IsNullOrEmpty(optionDefaultId))
            {
                optionDefaultId = InsertDefaultOptionValue(description, value, tooltip, sys);
            }

            // With no default ID there is nothing to attach a school row to, so the method stops
            // here.
            if (string.IsNullOrEmpty(optionDefaultId))
            {
                return string.Empty;
            }

            // The join to G_OptionsDefault limits the match to school rows whose default option
            // still exists.
            string queryDefaultOption =
                @"SELECT CAST(OS.OptionsSchoolID AS varchar) FROM G_OptionsSchool OS  
                         INNER JOIN G_OptionsDefault OD ON OS.OptionsDefaultID = OD.OptionsDefaultID  
                         WHERE OS.OptionsDefaultID = @OptionsDefaultID AND OS.SchoolID = @SchoolID";

            string optionSchoolId = DatabaseAccessProvider.ExecuteScalar<string>(queryDefaultOption, CommandType.Text,
                new SqlParameter("@SchoolId", schoolId),
                new SqlParameter("@OptionsDefaultID", optionDefaultId));

            if (!string.IsNullOrEmpty(optionSchoolId))
            {
                // The current school value is passed as @originalValue next to the new one. When
                // the lookup gives null it is sent as an empty string.
                string originalValue = LoadDefaultOption(schoolId, description) ?? string.Empty;

                DatabaseAccessProvider.ExecuteScalar<string>("G_OptionsSchool_Update",
                    CommandType.StoredProcedure,
                    new SqlParameter("@OptionsSchoolId", optionSchoolId),
                    new SqlParameter("@OptionsDefaultId", optionDefaultId),
                    new SqlParameter("@SchoolId", schoolId),
                    new SqlParameter("@Value", value),
                    new SqlParameter("@originalSchoolId", schoolId),
                    new SqlParameter("@originalValue", originalValue),
                    new SqlParameter("@originalOptionsDefaultId", optionDefaultId));
                // After an update the existing school row ID is returned; the scalar result of the
                // update procedure is not used.
                return optionSchoolId;
            }

            // No school row exists yet, so a new one is inserted and whatever the insert procedure
            // returns is passed back as the ID.
            return DatabaseAccessProvider.ExecuteScalar<string>("G_OptionsSchool_Insert",
                CommandType.StoredProcedure,
                new SqlParameter("@OptionsDefaultId", optionDefaultId),
                new SqlParameter("@SchoolId", schoolId),
                new SqlParameter("@Value", value));
        }

        public string GetDefaultOptionValue(string description)
        {
            // Reads the default-level value, without any school override.
            return DatabaseAccessProvider.ExecuteScalar<string>("G_OptionsDefault_Value_ByDescription",
                CommandType.StoredProcedure,
                new SqlParameter("@Description", description));
        }

        public string GetSchoolOptionValue(int schoolId, string description)
        {
            return DatabaseAccessProvider.ExecuteScalar<string>(
                "G_OptionsSchool_Value_ByDescriptionSchool",
                CommandType.StoredProcedure,
                new SqlParameter("@SchoolID", schoolId),
                new SqlParameter("@Description", description));
        }

        /// <summary>
        /// Returns the ID as text, because callers test it with string.IsNullOrEmpty to tell
        /// whether the description exists.
        /// </summary>
        public string GetDefaultOptionID(string description)
        {
            string queryDefaultOptionSelect =
                "SELECT CAST(OptionsDefaultID AS varchar) FROM G_OptionsDefault WHERE [Description] = @Description";


            return DatabaseAccessProvider.ExecuteScalar<string>(queryDefaultOptionSelect, CommandType.Text,
                new SqlParameter("@Description", description));
        }

        public string InsertDefaultOptionValue(string description, string value, string tooltip = "",
            bool sys = false)
        {
            // scope_identity returns the identity created by this INSERT in the same batch, so the
            // returned ID is the new row's and not one made by a trigger. It is cast to varchar to
            // match the string result type.
            string queryDefaultOptionInsert =
                @"INSERT INTO [dbo].[G_OptionsDefault]([Description],[Value],[ToolTip],[Sys]) VALUES (@Description, @Value, @Tooltip, @Sys);  
                               SELECT CAST(scope_identity() AS varchar)";

            return DatabaseAccessProvider.ExecuteScalar<string>(queryDefaultOptionInsert, CommandType.Text,
                new SqlParameter("@Description", description),
                new SqlParameter("@Value", value),
                new SqlParameter("@Tooltip", tooltip),
                new SqlParameter("@Sys", sys));
        }

        public string UpdateDefaultOptionValue(int optionsDefaultID, string description, string value)
        {
            string query =
                @"UPDATE [dbo].[G_OptionsDefault] SET [Description] = @Description ,[Value] = @Value  
                               WHERE OptionsDefaultID = @OptionsDefaultID;";
            DatabaseAccessProvider.ExecuteScalar<string>(query, CommandType.Text,
                new SqlParameter("OptionsDefaultID", optionsDefaultID),
                new SqlParameter("@Description", description),
                new SqlParameter("@Value", value));

            // The ID is echoed back so InsertUpdateDefaultOption can treat the insert and update
            // results alike.
            return optionsDefaultID.ToString();
        }

        public void DeleteDefaultOptionsValue(int optionsDefaultID)
        {
            string query =
                @"DELETE FROM [dbo].[G_OptionsDefault] WHERE OptionsDefaultID = @OptionsDefaultID ;";
            DatabaseAccessProvider.ExecuteScalar(query, CommandType.Text,
                new SqlParameter("OptionsDefaultID", optionsDefaultID));
        }

        /// <summary>
        /// Writes one row to the database event log through a stored procedure. eventDate is
        /// nullable because a parameter default must be a constant and DateTime.Now is not, so a
        /// missing date is set to the local time of the call.
        /// </summary>
        public void InsertEventLogEntry(EventLogSeverity logSeverity, EventLogType logType, EventLogComponent logComponent, int schoolID, int zalnevelUserID, string eventMessage, string computer = "",
            DateTime? eventDate = default(DateTime?))
        {
            string sqlStatement = "G_EventLog_Insert";
            eventDate = eventDate ?? DateTime.Now;
            DatabaseAccessProvider.ExecuteScalar<string>(sqlStatement,
                CommandType.StoredProcedure,
                new SqlParameter("@Severity", logSeverity),
                new SqlParameter("@EventType", logType),
                new SqlParameter("@Component", logComponent),
                new SqlParameter("@ZalnevelUserID", zalnevelUserID),
                new SqlParameter("@Computer", computer),
                new SqlParameter("@EventMessage", eventMessage),
                new SqlParameter("@SchoolID", schoolID),
                new SqlParameter("@EventDate", eventDate.Value));
        }

        /// <summary>
        /// Appends a multi-line text entry to the given file; AppendAllText creates the file if it
        /// does not exist. The line breaks inside the verbatim format string come from the source
        /// file itself, and the closing Environment.NewLine makes each entry end on its own line.
        /// </summary>
        public void WriteEventLogEntry(string sFilePathAndName, EventLogSeverity logSeverity, EventLogType logType, EventLogComponent logComponent, int schoolID, int zalnevelUserID, string eventMessage, string computer = "", DateTime? eventDate = default(DateTime?))
        {
            eventDate = eventDate ?? DateTime.Now;
            try
            {
                // Placeholders 0 to 8 map in order to the date, the three enums, computer, school,
                // user, message and the trailing newline. The enums print by their names.
                string logEntry = string.Format(@"Log Date: {0},    
    Severity: {1}, Type: {2}, Component: {3}, Computer: {4},
    SchoolID: {5}, ZalnevelUserID: {6},
    Message: {7}{8}", eventDate, logSeverity, logType, logComponent, computer, schoolID, zalnevelUserID, eventMessage, Environment.NewLine);

                File.AppendAllText(sFilePathAndName, logEntry);
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing folder or a locked file, is logged to the
                // database instead, with Error severity and the full exception text. No date is
                // passed, so that row gets the time of the fallback.
                InsertEventLogEntry(EventLogSeverity.Error, logType, logComponent, schoolID, zalnevelUserID, $"There was an error writing to the '{sFilePathAndName}' log file. Error: {ex}", computer);
            }
        }

        [Obsolete("RecordType, not keyValue, is the lookup value for keyValue, Data1 & Data2")]
        public string GetExtrasData(int extraId, int schoolId, string keyValue)
        {
            string sqlStatement = @"SELECT Data1
                            FROM G_ExtrasData
                            WHERE ExtraID = @ExtraID
                            AND SchoolID = @SchoolID
                            AND KeyValue = @KeyValue";

            return DatabaseAccessProvider.ExecuteScalar<string>(sqlStatement, CommandType.Text,
                new SqlParameter("@ExtraID", extraId),
                new SqlParameter("@SchoolID", schoolId),
                new SqlParameter("@KeyValue", keyValue));
        }

        /// <summary>
        /// Returns every row of the given record type for an extra, across all schools. Data1 is
        /// returned lower-cased, so its casing can differ from what is stored, and null where none
        /// is stored.
        /// </summary>
        public List<ExtraData> GetExtrasData(int extraId, int recordType)
        {
            // Data1 is read with "as string", so a DBNull becomes null before ToLower. The other
            // three columns are cast directly, so they must be non-null in every row.
            List<ExtraData> results = new List<ExtraData>();

            string sqlStatement = @"SELECT ExtraDataID, SchoolID, KeyValue, Data1
                            FROM G_ExtrasData
                            WHERE ExtraID = @ExtraID
                            AND recordType = @RecordType";

            var ds = DatabaseAccessProvider.GetDataSet(sqlStatement, CommandType.Text,
                new SqlParameter("@ExtraID", extraId),
                new SqlParameter("@RecordType", recordType));

            // Only the first table of the data set is read, which holds this single SELECT's rows.
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                results.Add(new ExtraData
                {
                    ExtraDataId = (int)dr["ExtraDataID"],
                    SchoolId = (int)dr["SchoolID"],
                    KeyValue = (string)dr["KeyValue"],
                    Data1 = (dr["Data1"] as string)?.ToLower()
                });
            }

            return results;
        }

        /// <summary>
        /// Same Data1 lookup as above, but the row is chosen by record type instead of key value.
        /// </summary>
        public string GetExtrasData(int extraId, int schoolId, int recordType)
        {
            string sqlStatement = @"SELECT data1
                            FROM G_ExtrasData
                            WHERE ExtraID = @ExtraID
                            AND SchoolID = @SchoolID
                            AND recordType = @RecordType";

            return DatabaseAccessProvider.ExecuteScalar<string>(sqlStatement, CommandType.Text,
                new SqlParameter("@ExtraID", extraId),
                new SqlParameter("@SchoolID", schoolId),
                new SqlParameter("@RecordType", recordType));
        }

        [Obsolete("RecordType, not keyValue, is the lookup value for keyValue, Data1 & Data2")]
        public int GetExtrasDataId(int extraId, int schoolId, string keyValue)
        {
            string sqlStatement = @"SELECT cast(ExtraDataId as varchar(10))
                            FROM G_ExtrasData
                            WHERE ExtraID = @ExtraID
                            AND SchoolID = @SchoolID
                            AND KeyValue = @KeyValue";

            string val = DatabaseAccessProvider.ExecuteScalar<string>(sqlStatement, CommandType.Text,
                new SqlParameter("@ExtraID", extraId),
                new SqlParameter("@SchoolID", schoolId),
                new SqlParameter("@KeyValue", keyValue));

            int id = -1;
            int.TryParse(val, out id);
            return id;
        }

        /// <summary>
        /// Looks the row up by record type through a stored procedure. The int comes straight from
        /// the provider's non-generic ExecuteScalar and is not parsed here.
        /// </summary>
        public int GetExtrasDataId(int extraId, int schoolId, int RecordType)
        {
            string sqlStatement = "G_ExtrasData_GetInfoByExtraIdSchoolIdTypeId";
            return DatabaseAccessProvider.ExecuteScalar(sqlStatement, CommandType.StoredProcedure, new SqlParameter("@ExtraID", extraId),
                new SqlParameter("@SchoolID", schoolId),
                new SqlParameter("@RecordType", RecordType));
        }

        /// <summary>
        /// Null data1 or data2 is sent as DBNull.Value because ADO.NET does not send a SqlParameter
        /// whose Value is null. A stored procedure would then see that argument as missing rather
        /// than as SQL NULL.
        /// </summary>
        public void InsertExtrasData(int extraId, int schoolId, string keyValue, string data1 = null, string data2 = null,
            int recordType = 1)
        {
            string sqlStatement = "G_ExtrasData_Insert";

            DatabaseAccessProvider.ExecuteScalar<string>(sqlStatement, CommandType.StoredProcedure,
                new SqlParameter("@ExtraID", extraId),
                new SqlParameter("@RecordType", recordType),
                new SqlParameter("@SchoolID", schoolId),
                new SqlParameter("@KeyValue", keyValue),
                new SqlParameter("@Data1", data1 ?? (object)DBNull.Value),
                new SqlParameter("@Data2", data2 ?? (object)DBNull.Value));
        }

        /// <summary>
        /// Rewrites the row with this extraDataId, using the same null-to-DBNull mapping as the
        /// insert. The row is chosen by extraDataId and the other arguments are the new column
        /// values.
        /// </summary>
        public void UpdateExtrasData(int extraDataId, int extraId, int schoolId, string keyValue, string data1 = null,
            string data2 = null, int recordType = 1)
        {
            string sqlStatement = "G_ExtrasData_UpdateRecord";

            DatabaseAccessProvider.ExecuteScalar<string>(sqlStatement, CommandType.StoredProcedure,
                new SqlParameter("@ExtraDataID", extraDataId),
                new SqlParameter("@ExtraID", extraId),
                new SqlParameter("@RecordType", recordType),
                new SqlParameter("@SchoolID", schoolId),
                new SqlParameter("@KeyValue", keyValue),
                new SqlParameter("@Data1", data1 ?? (object)DBNull.Value),
                new SqlParameter("@Data2", data2 ?? (object)DBNull.Value));
        }

        [Obsolete("RecordType, not keyValue, is the lookup value for keyValue, Data1 & Data2")]
        public void InsertUpdateExtrasData(int extraId, int schoolId, string keyValue, string data1,
            string data2 = null, int recordType = 1)
        {
            int extraDataId = GetExtrasDataId(extraId, schoolId, keyValue);

            if (extraDataId > 0)
            {
                UpdateExtrasData(extraDataId, extraId, schoolId, keyValue, data1, data2, recordType);
            }
            else
            {
                InsertExtrasData(extraId, schoolId, keyValue, data1, data2, recordType);
            }
        }

        /// <summary>
        /// Upsert keyed on record type. recordType comes before keyValue here, so a call such as
        /// (1, 2, 3, "k") binds to this overload, while (1, 2, "k", "d") binds to the key-value
        /// one.
        /// </summary>
        public void InsertUpdateExtrasData(int extraId, int schoolId, int recordType, string keyValue, string data1 = null,
            string data2 = null)
        {
            int extraDataId = GetExtrasDataId(extraId, schoolId, recordType);

            if (extraDataId > 0)
            {
                UpdateExtrasData(extraDataId, extraId, schoolId, keyValue, data1, data2, recordType);
            }
            else
            {
                InsertExtrasData(extraId, schoolId, keyValue, data1, data2, recordType);
            }
        }

        /// <summary>
        /// Removes every row matching all three values; the record type is not part of the match.
        /// </summary>
        public void DeleteExtrasData(int extraId, int schoolId, string keyValue)
        {
            string sqlStatement = @"DELETE FROM G_ExtrasData
                               WHERE ExtraID = @ExtraID
                                AND SchoolID = @SchoolID
                                AND KeyValue = @KeyValue";

            DatabaseAccessProvider.ExecuteScalar<string>(sqlStatement, CommandType.Text,
                new SqlParameter("@ExtraID", extraId),
                new SqlParameter("@SchoolID", schoolId),
                new SqlParameter("@KeyValue", keyValue));
        }

        /// <summary>
        /// Reads only the first row the procedure returns, or gives null when there is none. Every
        /// column is cast straight to string, so a DBNull in any of them throws. SchoolId is taken
        /// from the argument rather than the row.
        /// </summary>
        public School GetSchoolInfo(int schoolId)
        {
            string sqlStatement = "G_Schools_GetInfoBySchoolID";
            using (var connection = DatabaseAccessProvider.CreateConnection())
            {
                using (var command = DatabaseAccessProvider.CreateCommand(connection, sqlStatement,
                    CommandType.StoredProcedure, new SqlParameter("@SchoolID", schoolId)))
                {
                    connection.Open();
                    SqlDataReader dr = command.ExecuteReader();

                    if (dr.Read())
                    {
                        // Returning from inside the using blocks still disposes the command and
                        // the connection.
                        return new School
                        {
                            SchoolId = schoolId,
                            Name = (string)dr["SchoolName"],
                            DirectorName = (string)dr["Director"],
                            SchoolEmail = (string)dr["EmailAddress"],
                            Address1 = (string)dr["Address1"],
                            Address2 = (string)dr["Address2"],
                            City = (string)dr["City"],
                            Region = (string)dr["Region"],
                            PostalCode = (string)dr["PostalCode"],
                            AreaCode = (string)dr["AreaCode1"],
                            PhoneNumber = (string)dr["PhoneNumber1"],
                        };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// This is an iterator, so nothing runs until the caller enumerates it. The connection
        /// stays open while the caller walks the results and closes when enumeration ends or the
        /// enumerator is disposed.
        /// </summary>
        public IEnumerable<School> GetAllSchools()
        {
            using (var connection = DatabaseAccessProvider.CreateConnection())
            {
                using (var command = DatabaseAccessProvider.CreateCommand(connection, "G_Schools_LoadAll", CommandType.StoredProcedure))
                {
                    connection.Open();

                    SqlDataReader dr = command.ExecuteReader();

                    while (dr.Read())
                    {
                        // Lets the Windows Forms message loop run once per row, so an attached UI
                        // keeps repainting during a long read.
                        System.Windows.Forms.Application.DoEvents();

                        int schoolId = dr.GetInt32(dr.GetOrdinal("SchoolID"));

                        // Rows with a negative SchoolID are skipped and never reach the caller.
                        if (schoolId >= 0)
                        {
                            yield return new School
                            {
                                SchoolId = schoolId,
                                Name = (string)dr["SchoolName"],
                                DirectorName = (string)dr["Director"],
                                SchoolEmail = (string)dr["EmailAddress"],
                                Address1 = (string)dr["Address1"],
                                Address2 = (string)dr["Address2"],
                                City = (string)dr["City"],
                                Region = (string)dr["Region"],
                                PostalCode = (string)dr["PostalCode"],
                                AreaCode = (string)dr["AreaCode1"],
                                PhoneNumber = (string)dr["PhoneNumber1"],
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike GetAllSchools, this reads every row into a list before returning, so the
        /// connection is closed by the time the caller sees the result. Rows keep the
        /// region-then-school order from SelectSchools.
        /// </summary>
        public List<School2> GetAllSchools2()
        {
            var schools = new List<School2>();

            using (var connection = DatabaseAccessProvider.CreateConnection())
            using (var command = DatabaseAccessProvider.CreateCommand(connection, SelectSchools(), CommandType.Text))
            {
                connection.Open();

                SqlDataReader dr = command.ExecuteReader();

                while (dr.Read())
                {
                    // Region joins code and name, e.g. code "N" and name "North" give "N - North".
                    // Selected always starts false.
                    schools.Add(new School2
                    {
                        Selected = false,
                        RegionID = (int)dr["RegionID"],
                        Region = (string)dr["RegionCode"] + " - " + (string)dr["RegionName"],
                        RegionSortOrder = (int)dr["RegionSortOrder"],
                        SchoolId = (int)dr["SchoolID"],
                        SchoolCode = (string)dr["SchoolCode"],
                        SchoolName = (string)dr["SchoolName"],
                        SchoolDirector = (string)dr["Director"],
                        SchoolEmail = (string)dr["EmailAddress"],
                        SchoolSortOrder = (int)dr["SchoolSortOrder"]
                    });
                }
            }

            return schools;
        }

        /// <summary>
        /// Maps each school ID with a non-negative value to its SyncAttendance flag. Dictionary.Add
        /// throws on a duplicate key, so the procedure must return each school only once.
        /// </summary>
        public IDictionary<int, bool> GetAllSchoolsSyncAttendance()
        {
            var selectedSchools = new Dictionary<int, bool>();

            using (var connection = DatabaseAccessProvider.CreateConnection())
            using (var command = DatabaseAccessProvider.CreateCommand(connection, "G_Schools_LoadSyncAttendance", CommandType.StoredProcedure))
            {
                connection.Open();

                SqlDataReader dr = command.ExecuteReader();

                while (dr.Read())
                {
                    System.Windows.Forms.Application.DoEvents();
                    int schoolId = dr.GetInt32(dr.GetOrdinal("SchoolID"));

                    if (schoolId >= 0)
                    {
                        selectedSchools.Add(schoolId, dr.GetBoolean(dr.GetOrdinal("SyncAttendance")));
                    }
                }
            }

            return selectedSchools;
        }

        /// <summary>
        /// Every school ID goes to the procedure as one string; how that string is split is up to
        /// the procedure.
        /// </summary>
        public void UpdateSchoolsSyncAttendance(string schoolIDs)
        {
            using (var connection = DatabaseAccessProvider.CreateConnection())
            using (var command = DatabaseAccessProvider.CreateCommand(connection, "G_Schools_UpdateSyncAttendance", CommandType.StoredProcedure, new SqlParameter("@SchoolIDs", schoolIDs)))
            {
                connection.Open();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Yields Module.None alone when the procedure returns no row. When a row exists, each
        /// module whose flag is true is yielded in the fixed order written below. A row with no
        /// locked modules yields an empty sequence, not None. Only the first row is read.
        /// </summary>
        public IEnumerable<Module> GetLockedModules(int schoolId)
        {
            string sqlText = "G_Schools_GetLockOverviewForSchool";

            using (var connection = DatabaseAccessProvider.CreateConnection())
            using (var command = DatabaseAccessProvider.CreateCommand(connection, sqlText, CommandType.StoredProcedure, new SqlParameter("@schoolId", schoolId)))
            {
                connection.Open();

                SqlDataReader dr = command.ExecuteReader();

                if (!dr.Read())
                {
                    yield return Module.None;
                    yield break;
                }

                if ((bool)dr["FDLocked"])
                {
                    yield return Module.FamilyData;
                }

                if ((bool)dr["FALocked"])
                {
                    yield return Module.FamilyAccounting;
                }

                if ((bool)dr["AGLocked"])
                {
                    yield return Module.AgencyAccounting;
                }

                if ((bool)dr["MTLocked"])
                {
                    yield return Module.MealTracker;
                }

                if ((bool)dr["EDLocked"])
                {
                    yield return Module.EmployeeData;
                }

                if ((bool)dr["PRLocked"])
                {
                    yield return Module.Payroll;
                }

                if ((bool)dr["ELLocked"])
                {
                    yield return Module.ExpenseLedger;
                }
            }
        }

        /// <summary>
        /// Uses the same cast-and-TryParse pattern as GetExtrasDataId, so 0, not -1, means no
        /// mapping was found.
        /// </summary>
        public int GetExtrasMappingId(int extraId, int schoolId, string externalKeyName)
        {
            string sqlStatement = @"SELECT cast(ExternalSystemMapID as varchar(10))
                            FROM G_ExternalSystemMap
                            WHERE ExtraID = @ExtraID
                            AND SchoolID = @SchoolID
                            AND ExternalKeyName = @ExternalKeyName";

            string val = DatabaseAccessProvider.ExecuteScalar<string>(sqlStatement, CommandType.Text,
                new SqlParameter("@ExtraID", extraId),
                new SqlParameter("@SchoolID", schoolId),
                new SqlParameter("@ExternalKeyName", externalKeyName));

            int id = -1;
            int.TryParse(val, out id);
            return id;
        }

        /// <summary>
        /// 36 is the length of a GUID in hyphenated text form, so a longer ID is cut to its first
        /// 36 characters before parsing. new Guid throws FormatException if those characters are
        /// not a GUID.
        /// </summary>
        public string IsPayorPrimaryOnOneAccount(int schoolId, string contactId, string transactionId, out string accountRelID)
        {
            Guid payorContactId = contactId.Length <= 36 ? new Guid(contactId) : new Guid(contactId.Substring(0, 36));
            return IsPayorPrimaryOnOneAccount(schoolId, payorContactId, transactionId, out accountRelID);
        }

        /// <summary>
        /// Returns null when the payor is linked to exactly one account with AgencyID -1 at this
        /// school, and a readable error message otherwise. accountRelID holds the ledger relation
        /// ID of the last row read: with one match it is that account's ID, with several it is only
        /// the last one.
        /// </summary>
        public string IsPayorPrimaryOnOneAccount(int schoolId, Guid contactId, string transactionId, out string accountRelID)
        {
            string sqlText = @"select cast(AccountLedgerRelID as varchar(13)) as accountledgerid, g.FirstName, g.LastName, g.personglobalid, a.AccountKey
                                    from AR_AccountLedgerRel r 
	                                join AR_Account a on a.accountID = r.accountid
	                                join ar_accountpayorrel p on p.accountID = a.accountid
	                                join g_person g on g.personid = p.personid
                                    where a.schoolid = @schoolID
	                                and g.personglobalid = @AccountHolderID
                                    AND r.AgencyID=-1";
            bool match = false;
            int matchCnt = 0;
            string matchFirstName = string.Empty;
            string matchLastName = string.Empty;
            accountRelID = string.Empty;
            StringBuilder accounts = new StringBuilder();

            using (var connection = DatabaseAccessProvider.CreateConnection())
            {
                connection.Open();
                using (SqlCommand cmd = DatabaseAccessProvider.CreateCommand(connection,
                    sqlText, CommandType.Text,
                    new SqlParameter("SchoolId", schoolId),
                    new SqlParameter("AccountHolderID", contactId)))
                {
                    SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        match = true;
                        ++matchCnt;
                        matchFirstName = (string)dr["FirstName"];
                        matchLastName = (string)dr["LastName"];
                        accountRelID = (string)dr["accountledgerid"];
                        // Only entries after the first are prefixed with a comma, so two matches
                        // read as "Account Ledger Id: 5 - Account Key: A, Account Ledger Id: 9 -
                        // Account Key: B".
                        if (matchCnt == 1)
                        {
                            accounts.Append("Account Ledger Id: " + accountRelID + " - Account Key: " +
                                        (string)dr["AccountKey"]);
                        }
                        else
                        {
                            accounts.Append(", Account Ledger Id: " + accountRelID + " - Account Key: " +
                                        (string)dr["AccountKey"]);
                        }
                    }
                }
            }

            // With no account link, the message depends on whether the person still exists. An
            // empty name is taken to mean the person is gone.
            if (!match)
            {
                string payorName = GetPayorName(contactId);
                if (string.IsNullOrEmpty(payorName))
                {
                    return "Unable to process transaction ID '" + transactionId + "'. Zalnevel Payer no longer exists.";
                }

                return "Unable to process transaction ID '" + transactionId + "'. Zalnevel Payer '" + payorName + "' is no longer associated with an account. To resolve this add the person to an account and manually Transmit.";
            }

            if (matchCnt > 1)
            {
                return "Unable to process transaction ID '" + transactionId + "'. Zalnevel Payer '" + matchFirstName + " " + matchLastName +
                       "' is associated with multiple accounts '" + accounts.ToString() + "'. To resolve this remove the person from all but one account and manually Transmit.";
            }

            return null;
        }

        /// <summary>
        /// Returns first and last name joined by a space, or an empty string. ExecuteScalar gives
        /// null when there is no row and DBNull when the joined name is NULL; DBNull's ToString is
        /// empty, so both cases reach the "no longer exists" message.
        /// </summary>
        private string GetPayorName(Guid contactId)
        {
            string sqlText = @"select g.FirstName + ' ' + g.LastName
                                FROM g_person g 
	                            WHERE g.personglobalid = @AccountHolderID";

            using (var connection = DatabaseAccessProvider.CreateConnection())
            {
                connection.Open();
                using (SqlCommand cmd = DatabaseAccessProvider.CreateCommand(connection, sqlText, CommandType.Text, new SqlParameter("AccountHolderID", contactId)))
                {
                    object name = cmd.ExecuteScalar();
                    if (name != null)
                    {
                        return name.ToString();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the component's events, newest first, that belong to the school or whose message
        /// contains match. A count of 0 returns all of them; otherwise TOP keeps the newest count
        /// rows, e.g. 50 gives "SELECT TOP 50 EventDate, ...".
        /// </summary>
        public DataSet GetEvents(int componentId, int schoolId, string match, int count = 0)
        {
            string sqlStatement;

            if (count == 0)
            {
                sqlStatement = "SELECT ";
            }
            else
            {
                // count is an int, so only its digits and sign go into the SQL text.
                sqlStatement = "SELECT TOP " + count.ToString() + " ";
            }

            sqlStatement = sqlStatement +
                        @"EventDate, EventMessage
                            FROM G_EventLog
                            WHERE Component = @ComponentId
                            AND (SchoolID = @SchoolId OR EventMessage LIKE '%' + @Match + '%')
                            ORDER BY EventDate DESC";

            // A null match is sent as DBNull, which makes the LIKE test NULL, so only the SchoolID
            // condition can select rows.
            return DatabaseAccessProvider.GetDataSet(sqlStatement, CommandType.Text,
                new SqlParameter("@ComponentId", componentId),
                new SqlParameter("@SchoolId", schoolId),
                new SqlParameter("@Match", match ?? (object)DBNull.Value));
        }

        /// <summary>
        /// SQL for GetAllSchools2. It leaves out schools in region -1 and orders rows by region
        /// sort order and then school sort order.
        /// </summary>
        public string SelectSchools()
        {
            return
                "SELECT r.RegionID,r.Code as RegionCode,r.RegionName,r.SortOrder as RegionSortOrder,s.SchoolID,s.code as SchoolCode,s.SchoolName,s.Director,s.EmailAddress,s.SortOrder as SchoolSortOrder FROM G_Schools s Inner Join G_Regions r on r.RegionID = s.RegionID WHERE r.RegionID <> -1 ORDER BY r.SortOrder,s.SortOrder";
        }
    }
}
