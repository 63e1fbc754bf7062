/*
 * Builds a Windows Installer package file through the native MSI API. Create opens a new database
 * handle, which every later call uses. Tables made through CreateTable have their column lists
 * recorded so that the insert methods can check value counts and build parameterised INSERT
 * statements. Each insert opens a view, binds values into a record, executes it and releases both
 * handles. Commit must run before Dispose, because closing the database handle without a commit
 * discards the writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InstallerStudio.Core.Native;

namespace InstallerStudio.Core.Database
{
    /// <summary>
    /// Provides API-level access to MSI package databases using the Windows
    /// Installer API (MsiOpenDatabase, MsiDatabaseOpenView, etc.).
    /// </summary>
    public class MsiDatabase : IDisposable
    {
        /// <summary>
        /// Stays zero until Create succeeds. Commit returns early while it is zero, and Dispose
        /// resets it to zero after closing it.
        /// </summary>
        private nint _databaseHandle = nint.Zero;
        /// <summary>
        /// Guards Dispose so the database handle is closed at most once, whether Dispose or the
        /// finalizer runs first.
        /// </summary>
        private bool _isDisposed;
        // Track which tables we create so we can validate inserts
        private readonly Dictionary<string, string[]> _tableColumns = new();

        /// <summary>
        /// Creates a new MSI database file.
        /// </summary>
        public void Create(string msiPath)
        {
            // If the target already exists it is deleted first, because the create mode builds a
            // fresh database rather than opening the old one.
            if (File.Exists(msiPath))
            {
                // The two catch blocks rethrow the same exception types with messages pointing at
                // the likely cause; the original exception is not attached as an inner exception.
                try
                {
                    File.Delete(msiPath);
                }
                catch (IOException)
                {
                    throw new IOException(
                        $"Cannot overwrite {Path.GetFileName(msiPath)} — the file is in use. " +
                        "Please close any programs that have the MSI open (e.g., Orca, Explorer preview) and try again.");
                }
                catch (UnauthorizedAccessException)
                {
                    throw new UnauthorizedAccessException(
                        $"Cannot overwrite {Path.GetFileName(msiPath)} — access denied. " +
                        "Check that the file is not read-only and you have write permission to the output directory.");
                }
            }

            // The handle comes back through the out parameter straight into the field, so a
            // successful call leaves every other method ready to use.
            uint result = Msi.MsiOpenDatabase(msiPath, Msi.MSIDBOPEN_CREATE, out _databaseHandle);
            if (result != Msi.ERROR_SUCCESS)
            {
                throw new Exception($"Failed to create database: {result}");
            }
        }

        /// <summary>
        /// Checks whether a table has already been defined in this database.
        /// </summary>
        public bool TableExists(string tableName) => _tableColumns.ContainsKey(tableName);

        /// <summary>
        /// Creates a table with the given columns using SQL CREATE TABLE.
        /// </summary>
        public void CreateTable(string tableName, string createSql, params string[] columns)
        {
            // Only names recorded here are checked, so a table created by calling ExecuteQuery
            // directly is not detected as a duplicate.
            if (_tableColumns.ContainsKey(tableName))
                throw new InvalidOperationException($"Table '{tableName}' already exists.");

            // The SQL runs before the name is recorded, so if it fails the table stays
            // unregistered and a later retry is not rejected as a duplicate. The columns array is
            // not checked against the SQL; its order alone decides how InsertRow matches values to
            // columns.
            ExecuteQuery(createSql);
            _tableColumns[tableName] = columns;
        }

        /// <summary>
        /// Inserts a row into a previously created table using prepared statements.
        /// Values are bound via Windows Installer parameterised queries.
        /// </summary>
        public void InsertRow(string tableName, params object[] values)
        {
            // Tables created by calling ExecuteQuery directly are unknown here, so inserts into
            // them throw even if the table exists in the database.
            if (!_tableColumns.TryGetValue(tableName, out var columns))
                throw new InvalidOperationException($"Table '{tableName}' does not exist.");

            // Values are matched to columns by position, so the count must equal the registered
            // column count exactly; a null still counts as a value.
            if (values.Length != columns.Length)
            {
                throw new ArgumentException(
                    $"Expected {columns.Length} values for table '{tableName}', got {values.Length}.");
            }

            // Build SQL with parameter markers (?)
            var columnNames = string.Join(", ", columns.Select(c => $"`{c}`"));
            // For a table registered with columns Property and Value, this yields "INSERT INTO
            // `Property` (`Property`, `Value`) VALUES (?, ?)" and the two values are bound as
            // record fields 1 and 2.
            var placeholders = string.Join(", ", Enumerable.Repeat("?", values.Length));
            var sql = $"INSERT INTO `{tableName}` ({columnNames}) VALUES ({placeholders})";

            // The values array is passed on as ExecuteQuery's parameters, so the type mapping and
            // null handling there apply to each inserted row.
            ExecuteQuery(sql, values);
        }

        /// <summary>
        /// Inserts a row where one of the fields is filled from a file as a stream.
        /// The streamFieldIndex specifies which parameter position (0-based) holds
        /// the path of the file whose contents are stored in that field.
        /// </summary>
        public void InsertRowWithStream(string tableName, int streamFieldIndex, params object[] values)
        {
            // Same registration and count checks as InsertRow. They have to stay in step with that
            // method, because this one builds and executes its own view instead of delegating to
            // ExecuteQuery.
            if (!_tableColumns.TryGetValue(tableName, out var columns))
                throw new InvalidOperationException($"Table '{tableName}' does not exist.");

            if (values.Length != columns.Length)
            {
                throw new ArgumentException(
                    $"Expected {columns.Length} values for table '{tableName}', got {values.Length}.");
            }

            // Build SQL with parameter markers (?)
            var columnNames = string.Join(", ", columns.Select(c => $"`{c}`"));
            var placeholders = string.Join(", ", Enumerable.Repeat("?", values.Length));
            var sql = $"INSERT INTO `{tableName}` ({columnNames}) VALUES ({placeholders})";

            // Open view
            uint result = Msi.MsiDatabaseOpenView(_databaseHandle, sql, out var viewHandle);
            if (result != Msi.ERROR_SUCCESS)
                throw new Exception($"Open View failed: {result} for {sql}");

            // The view handle is wrapped for the whole block, so it is released even when a field
            // binding throws.
            using (new MsiHandle(viewHandle))
            {
                // The record holds exactly one field per value; MSI record fields are numbered
                // from 1, hence the i + 1 below.
                var record = Msi.MsiCreateRecord((uint)values.Length);
                if (record == IntPtr.Zero)
                    throw new Exception("Create Record failed (Handle was null)");

                using (new MsiHandle(record))
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        uint colIndex = (uint)(i + 1);
                        object val = values[i];
                        // A null at any position, including the stream position, leaves that field
                        // unset, so the column receives a null.
                        if (val == null) continue;

                        // If this is the stream field, read the stream from the given file path
                        if (i == streamFieldIndex)
                        {
                            // At the stream position the value is treated as a file path:
                            // MsiRecordSetStream reads that file's contents into the field. If
                            // streamFieldIndex is outside 0 to values.Length - 1, no field is
                            // bound as a stream and every value goes through the normal type
                            // switch.
                            string streamName = val.ToString() ?? "";
                            result = Msi.MsiRecordSetStream(record, colIndex, streamName);
                            if (result != Msi.ERROR_SUCCESS)
                                throw new Exception($"MsiRecordSetStream failed for field {colIndex}: {result} (path: {streamName})");
                        }
                        else
                        {
                            // Strings are bound as strings; int, short and long are bound as
                            // integers, with long cast to int; anything else is bound as its
                            // ToString text.
                            result = val switch
                            {
                                string s => Msi.MsiRecordSetString(record, colIndex, s),
                                int i_ => Msi.MsiRecordSetInteger(record, colIndex, i_),
                                short s => Msi.MsiRecordSetInteger(record, colIndex, s),
                                long l => Msi.MsiRecordSetInteger(record, colIndex, (int)l),
                                _ => Msi.MsiRecordSetString(record, colIndex, val.ToString() ?? "")
                            };
                            if (result != Msi.ERROR_SUCCESS)
                                throw new Exception($"Set Field {colIndex} failed: {result}");
                        }
                    }

                    // The INSERT runs once with the fully bound record, so a failure on any field
                    // aborts before anything is written for this row.
                    result = Msi.MsiViewExecute(viewHandle, record);
                    if (result != Msi.ERROR_SUCCESS)
                        throw new Exception($"MsiViewExecute failed: {result} for {sql}");
                }
            }
        }

        /// <summary>
        /// Executes a SQL query against the database using prepared statements.
        /// </summary>
        public void ExecuteQuery(string sql, params object[] parameters)
        {
            // The shared binding path used by CreateTable, InsertRow and any caller-supplied SQL.
            // Each question mark in the SQL is filled from the parameter at the same position.
            uint result = Msi.MsiDatabaseOpenView(_databaseHandle, sql, out var viewHandle);
            if (result != Msi.ERROR_SUCCESS)
                throw new Exception($"Open View failed: {result} for {sql}");

            using (new MsiHandle(viewHandle))
            {
                // MSI.dll MsiViewExecute pattern: bind all fields, then execute once
                var record = Msi.MsiCreateRecord((uint)parameters.Length);
                // With no parameters the loop below is skipped and an empty record is passed to
                // the execute call, which is how plain CREATE TABLE statements run.
                if (record == IntPtr.Zero) throw new Exception("Create Record failed (Handle was null)");

                using (new MsiHandle(record))
                {
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        uint colIndex = (uint)(i + 1);
                        object val = parameters[i];
                        if (val == null) continue; // unset fields stay null in the record

                        // Example: parameters ("AppSearch", null, 400) set field 1 as a string,
                        // leave field 2 null and set field 3 as the integer 400.
                        result = val switch
                        {
                            string s => Msi.MsiRecordSetString(record, colIndex, s),
                            int i_ => Msi.MsiRecordSetInteger(record, colIndex, i_),
                            short s => Msi.MsiRecordSetInteger(record, colIndex, s),
                            long l => Msi.MsiRecordSetInteger(record, colIndex, (int)l),
                            _ => Msi.MsiRecordSetString(record, colIndex, val.ToString() ?? "")
                        };
                        // Any binding failure throws before the view executes, so a partly bound
                        // statement is never run.
                        if (result != Msi.ERROR_SUCCESS) throw new Exception($"Set Field {colIndex} failed: {result}");
                    }

                    // Executing with the record fills the question-mark markers in field order. A
                    // mismatch between the marker count and the record fields shows up only as a
                    // failure code here.
                    result = Msi.MsiViewExecute(viewHandle, record);
                    if (result != Msi.ERROR_SUCCESS)
                        throw new Exception($"MsiViewExecute failed: {result} for {sql}");
                }
            }
        }

        /// <summary>
        /// Inserts all standard installation action sequences matching MSI.dll.
        /// </summary>
        public void AddStandardSequences()
        {
            // InstallExecuteSequence
            var executeSequences = new (string Action, string? Condition, int Seq)[]
            {
                ("AppSearch", null, 400),
                ("CCPSearch", "CCP_TEST", 500),
                ("RMCCPSearch", "Not CCP_SUCCESS And CCP_TEST", 600),
                ("ValidateProductID", null, 700),
                ("CostInitialize", null, 800),
                ("ResolveSource", "Not Installed", 850),
                ("FileCost", null, 900),
                ("CostFinalize", null, 1000),
                ("MigrateFeatureStates", null, 1010),
                ("SetODBCFolders", null, 1200),
                ("InstallValidate", null, 1400),
                ("RemoveExistingProducts", null, 1410),
                ("InstallInitialize", null, 1501),
                ("AllocateRegistrySpace", "NOT Installed", 1550),
                ("ProcessComponents", null, 1600),
                ("UnpublishComponents", null, 1700),
                ("UnpublishFeatures", null, 1800),
                ("StopServices", "VersionNT", 1900),
                ("DeleteServices", "VersionNT", 2000),
                ("UnregisterComPlus", null, 2100),
                ("SelfUnregModules", null, 2200),
                ("UnregisterTypeLibraries", null, 2300),
                ("RemoveODBC", null, 2400),
                ("RemoveRegistryValues", null, 2600),
                ("UnregisterFonts", null, 2700),
                ("RemoveShortcuts", null, 3200),
                ("RemoveFiles", null, 3500),
                ("RemoveFolders", null, 3600),
                ("CreateFolders", null, 3700),
                ("MoveFiles", null, 3800),
                ("InstallFiles", null, 4000),
                ("PatchFiles", null, 4090),
                ("DuplicateFiles", null, 4210),
                ("BindImage", null, 4300),
                ("CreateShortcuts", null, 4500),
                ("RegisterClassInfo", null, 4600),
                ("RegisterExtensionInfo", null, 4700),
                ("RegisterProgIdInfo", null, 4800),
                ("RegisterMIMEInfo", null, 4900),
                ("WriteRegistryValues", null, 5000),
                ("WriteIniValues", null, 5100),
                ("WriteEnvironmentStrings", null, 5200),
                ("RegisterFonts", null, 5300),
                ("InstallODBC", null, 5400),
                ("RegisterTypeLibraries", null, 5500),
                ("SelfRegModules", null, 5600),
                ("RegisterComPlus", null, 5700),
                ("InstallServices", "VersionNT", 5800),
                ("MsiConfigureServices", "VersionMsi >= \"5.00\"", 5850),
                ("StartServices", "VersionNT", 5900),
                ("RegisterUser", null, 6000),
                ("RegisterProduct", null, 6100),
                ("PublishComponents", null, 6200),
                ("MsiPublishAssemblies", null, 6250),
                ("PublishFeatures", null, 6300),
                ("PublishProduct", null, 6400),
                ("InstallFinalize", null, 6600)
            };

            // Each row goes through InsertRow, so the InstallExecuteSequence table must already be
            // registered with exactly three columns in the order action, condition, sequence.
            // Otherwise the first insert throws. A null condition is left as a null field.
            foreach (var (action, condition, seq) in executeSequences)
            {
                InsertRow("InstallExecuteSequence", action, condition, seq);
            }

            // InstallUISequence
            var uiSequences = new (string Action, string? Condition, int Seq)[]
            {
                ("ValidateProductID", null, 700),
                ("CostInitialize", null, 800),
                ("FileCost", null, 900),
                ("CostFinalize", null, 1000),
                ("ProgressDlg", null, 1281),
                ("ExecuteAction", null, 1300)
            };

            // Same requirement for InstallUISequence: it must be registered through CreateTable
            // first with three columns.
            foreach (var (action, condition, seq) in uiSequences)
            {
                InsertRow("InstallUISequence", action, condition, seq);
            }

            // AdminExecuteSequence
            var adminSequences = new (string Action, string? Condition, int Seq)[]
            {
                ("CostInitialize", null, 800),
                ("FileCost", null, 900),
                ("CostFinalize", null, 1000),
                ("InstallValidate", null, 1400),
                ("InstallInitialize", null, 1500),
                ("InstallFiles", null, 4000),
                ("InstallAdminPackage", null, 3900),
                ("InstallFinalize", null, 6600)
            };

            // The rows are inserted in array order, and that includes InstallAdminPackage at 3900
            // after InstallFiles at 4000. AdminExecuteSequence must already be registered with
            // three columns.
            foreach (var (action, condition, seq) in adminSequences)
            {
                InsertRow("AdminExecuteSequence", action, condition, seq);
            }

            // AdminUISequence
            var adminUiSequences = new (string Action, string? Condition, int Seq)[]
            {
                ("CostInitialize", null, 800),
                ("FileCost", null, 900),
                ("CostFinalize", null, 1000),
                ("ProgressDlg", null, 1281),
                ("ExecuteAction", null, 1300)
            };

            // Last of the four tables. Because each insert is separate, a failure partway leaves
            // earlier rows in place until the database is committed or discarded.
            foreach (var (action, condition, seq) in adminUiSequences)
            {
                InsertRow("AdminUISequence", action, condition, seq);
            }
        }

        /// <summary>
        /// Writes summary information stream properties.
        /// </summary>
        public void WriteSummaryInfo(string title = "My First Installer", bool isX64 = false, bool requireElevation = false)
        {
            // Starts at zero so the finally block closes the summary handle only if it was
            // actually obtained.
            nint summaryHandle = IntPtr.Zero;
            try
            {
                // Open the summary info stream for writing with up to 20 property updates
                uint result = Msi.MsiGetSummaryInformation(_databaseHandle, null, 20, out summaryHandle);
                if (result != Msi.ERROR_SUCCESS) 
                    throw new Exception($"Failed to get SummaryInfo handle: {result}");

                // Only the platform token before the semicolon changes with isX64; the part after
                // it is the same in both cases.
                string templatePlatform = isX64 ? "x64;1033" : "Intel;1033";

                SetSummaryProperty(summaryHandle, Msi.PID_TEMPLATE, templatePlatform);
                
                // Package Code GUID (PID_REVNUMBER) - Must be fresh each build
                string packageCode = Guid.NewGuid().ToString("B").ToUpper();
                // The "B" format gives a braced GUID, which is then upper-cased. A new code is
                // generated on every call, so each written package gets a distinct value.
                SetSummaryProperty(summaryHandle, Msi.PID_REVNUMBER, packageCode);

                // Minimum Windows Installer version (page count property) 500 = v5.00
                SetSummaryProperty(summaryHandle, 14, 500);

                SetSummaryProperty(summaryHandle, Msi.PID_TITLE, title);

                // Word count: 2 = compressed, 8 = elevated privileges not required
                int wordCount = 2;
                // Example: with requireElevation false the value is 2 | 8 = 10; with true it stays
                // 2.
                if (!requireElevation)
                {
                    wordCount |= 8;
                }
                SetSummaryProperty(summaryHandle, 15, wordCount);

                // Persisting writes the set properties into the database's summary stream; the
                // database still needs Commit for them to reach the file.
                result = Msi.MsiSummaryInfoPersist(summaryHandle);
                if (result != Msi.ERROR_SUCCESS) throw new Exception("Failed to persist SummaryInfo");
            }
            finally
            {
                // Runs on both success and failure, so a throw from any property set does not leak
                // the summary handle.
                if (summaryHandle != IntPtr.Zero) Msi.MsiCloseHandle(summaryHandle);
            }
        }

        /// <summary>
        /// Dispatches on the boxed value's runtime type: strings go as VT_LPSTR with the integer
        /// argument 0, and ints go as VT_I4 with no string. The file-time argument is always zero.
        /// </summary>
        private static void SetSummaryProperty(nint hSummary, uint propertyId, object value)
        {
            // Any other type, such as a long or a bool, throws ArgumentException before any native
            // call is made.
            uint result = value switch
            {
                string s => Msi.MsiSummaryInfoSetProperty(hSummary, propertyId, Msi.VT_LPSTR, 0, IntPtr.Zero, s),
                int i => Msi.MsiSummaryInfoSetProperty(hSummary, propertyId, Msi.VT_I4, i, IntPtr.Zero, null),
                _ => throw new ArgumentException($"Unsupported type for SummaryInfo property {propertyId}")
            };
            // Thrown for a native failure, as distinct from the ArgumentException thrown above for
            // an unsupported type.
            if (result != Msi.ERROR_SUCCESS) throw new Exception($"Failed to set Summary Property {propertyId}: {result}");
        }

        /// <summary>
        /// Embeds a binary stream (e.g., a CAB) into the MSI's internal _Streams table.
        /// </summary>
        public void EmbedStream(string streamName, string filePath)
        {
            // Checked up front so a missing file gives a clear FileNotFoundException instead of a
            // native error code from the stream binding.
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Stream source file not found: " + filePath);

            // Open view on _Streams
            string sql = $"INSERT INTO `_Streams` (`Name`, `Data`) VALUES (?, ?)";
            // The _Streams table is not registered through CreateTable, so this method builds its
            // own view rather than using InsertRow.
            uint result = Msi.MsiDatabaseOpenView(_databaseHandle, sql, out var viewHandle);
            if (result != Msi.ERROR_SUCCESS) throw new Exception($"Open View failed for _Streams insert: {result}");

            using (new MsiHandle(viewHandle))
            {
                var record = Msi.MsiCreateRecord(2);
                if (record == IntPtr.Zero) throw new Exception("Create Record failed for _Streams insert");

                using (new MsiHandle(record))
                {
                    // Field 1 is the stream name and becomes the key in _Streams; field 2 below
                    // holds the file contents.
                    result = Msi.MsiRecordSetString(record, 1, streamName);
                    if (result != Msi.ERROR_SUCCESS) throw new Exception($"Failed to set stream name: {result}");

                    // Set the stream from file path — the equivalent of a prepared INSERT parameter
                    result = Msi.MsiRecordSetStream(record, 2, filePath);
                    if (result != Msi.ERROR_SUCCESS) throw new Exception($"MsiRecordSetStream failed for '{streamName}': {result}");

                    // Execute with the stream bound
                    result = Msi.MsiViewExecute(viewHandle, record);
                    if (result != Msi.ERROR_SUCCESS)
                        throw new Exception($"Failed to embed stream '{streamName}': {result}");
                }
            }
        }

        /// <summary>
        /// Commits pending writes to the database.
        /// </summary>
        public void Commit()
        {
            // Does nothing before Create or after Dispose, instead of passing a zero handle to the
            // native call.
            if (_databaseHandle == IntPtr.Zero) return;
            // Writes made since the database was opened are saved only by this call; closing the
            // handle without it discards them.
            uint result = Msi.MsiDatabaseCommit(_databaseHandle);
            if (result != Msi.ERROR_SUCCESS)
                throw new Exception($"Database Commit failed: {result}");
        }

        /// <summary>
        /// Returns true if a table with the given name has been defined.
        /// </summary>
        public bool HasTable(string tableName) => _tableColumns.ContainsKey(tableName);

        /// <summary>
        /// Returns the number of columns for a named table.
        /// </summary>
        public int GetColumnCount(string tableName) => _tableColumns.TryGetValue(tableName, out var cols) ? cols.Length : 0;

        /// <summary>
        /// Disposes the database and releases all handles.
        /// </summary>
        public void Dispose()
        {
            // Calls the shared cleanup and then suppresses the finalizer, since the handle is
            // already closed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The database handle is closed whether disposing is true or false, so the finalizer path
        /// releases it too. The table registry is not cleared.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (_databaseHandle != IntPtr.Zero)
                {
                    Msi.MsiCloseHandle(_databaseHandle);
                    _databaseHandle = IntPtr.Zero;
                }
                _isDisposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, and closes the database handle without
        /// committing.
        /// </summary>
        ~MsiDatabase() => Dispose(false);
    }
}
