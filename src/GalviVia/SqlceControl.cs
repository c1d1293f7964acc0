/*
 * Keeps audio-tuning settings and related records in an encrypted SQL Server Compact database file
 * under the common application-data folder. Initialize must be called first: on first use it
 * creates and seeds the file, then it opens the single connection that the query methods share,
 * and Close or Dispose releases it. Most lookups start from the TUNINGDATALIST row with id 0,
 * which names the current device, profile, operating mode and dap_ver. From there the device's
 * tuning name is found in DEVICEDATA, and values are read from or written to TUNINGDATA,
 * ENDPOINT_TYPE or PROFILEDATA. Array settings are stored as raw bytes and unpacked with
 * GetArrayFromDB. APOLIST, PERIPHERALS and ACCESSRULES hold notification registrations with
 * visualization data, peripheral records and access flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlServerCe;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.Threading;

namespace GalviVia
{
    /// <summary>
    /// Wraps one SqlCeConnection (conn). Constructing the object doesn't open it, so Initialize
    /// must run before any query method. After Close or Dispose, conn is null and the query methods
    /// can no longer use it.
    /// </summary>
    [ComVisible(false)]
    public class SqlceControl : IDisposable
    {
        const string dbName = "DAX2.sdf";
        /// <summary>
        /// Full path of the database file, for example C:\ProgramData\Fentetia\DAX2\DAX2.sdf when
        /// the common application-data folder is C:\ProgramData. It is computed once per process
        /// and is static, so every instance opens the same file.
        /// </summary>
        static string dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Fentetia\DAX2\" + dbName);
        /// <summary>
        /// The working connection. CreateDB sets it during first-time setup and disposes it, OpenDB
        /// then replaces it, and Dispose(true) clears it. Every query method creates its commands
        /// from it.
        /// </summary>
        SqlCeConnection conn;

        /// <summary>
        /// Creates the database if it does not exist and opens it.
        /// </summary>
        public void Initialize(bool readOnly = false)
        {
			// First use is detected only by the file being absent. An existing file is opened as
			// it is, and its tables are neither created nor seeded again.
			if (!File.Exists(dbPath))
			{
				// Create the DB
				Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
				// CreateDB builds and seeds the tables over its own connection and disposes that
				// connection before returning, so OpenDB below still has to open the working one.
				CreateDB();

				// File permissions are changed only on the Win32NT platform; elsewhere the new
				// file keeps the permissions it was created with. Modify lets any authenticated
				// account write to the shared file, not just the account that created it.
				if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				{
					//Give the Authenticated Users read and write access to the newly create DB.
					FileSecurity fSecurity = File.GetAccessControl(dbPath);

					// Add the FileSystemAccessRule to the security settings. 
					fSecurity.AddAccessRule(new FileSystemAccessRule("Authenticated Users",
						FileSystemRights.Modify,
						AccessControlType.Allow));

					//Apply the modified security settings back to the file.
					File.SetAccessControl(dbPath, fSecurity);
				}
			}
			// Runs on both paths, so a first-run call and a call on an existing file both end with
			// conn open. readOnly chooses the read-only connection string in OpenDB.
			OpenDB(readOnly);
		}

        /// <summary>
        /// Closes the database connection.
        /// </summary>
        public  void Close()
        {
            // Close and Dispose do the same thing; after either one, conn is null.
            this.Dispose();
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~SqlceControl()
        {
            // Passes false, so the finalizer never touches conn; the connection is released only
            // through Close or Dispose.
            Dispose(false);
        }

        /// <summary>
        /// Dispose method.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // conn is set to null after disposal, so a second Dispose or Close finds nothing to
            // release and doesn't dispose the connection twice.
            if (disposing && conn != null)
            {
                conn.Dispose();
                conn = null;
            }
            if (disposing)
            {
                // Suppressing finalization stops the finalizer from running for an object that has
                // already been disposed explicitly.
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Public dispose method.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Get the Enable/Disable state of Fentetia.
        /// </summary>
        /// <param name="endpointId">The endpoint form the enabled state should be read.</param>
        /// <returns>True if Fentetia is enabled, false otherwise.</returns>
        public bool GetFentetiaEnabled(int endpointId)
        {
            // Starts as enabled. With no row 0, or with any active profile other than "off"
            // (profile number 6 in getProfileid), the result stays true.
            bool value = true;
            using (var cmd = conn.CreateCommand())
            {
                // The profile is read from the TUNINGDATALIST row with id 0.
                cmd.CommandText = @"SELECT Profile_id From TUNINGDATALIST where id = @id";
                cmd.Parameters.AddWithValue("@id", 0);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    if (6 == getProfileid(rdr.GetString(0)))
                    {
                        value = false;
                    }
                }
                rdr.Close();
            }
            return value;
        }

        /// <summary>
        /// Set the Enable/Disable state of Fentetia.
        /// </summary>
        /// <param name="endpointId">The endpoint form the enabled state should be set.</param>
        /// <param name="enabled">The enable state to set to.</param>
        public void SetFentetiaEnabled(int endpointId, bool enabled)
        {
            // Turning on does anything only while the active profile is "off" (6); it then
            // restores PreviousProfile_id. Example: with "music" active, SetFentetiaEnabled(x,
            // false) stores Profile_id "off" and PreviousProfile_id "music". A later
            // SetFentetiaEnabled(x, true) reads "music", getProfileid gives 1, and
            // SetActiveProfile(0, 1) makes "music" active again with "off" as its previous
            // profile.
            if (enabled && 6 == GetActiveProfile(0))
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT PreviousProfile_id From TUNINGDATALIST where id = @id";
                    cmd.Parameters.AddWithValue("@id", 0);
                    SqlCeDataReader rdr = cmd.ExecuteReader();
                    if (rdr.Read())
                    {
                        // If PreviousProfile_id isn't one of the seven known names, getProfileid
                        // yields -1 and SetActiveProfile falls back to "movie".
                        SetActiveProfile(0, getProfileid(rdr.GetString(0)));
                    }
                    rdr.Close();
                }
            }
            else if (!enabled && 6 != GetActiveProfile(0))
            {
                // Switching off happens only when the profile isn't already off. This keeps
                // PreviousProfile_id pointing at the last real profile; a second switch-off would
                // otherwise overwrite it with "off".
                SetActiveProfile(0, 6);
            }
        }

        #region Get/Set Methods
        // This function return the operation_mode_name from operation mode id.
        public string getOperatingModeFromMode(int mode)
        {
            // Maps a DEVICEMODE id to its name; with the seeded rows, 0 is Laptop, 1 is Stand, 2
            // is Tent and 3 is Tablet. Returns null when no row has that id.
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"select Operation_Mode_Name from DEVICEMODE where id = @mode";
                cmd.Parameters.AddWithValue("@mode", mode);
                using (SqlCeDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        return rdr.GetString(0);
                    }
                    return null;
                }
            }
        }

        // These functions return the value assigned for the given propVal.
        public int getFromTuningData(string propVal)
        {
            // These defaults stand when row 0 of TUNINGDATALIST or the device's DEVICEDATA row is
            // missing. For example, with no DEVICEDATA row for the current device, the TUNINGDATA
            // lookup uses the name "Speaker".
            string eID = "internal_speaker";
            string tuningName = "Speaker";
            string dapVer = "dsp";
            int mode = 0;
            using (var cmd = conn.CreateCommand())
            {
                // Step one: the current device id, mode and dap_ver come from TUNINGDATALIST row
                // 0.
                cmd.CommandText = @"SELECT Device_id,Profile_id,mode,dap_ver From TUNINGDATALIST where id = @id";
                cmd.Parameters.AddWithValue("@id", 0);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    eID = rdr.GetString(0);
                    string profileId = rdr.GetString(1);
                    mode = rdr.GetInt32(2);
                    dapVer = rdr.GetString(3);
                }
                rdr.Close();
                // Step two: the device's tuning_name picks which TUNINGDATA rows apply. The @id
                // parameter from step one stays in cmd.Parameters; each step only adds parameters,
                // and later queries reuse earlier ones.
                cmd.CommandText = @"SELECT Endpoint_port, tuning_name from DEVICEDATA where id = @Device_id";
                cmd.Parameters.AddWithValue("@Device_id", eID);
                rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    string endpointPort = rdr.GetString(0);
                    tuningName = rdr.GetString(1);
                }
                rdr.Close();
                string query = "SELECT * from TUNINGDATA where name = @tuneId and dap_ver = @dapVer";
                // Only the built-in speaker's tuning is split by operating mode. For it, mode is
                // turned into a DEVICEMODE name (0 becomes "Laptop" with the seeded rows) and used
                // as an extra filter. Other devices match on name and dap_ver alone.
                if (eID == "internal_speaker") // internal spekaers.
                {
                    query += " and operating_mode = @mode";
                    cmd.Parameters.AddWithValue("@mode", getOperatingModeFromMode(mode));
                }
                cmd.Parameters.AddWithValue("@tuneId", tuningName);
                cmd.Parameters.AddWithValue("@dapVer", dapVer);
                cmd.CommandText = query;
                // SELECT * lets propVal name any TUNINGDATA column. Only the first matching row is
                // read.
                using (rdr = cmd.ExecuteReader())
                {
                    try { 
                        // GetOrdinal throws for a column name the table doesn't have. The catch
                        // turns that into -1, the same as a missing row or a NULL value, so a
                        // stored -1 looks identical to the caller.
                        int ordinal = rdr.GetOrdinal(propVal);
                        if (rdr.Read() && !rdr.IsDBNull(ordinal)){
                            return rdr.GetInt32(ordinal);
                        }
                    }
                    catch(Exception ex) { }
                }
            }
            return -1;
        }

        // These functions return the value assigned for the given propVal.
        public int setIntoTuningData(string propVal, int? value)
        {
            // Finds the device, tuning name, dap_ver and operating mode exactly as
            // getFromTuningData does before writing.
            string eID = "internal_speaker";
            string tuningName = "Speaker";
            string dapVer = "dsp";
            int mode = 0;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT Device_id,Profile_id,mode,dap_ver From TUNINGDATALIST where id = @id";
                cmd.Parameters.AddWithValue("@id", 0);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    eID = rdr.GetString(0);
                    string profileId = rdr.GetString(1);
                    mode = rdr.GetInt32(2);
                    dapVer = rdr.GetString(3);
                }
                rdr.Close();
                cmd.CommandText = @"SELECT Endpoint_port, tuning_name from DEVICEDATA where id = @Device_id";
                cmd.Parameters.AddWithValue("@Device_id", eID);
                rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    string endpointPort = rdr.GetString(0);
                    tuningName = rdr.GetString(1);
                }
                rdr.Close();
                string query = "SELECT * from TUNINGDATA where name = @tuneId and dap_ver = @dapVer";
                if (eID == "internal_speaker") // internal spekaers.
                {
                    query += " and operating_mode = @mode";
                    cmd.Parameters.AddWithValue("@mode", getOperatingModeFromMode(mode));
                }
                cmd.Parameters.AddWithValue("@tuneId", tuningName);
                cmd.Parameters.AddWithValue("@dapVer", dapVer);
                cmd.CommandText = query;
                // Unlike the getter, this updates every matching row, not just the first. For a
                // device other than internal_speaker, that means the rows for all operating modes
                // with that name and dap_ver. A null value stores SQL NULL, which the getter then
                // reports as -1.
                using (SqlCeResultSet rs = cmd.ExecuteResultSet(ResultSetOptions.Updatable))
                {
                    // An unknown column name isn't caught here, so the exception from GetOrdinal
                    // reaches the caller and nothing is written.
                    int ordinal = rs.GetOrdinal(propVal);
                    while (rs.Read())
                    {
                        rs.SetSqlInt32(ordinal, value == null?System.Data.SqlTypes.SqlInt32.Null:new System.Data.SqlTypes.SqlInt32((int)value));
                        rs.Update();
                    }
                }
                // -1 is returned whether or not any row was updated.
                return -1;
            }
        }

        // These functions return the value assigned for the given propVal.
        public int getFromEndpoint_type(string propVal)
        {
            // tuningName here holds the active profile name (Profile_id), which forms the
            // ENDPOINT_TYPE key below.
            string eID = "internal_speaker";
            string tuningName = "movie";
            string eptId = "movie_speaker";
            string tuningid = "Speaker";
            string dapver = "dsp";
            SqlCeDataReader rdr;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT Device_id,Profile_id,dap_ver From TUNINGDATALIST where id = @id";
                cmd.Parameters.AddWithValue("@id", 0);
                rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    eID = rdr.GetString(0);
                    tuningName = rdr.GetString(1);
                    dapver = rdr.GetString(2);
                }
                rdr.Close();
                cmd.CommandText = @"SELECT Endpoint_port, tuning_name from DEVICEDATA where id = @Device_id";
                cmd.Parameters.AddWithValue("@Device_id", eID);
                rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    string endpointPort = rdr.GetString(0);
                    tuningid = rdr.GetString(1);
                }
                rdr.Close();
                // This query only checks that a TUNINGDATA row exists for the tuning name and
                // dap_ver, with no operating_mode filter. If one does, eptId becomes
                // "<profile>_speaker" ("music" gives "music_speaker"); otherwise it stays
                // "movie_speaker".
                cmd.CommandText = @"SELECT endpoint_type from TUNINGDATA where name = @tuneId and dap_ver = @dapVer";
                cmd.Parameters.AddWithValue("@tuneId", tuningid);
                cmd.Parameters.AddWithValue("@dapVer", dapver);
                rdr = cmd.ExecuteReader();

                if (rdr.Read())
                {
                    eptId = tuningName + "_speaker";
                }

                rdr.Close();
                // The key matches the "<profile>_speaker" rows that CreateDB seeds in
                // ENDPOINT_TYPE. @dapVer is still bound from the TUNINGDATA query.
                cmd.CommandText = @"SELECT * from ENDPOINT_TYPE where Endpoint_type_ID = @eptID and dap_ver = @dapVer";
                cmd.Parameters.AddWithValue("@eptId", eptId);
                using (rdr = cmd.ExecuteReader())
                {
                    try{
                        // ENDPOINT_TYPE stores this setting under
                        // intermediate_profile_partial_virtualizer_enable, so the name is prefixed
                        // before the column lookup. Every other name must match a column exactly
                        // as given.
                        if (propVal == "partial_virtualizer_enable")
                        {
                            propVal = "intermediate_profile_" + propVal;
                        }
                        int ordinal = rdr.GetOrdinal(propVal);
                        if (rdr.Read() && !rdr.IsDBNull(ordinal)){
                            return rdr.GetInt32(ordinal);
                        }
                    }
                    catch(Exception ex) { }
                }
            }
            return -1;
        }
        // These functions return the value assigned for the given propVal.
        public int setIntoEndpoint_type(string propVal, int? value)
        {
            // Finds the ENDPOINT_TYPE key exactly as getFromEndpoint_type does, then writes
            // propVal into the matching rows.
            string eID = "internal_speaker";
            string tuningName = "movie";
            string eptId = "movie_speaker";
            string tuningid = "Speaker";
            string dapver = "dsp";
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT Device_id,Profile_id,dap_ver From TUNINGDATALIST where id = @id";
                cmd.Parameters.AddWithValue("@id", 0);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    eID = rdr.GetString(0);
                    tuningName = rdr.GetString(1);
                    dapver = rdr.GetString(2);
                }
                rdr.Close();
                cmd.CommandText = @"SELECT Endpoint_port, tuning_name from DEVICEDATA where id = @Device_id";
                cmd.Parameters.AddWithValue("@Device_id", eID);
                rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    string endpointPort = rdr.GetString(0);
                    tuningid = rdr.GetString(1);
                }
                rdr.Close();
                cmd.CommandText = @"SELECT endpoint_type from TUNINGDATA where name = @tuneId and dap_ver = @dapVer";
                cmd.Parameters.AddWithValue("@tuneId", tuningid);
                cmd.Parameters.AddWithValue("@dapVer", dapver);
                rdr = cmd.ExecuteReader();

                if (rdr.Read())
                {
                    eptId = tuningName + "_speaker";
                }

                rdr.Close();
                cmd.CommandText = @"SELECT * from ENDPOINT_TYPE where Endpoint_type_ID = @eptID and dap_ver = @dapVer";
                cmd.Parameters.AddWithValue("@eptId", eptId);
                // Every row with that Endpoint_type_ID and dap_ver receives the value, or SQL NULL
                // when value is null. An unknown column makes GetOrdinal throw to the caller.
                using (SqlCeResultSet rs = cmd.ExecuteResultSet(ResultSetOptions.Updatable))
                {
                    if (propVal == "partial_virtualizer_enable")
                    {
                        propVal = "intermediate_profile_" + propVal;
                    }
                    int ordinal = rs.GetOrdinal(propVal);
                    while (rs.Read())
                    {
                        rs.SetSqlInt32(ordinal, value == null ? System.Data.SqlTypes.SqlInt32.Null : new System.Data.SqlTypes.SqlInt32((int)value));
                        rs.Update();
                    }
                }
                return -1;
            }
        }
        // These functions return the value assigned for the given propVal.
        public int getFromProfileData(string propVal)
        {
            // eID here holds a profile name and defaults to "movie"; PROFILEDATA rows are keyed by
            // profile name and dap_ver.
            string eID = "movie";
            string dapVer = "dsp";
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT Device_id,Profile_id,dap_ver From TUNINGDATALIST where id = @id";
                cmd.Parameters.AddWithValue("@id", 0);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    string deviceId = rdr.GetString(0);
                    eID = rdr.GetString(1);
                    dapVer = rdr.GetString(2);
                }
                rdr.Close();
                // Reads propVal from the active profile's PROFILEDATA row. An unknown column, a
                // missing row or a NULL value gives -1.
                cmd.CommandText = @"SELECT * from PROFILEDATA where id = @Profile_id and dap_ver = @dapVer";
                cmd.Parameters.AddWithValue("@Profile_id", eID);
                cmd.Parameters.AddWithValue("@dapVer", dapVer);
                using (rdr = cmd.ExecuteReader())
                {
                    try{
                        int ordinal = rdr.GetOrdinal(propVal);
                        if (rdr.Read() && !rdr.IsDBNull(ordinal)){
                            return rdr.GetInt32(ordinal);
                        }
                    }
                    catch(Exception ex) { }
                }
            }
            return -1;
        }
        // These functions return the value assigned for the given propVal.
        public int setIntoProfileData(string propVal, int? value)
        {
            // Writes propVal into every PROFILEDATA row for the active profile and dap_ver. null
            // stores SQL NULL, and an unknown column throws from GetOrdinal.
            string eID = "movie";
            string dapVer = "dsp";
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT Device_id,Profile_id,dap_ver From TUNINGDATALIST where id = @id";
                cmd.Parameters.AddWithValue("@id", 0);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    string deviceId = rdr.GetString(0);
                    eID = rdr.GetString(1);
                    dapVer = rdr.GetString(2);
                }
                rdr.Close();
                cmd.CommandText = @"SELECT * from PROFILEDATA where id = @Profile_id and dap_ver = @dapVer";
                cmd.Parameters.AddWithValue("@Profile_id", eID);
                cmd.Parameters.AddWithValue("@dapVer", dapVer);
                using (SqlCeResultSet rs = cmd.ExecuteResultSet(ResultSetOptions.Updatable))
                {
                    int ordinal = rs.GetOrdinal(propVal);
                    while (rs.Read())
                    {
                        rs.SetSqlInt32(ordinal, value == null ? System.Data.SqlTypes.SqlInt32.Null : new System.Data.SqlTypes.SqlInt32((int)value));
                        rs.Update();
                    }
                }
            }
            return -1;
        }
        // These functions return the value assigned for the given propVal.
        public int getFromIntermediate(string propVal)
        {
            // Combines two enable flags: one from the device tuning (TUNINGDATA) and one from the
            // active profile (PROFILEDATA).
            string eID = "internal_speaker";
            string tuningName = "movie";
            string tuningid = "Speaker";
            int mode = 0;
            string dapVer = "dsp";
            // Starts at 0. So if the tuning column is missing or NULL but the profile column
            // exists, the result is 0 (0 AND anything) rather than -1.
            int tuningFlag = 0;
            SqlCeDataReader rdr;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT Device_id,Profile_id,mode,dap_ver From TUNINGDATALIST where id = @id";
                cmd.Parameters.AddWithValue("@id", 0);
                rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    eID = rdr.GetString(0);
                    tuningName = rdr.GetString(1);
                    mode = rdr.GetInt32(2);
                    dapVer = rdr.GetString(3);
                }
                rdr.Close();
                cmd.CommandText = @"SELECT Endpoint_port, tuning_name from DEVICEDATA where id = @Device_id";
                cmd.Parameters.AddWithValue("@Device_id", eID);
                rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    string endpointPort = rdr.GetString(0);
                    tuningid = rdr.GetString(1);
                }
                rdr.Close();
                string query = "SELECT * from TUNINGDATA where name = @tuneId and dap_ver = @dapVer";
                if (eID == "internal_speaker") // internal spekaers.
                {
                    query += " and operating_mode = @mode";
                    cmd.Parameters.AddWithValue("@mode", getOperatingModeFromMode(mode));
                }
                cmd.Parameters.AddWithValue("@tuneId", tuningid);
                cmd.Parameters.AddWithValue("@dapVer", dapVer);
                cmd.CommandText = query;
                using (rdr = cmd.ExecuteReader())
                {
                    try{
                        // propVal is a bare feature name; for example, "bass_enhancer_enable"
                        // reads intermediate_tuning_bass_enhancer_enable here.
                        int ordinal = rdr.GetOrdinal("intermediate_tuning_"+propVal);
                        if (rdr.Read() && !rdr.IsDBNull(ordinal)){
                            tuningFlag = rdr.GetInt32(ordinal);
                        }
                    }
                    catch(Exception ex) { }
                }

                // The command is reused with its parameters. Only @Profile_id is added; @dapVer
                // from the tuning query still applies.
                cmd.CommandText = @"select * from PROFILEDATA where id = @Profile_id and dap_ver = @dapVer";
                cmd.Parameters.AddWithValue("@Profile_id", tuningName);
                using (rdr = cmd.ExecuteReader())
                {
                    try{
                        int ordinal = rdr.GetOrdinal("intermediate_profile_" + propVal);
                        if (rdr.Read() && !rdr.IsDBNull(ordinal)){
                            // Bitwise AND: tuning 1 with profile 1 gives 1, and tuning 1 with
                            // profile 0 gives 0, so a feature is on only when both sides enable
                            // it. -1 comes back only when the profile column or row is missing or
                            // NULL.
                            return tuningFlag & rdr.GetInt32(ordinal);
                        }
                    }
                    catch(Exception ex) { }
                }
            }
            return -1;
        }

        // These functions return the value assigned for the given propVal.
        public int setIntoIntermediate(string propVal, int? value)
        {
            string eID = "internal_speaker";
            string tuningName = "movie";
            string tuningid = "Speaker";
            string dapVer = "dsp";
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT Device_id,Profile_id,mode, dap_ver From TUNINGDATALIST where id = @id";
                cmd.Parameters.AddWithValue("@id", 0);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    eID = rdr.GetString(0);
                    tuningName = rdr.GetString(1);
                    int mode = rdr.GetInt32(2);
                    dapVer = rdr.GetString(3);
                }
                rdr.Close();
                cmd.CommandText = @"SELECT Endpoint_port, tuning_name from DEVICEDATA where id = @Device_id";
                cmd.Parameters.AddWithValue("@Device_id", eID);
                rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    string endpointPort = rdr.GetString(0);
                    tuningid = rdr.GetString(1);
                }
                rdr.Close();
                // Only intermediate_profile_<propVal> in the active profile's PROFILEDATA rows is
                // written; the TUNINGDATA flag keeps its value. A later getFromIntermediate
                // therefore returns that flag ANDed with the new value.
                cmd.Parameters.AddWithValue("@dapVer", dapVer);
                //INTERMEDIATE TUNING have not cheched here
                cmd.CommandText = @"select * from PROFILEDATA where id = @Profile_id and dap_ver = @dapVer";
                cmd.Parameters.AddWithValue("@Profile_id", tuningName);
                using (SqlCeResultSet rs = cmd.ExecuteResultSet(ResultSetOptions.Updatable))
                {
                    // For example, propVal "volume_modeler_enable" writes
                    // intermediate_profile_volume_modeler_enable. A name with no such column
                    // throws from GetOrdinal.
                    int ordinal = rs.GetOrdinal("intermediate_profile_" + propVal);
                    while (rs.Read())
                    {
                        rs.SetSqlInt32(ordinal, value == null ? System.Data.SqlTypes.SqlInt32.Null : new System.Data.SqlTypes.SqlInt32((int)value));
                        rs.Update();
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Sends a setting name to the table that holds it: TUNINGDATA for device tuning values,
        /// ENDPOINT_TYPE for per-profile speaker values, PROFILEDATA for profile values, and the
        /// intermediate flag pair for any other name. Names are matched exactly and
        /// case-sensitively, so a misspelled name falls through to getFromIntermediate and yields
        /// -1.
        /// </summary>
        public int? GetCurrentTuningInt(int endpoint, string propVal)
        {
            switch (propVal)
            {
                case "bass_enhancer_cutoff_frequency":
                case "bass_enhancer_width":
                case "bass_extraction_cutoff_frequency":
                case "height_filter_mode":
                case "regulator_overdrive":
                case "regulator_timbre_preservation":
                case "regulator_relaxation_amount":
                case "virtual_bass_overall_gain":
                case "virtual_bass_slope_gain":
                case "virtual_bass_mix_freqs_low":
                case "virtual_bass_mix_freqs_high":
                case "virtual_bass_src_freqs_low":
                case "virtual_bass_src_freqs_high":
                case "virtual_bass_subgains_num":
                case "virtual_bass_subgains_harmonic_2":
                case "virtual_bass_subgains_harmonic_3":
                case "virtual_bass_subgains_harmonic_4":
                case "virtualizer_speaker_angle":
                case "virtualizer_speaker_start_freq":
                case "virtualizer_front_speaker_angle":
                case "virtualizer_height_speaker_angle":
                case "virtualizer_surround_speaker_angle":
                case "volume_modeler_calibration":
                    return getFromTuningData(propVal);

                case "calibration_boost":
                case "dialog_enhancer_enable":
                case "dialog_enhancer_amount":
                case "dialog_enhancer_ducking":
                case "surround_boost":
                case "volmax_boost":
                case "volume_leveler_enable":
                case "volume_leveler_amount":
                case "partial_virtualizer_enable":
                    // partial_virtualizer_enable is listed here, so it reads the prefixed
                    // ENDPOINT_TYPE column rather than the TUNINGDATA/PROFILEDATA flag pair.
                    return getFromEndpoint_type(propVal);

                case "graphic_equalizer_enable":
                case "ieq_enable":
                case "ieq_amount":
                case "mi_dialog_enhancer_steering_enable":
                case "mi_dv_leveler_steering_enable":
                case "mi_ieq_steering_enable":
                case "mi_surround_compressor_steering_enable":
                case "virtualizer_headphone_reverb_gain":
                    return getFromProfileData(propVal);
            }
            // Any name not listed, such as "surround_decoder_enable", is treated as an
            // intermediate flag pair.
            return getFromIntermediate(propVal);
        }

        /// <summary>
        /// Must list the same names in the same groups as GetCurrentTuningInt. A name moved in one
        /// switch but not the other would be read from one table and written to another.
        /// </summary>
        public void SetCurrentTuningInt(int endpoint, string propVal, int? value)
        {
            switch (propVal)
            {
                case "bass_enhancer_cutoff_frequency":
                case "bass_enhancer_width":
                case "bass_extraction_cutoff_frequency":
                case "height_filter_mode":
                case "regulator_overdrive":
                case "regulator_timbre_preservation":
                case "regulator_relaxation_amount":
                case "virtual_bass_overall_gain":
                case "virtual_bass_slope_gain":
                case "virtual_bass_mix_freqs_low":
                case "virtual_bass_mix_freqs_high":
                case "virtual_bass_src_freqs_low":
                case "virtual_bass_src_freqs_high":
                case "virtual_bass_subgains_num":
                case "virtual_bass_subgains_harmonic_2":
                case "virtual_bass_subgains_harmonic_3":
                case "virtual_bass_subgains_harmonic_4":
                case "virtualizer_speaker_angle":
                case "virtualizer_speaker_start_freq":
                case "virtualizer_front_speaker_angle":
                case "virtualizer_height_speaker_angle":
                case "virtualizer_surround_speaker_angle":
                case "volume_modeler_calibration":
                    setIntoTuningData(propVal, value);
                    break;

                case "calibration_boost":
                case "dialog_enhancer_enable":
                case "dialog_enhancer_amount":
                case "dialog_enhancer_ducking":
                case "surround_boost":
                case "volmax_boost":
                case "volume_leveler_enable":
                case "volume_leveler_amount":
                case "partial_virtualizer_enable":
                    setIntoEndpoint_type(propVal, value);
                    break;

                case "graphic_equalizer_enable":
                case "ieq_enable":
                case "ieq_amount":
                case "mi_dialog_enhancer_steering_enable":
                case "mi_dv_leveler_steering_enable":
                case "mi_ieq_steering_enable":
                case "mi_surround_compressor_steering_enable":
                case "virtualizer_headphone_reverb_gain":
                    setIntoProfileData(propVal, value);
                    break;

                default:
                    // Unlisted names change only the profile-side flag; the tuning-side flag is
                    // left as it was.
                    setIntoIntermediate(propVal, value);
                    break;
            }
        }


        /// <summary>
        /// Fills dParam with every setting in three queries (TUNINGDATA, ENDPOINT_TYPE,
        /// PROFILEDATA), finding the device, profile, mode and dap_ver the same way as the
        /// single-value getters. Values are read by column position, so each SELECT list below must
        /// change together with its GetInt32 and GetArrayFromDB indices.
        /// </summary>
        public void GetTuningData(int id, ref DAPParameters dParam)
        {
            string eID = "internal_speaker";
            string tuningName = "movie";
            string eptId = "movie_speaker";
            string tuningid = "Speaker";
            int mode = 0;
            string dapVer = "dsp";
            int partial_virtualizer_enable = 0;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT Device_id,Profile_id,mode,dap_ver From TUNINGDATALIST where id = @id";
                cmd.Parameters.AddWithValue("@id", 0);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                // ir holds the tuning-side intermediate flags until the PROFILEDATA row is read;
                // there, each one is ANDed with its profile-side flag.
                intermediate_resolver ir = new intermediate_resolver();
                if (rdr.Read())
                {
                    eID = rdr.GetString(0);
                    tuningName = rdr.GetString(1);
                    mode = rdr.GetInt32(2);
                    dapVer = rdr.GetString(3);
                }
                rdr.Close();
                cmd.CommandText = @"SELECT Endpoint_port, tuning_name from DEVICEDATA where id = @Device_id";
                cmd.Parameters.AddWithValue("@Device_id", eID);
                rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    string endpointPort = rdr.GetString(0);
                    tuningid = rdr.GetString(1);
                }
                rdr.Close();
                // Column positions: 0 is endpoint_type, 1–23 the integer tuning values, 24 the
                // optimizer band frequencies, 25–32 the eight optimizer gain arrays, 33–36 the
                // regulator arrays, and 37–48 the intermediate_tuning flags.
                string query = @"SELECT endpoint_type, bass_enhancer_cutoff_frequency, bass_enhancer_width, bass_extraction_cutoff_frequency, height_filter_mode, regulator_overdrive, regulator_timbre_preservation, regulator_relaxation_amount, virtual_bass_overall_gain, virtual_bass_slope_gain, virtual_bass_mix_freqs_low, virtual_bass_mix_freqs_high, virtual_bass_src_freqs_low, virtual_bass_src_freqs_high, virtual_bass_subgains_num, virtual_bass_subgains_harmonic_2, virtual_bass_subgains_harmonic_3, virtual_bass_subgains_harmonic_4, virtualizer_speaker_angle, virtualizer_speaker_start_freq, virtualizer_front_speaker_angle, virtualizer_height_speaker_angle, virtualizer_surround_speaker_angle, volume_modeler_calibration, audio_optimizer_bands_Frequency, audio_optimizer_bands_Gain0, audio_optimizer_bands_Gain1, audio_optimizer_bands_Gain2, audio_optimizer_bands_Gain3, audio_optimizer_bands_Gain4, audio_optimizer_bands_Gain5, audio_optimizer_bands_Gain6, audio_optimizer_bands_Gain7, audio_regulator_frequency, audio_regulator_threshold_low, audio_regulator_threshold_high, audio_regulator_isolated_band, intermediate_tuning_audio_optimizer_enable, intermediate_tuning_bass_enhancer_enable, intermediate_tuning_bass_extraction_enable, intermediate_tuning_regulator_enable, intermediate_tuning_regulator_speaker_dist_enable, intermediate_tuning_surround_decoder_enable, intermediate_tuning_volume_modeler_enable, intermediate_tuning_partial_output_mode_channels, intermediate_tuning_partial_output_mode_mixmatrix, intermediate_tuning_partial_virtual_bass_enable, intermediate_tuning_partial_virtual_bass_mode, intermediate_tuning_partial_virtualizer_enable from TUNINGDATA where name = @tuneId and dap_ver = @dapVer";
                if (eID == "internal_speaker") // internal spekaers.
                {
                    query += " and operating_mode = @mode";
                    cmd.Parameters.AddWithValue("@mode", getOperatingModeFromMode(mode));
                }
                cmd.Parameters.AddWithValue("@tuneId", tuningid);
                cmd.Parameters.AddWithValue("@dapVer", dapVer);
                cmd.CommandText = query;
                rdr = cmd.ExecuteReader();
                // Without a matching TUNINGDATA row, nothing in this block runs: dParam keeps the
                // caller's values and eptId stays "movie_speaker".
                if (rdr.Read())
                {
                    eptId = tuningName + "_speaker";
                    // GetInt32 throws on a NULL column, so every integer column read here needs a
                    // value in the matching row. Convert.ToUInt32 also throws OverflowException
                    // for a negative stored value.
                    dParam.BassEnhancerCutoffFrequency = Convert.ToUInt32(rdr.GetInt32(1));
                    dParam.BassEnhancerWidth = rdr.GetInt32(2);
                    dParam.RegulatorOverdrive = rdr.GetInt32(5);
                    dParam.RegulatorTimbrePreservation = rdr.GetInt32(6);
                    dParam.RegulatorRelaxationAmount = rdr.GetInt32(7);
                    dParam.VirtualBassOverallGain = rdr.GetInt32(8);
                    dParam.VirtualBassSlopeGain = rdr.GetInt32(9);
                    dParam.VirtualBassMixFreqsLow = rdr.GetInt32(10);
                    dParam.VirtualBassMixFreqsHigh = rdr.GetInt32(11);
                    dParam.VirtualBassSrcFreqsLow = rdr.GetInt32(12);
                    dParam.VirtualBassSrcFreqsHigh = rdr.GetInt32(13);
                    dParam.VirtualBassSubgainsCount = rdr.GetInt32(14);
                    // VirtualBassSubgains is indexed here but never allocated, so the caller's
                    // dParam must already hold an array of at least three elements.
                    dParam.VirtualBassSubgains[0] = rdr.GetInt32(15);
                    dParam.VirtualBassSubgains[1] = rdr.GetInt32(16);
                    dParam.VirtualBassSubgains[2] = rdr.GetInt32(17);
                    dParam.VirtualizerSpeakerAngle = Convert.ToUInt32(rdr.GetInt32(18));
                    dParam.VirtualizerSpeakerStartFreq = Convert.ToUInt32(rdr.GetInt32(19));
                    dParam.VolumeModelerCalibration = rdr.GetInt32(23);
                    dParam.AudioOptimizerBandsFreq = GetArrayFromDB<UInt32>(rdr, 24);

                    // Allocated only when the caller passed none; an existing array is reused and
                    // needs at least eight slots.
                    if(dParam.AudioOptimizerBandsGains == null)
                        dParam.AudioOptimizerBandsGains = new int[8][];
                    for (int i=0; i<8;i++)
                        dParam.AudioOptimizerBandsGains[i] = GetArrayFromDB<int>(rdr, 25+i);
                    // The band count comes from the first gain array's length. An 80-byte Gain0
                    // blob of 4-byte ints gives 20; a NULL Gain0 gives 0.
                    dParam.AudioOptimizerBandsCount = (uint)(dParam.AudioOptimizerBandsGains[0]?.Length ?? 0);

                    dParam.RegulatorTuningBandCenters = GetArrayFromDB<UInt32>(rdr, 33);
                    dParam.RegulatorTuningLowThresholds = GetArrayFromDB<int>(rdr, 34);
                    dParam.RegulatorTuningHighThresholds = GetArrayFromDB<int>(rdr, 35);
                    dParam.RegulatorTuningIsolatedBands = GetArrayFromDB<int>(rdr, 36);
                    // The regulator band count follows the low-threshold array: 6 thresholds give
                    // 6, and NULL gives 0.
                    dParam.RegulatorTuningBandsCount = (uint)(dParam.RegulatorTuningLowThresholds?.Length ?? 0);
                    ir.audio_optimizer_enable = rdr.GetInt32(37);
                    ir.bass_enhancer_enable = rdr.GetInt32(38);
                    ir.bass_extraction_enable = rdr.GetInt32(39);
                    ir.regulator_enable = rdr.GetInt32(40);
                    ir.regulator_speaker_dist_enable = rdr.GetInt32(41);
                    ir.surround_decoder_enable = rdr.GetInt32(42);
                    ir.volume_modeler_enable = rdr.GetInt32(43);
                    ir.partial_output_mode_channels = rdr.GetInt32(44);
                    ir.partial_output_mode_mixmatrix = rdr.GetInt32(45);
                    ir.partial_virtual_bass_enable = rdr.GetInt32(46);
                    ir.partial_virtual_bass_mode = rdr.GetInt32(47);
                    ir.partial_virtualizer_enable = rdr.GetInt32(48);
                }
                rdr.Close();

                // @eptID is new here, and @dapVer from the TUNINGDATA query is reused. Column 8 is
                // the profile-side partial virtualizer flag, combined with
                // ir.partial_virtualizer_enable further down.
                cmd.CommandText = @"SELECT calibration_boost, dialog_enhancer_enable, dialog_enhancer_amount, dialog_enhancer_ducking, surround_boost, volmax_boost, volume_leveler_enable, volume_leveler_amount, intermediate_profile_partial_virtualizer_enable from ENDPOINT_TYPE where Endpoint_type_ID = @eptID and dap_ver = @dapVer";
                cmd.Parameters.AddWithValue("@eptID", eptId);
                rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    dParam.CalibrationBoost = rdr.GetInt32(0);
                    dParam.DeEnable = rdr.GetInt32(1);
                    dParam.DeAmount = rdr.GetInt32(2);
                    dParam.DeDucking = rdr.GetInt32(3);
                    dParam.SurroundBoost = rdr.GetInt32(4);
                    dParam.VolmaxBoost = rdr.GetInt32(5);
                    dParam.VolumeLevelerEnable = rdr.GetInt32(6);
                    dParam.VolumeLevelerAmount = rdr.GetInt32(7);
                    // Kept in a local because VirtualizerEnable can be decided only after the
                    // PROFILEDATA read. If no ENDPOINT_TYPE row matches, it stays 0, and the
                    // virtualizer ends up off whenever the PROFILEDATA row exists.
                    partial_virtualizer_enable = rdr.GetInt32(8);
                }
                rdr.Close();
                // Column positions: 0–7 are the integer profile values, 8–11 the band arrays, and
                // 12–20 the intermediate_profile flags.
                cmd.CommandText = @"SELECT graphic_equalizer_enable, ieq_enable, ieq_amount, mi_dialog_enhancer_steering_enable, mi_dv_leveler_steering_enable, mi_ieq_steering_enable, mi_surround_compressor_steering_enable, virtualizer_headphone_reverb_gain, ieqBandsFrequency, ieqBandsTarget, geqBandsFrequency, geqBandsGain ,intermediate_profile_audio_optimizer_enable, intermediate_profile_bass_enhancer_enable, intermediate_profile_bass_extraction_enable, intermediate_profile_process_optimizer_enable, intermediate_profile_regulator_enable, intermediate_profile_regulator_speaker_dist_enable, intermediate_profile_surround_decoder_enable, intermediate_profile_volume_modeler_enable, intermediate_profile_partial_virtual_bass_enable from PROFILEDATA where id = @Profile_id and dap_ver = @dapVer";
                cmd.Parameters.AddWithValue("@Profile_id", tuningName);
                rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    dParam.GraphicEqualizerEnable = rdr.GetInt32(0);
                    dParam.IeqEnable = rdr.GetInt32(1);
                    dParam.IeqAmount = rdr.GetInt32(2);
                    dParam.Mi2dialogEnhancerSteeringEnable = rdr.GetInt32(3);
                    dParam.Mi2dvLevelerSteeringEnable = rdr.GetInt32(4);
                    dParam.Mi2ieqSteeringEnable = rdr.GetInt32(5);
                    dParam.Mi2surroundCompressorSteeringEnable = rdr.GetInt32(6);
                    dParam.VirtualizerHeadphoneReverbGain = rdr.GetInt32(7);
                    dParam.IeqBandsCenters = GetArrayFromDB<UInt32>(rdr, 8);
                    dParam.IeqBandsTargets = GetArrayFromDB<int>(rdr, 9);
                    dParam.GraphicEqualizerBandsFreq = GetArrayFromDB<UInt32>(rdr, 10);
                    dParam.GraphicEqualizerBandsGains = GetArrayFromDB<int>(rdr, 11);
                    // Band counts follow the target and gain arrays; for example, a 40-byte
                    // geqBandsGain blob gives 10 bands.
                    dParam.IeqBandsCount = (uint)(dParam.IeqBandsTargets?.Length ?? 0);
                    dParam.GraphicEqualizerBandsCount = (uint)(dParam.GraphicEqualizerBandsGains?.Length ?? 0);
                    // Each enable is the tuning flag ANDed with the profile flag: 1 & 1 = 1, 1 & 0
                    // = 0.
                    dParam.AudioOptimizerEnable = ir.audio_optimizer_enable & rdr.GetInt32(12);
                    dParam.BassEnhancerEnable = ir.bass_enhancer_enable & rdr.GetInt32(13);
                    dParam.RegulatorEnable = ir.regulator_enable & rdr.GetInt32(16);
                    dParam.RegulatorSpeakerDistortionEnable = ir.regulator_speaker_dist_enable & rdr.GetInt32(17);
                    dParam.SurroundDecoderEnable = ir.surround_decoder_enable & rdr.GetInt32(18);
                    dParam.VolumeModelerEnable = ir.volume_modeler_enable & rdr.GetInt32(19);

                    // Only an AND result of exactly 1 turns virtual bass on. Flags 1 and 1 copy
                    // partial_virtual_bass_mode into VirtualBassMode, while 0 and 1 set the mode
                    // to 0.
                    if ((ir.partial_virtual_bass_enable & rdr.GetInt32(20)) == 1)
                    {
                        dParam.VirtualBassMode = ir.partial_virtual_bass_mode;
                    }
                    else
                    {
                        dParam.VirtualBassMode = 0;
                    }

                    // The virtualizer is on only when the TUNINGDATA flag ANDed with the
                    // ENDPOINT_TYPE flag equals 1.
                    if ((ir.partial_virtualizer_enable & partial_virtualizer_enable) == 1)
                    {
                        dParam.VirtualizerEnable = 1;
                    }
                    else
                    {
                        dParam.VirtualizerEnable = 0;
                    }
                }
                rdr.Close();
            }
        }

        /// <summary>
        /// Unpacks a VARBINARY or IMAGE column into a T array by raw byte copy. T must be a
        /// primitive type, because Buffer.BlockCopy accepts only primitive arrays. Returns null for
        /// NULL, or for fewer bytes than one element.
        /// </summary>
        public T[] GetArrayFromDB<T>(SqlCeDataReader rdr, int ordinal)
        {
            T[] arr = null;
            if (!rdr.IsDBNull(ordinal))
            {
                int sizeOfT = Marshal.SizeOf(typeof(T));
                System.Data.SqlTypes.SqlBinary b = rdr.GetSqlBinary(ordinal);
                if (b.Value != null && b.Value.Length >= sizeOfT)
                {
                    // The element count rounds down. With int (4 bytes), 80 bytes give 20 elements
                    // and 10 bytes give 2, leaving out the last 2 bytes.
                    arr = new T[b.Value.Length / sizeOfT];
                    Buffer.BlockCopy(b.Value, 0, arr, 0, arr.Length * sizeOfT);
                }
            }
            return arr;
        }
        #endregion

        #region Other Methods
        /// <summary>
        /// Adds a DEVICEDATA row for an endpoint. The form factor chooses Endpoint_Port and
        /// tuning_name, and tuning_name is the TUNINGDATA name later lookups use. Only speakers,
        /// headphones and headsets get their own tuning name; every other form factor shares
        /// "Unknown".
        /// </summary>
        public void AddNewDevice(string deviceId, int formFactor, string friendlyName,string dap_ver)
        {
            string endPoint;
            string tuningName;
            if (formFactor == (int)EndpointFormFactor.Speakers)
            {
                endPoint = "speaker";
                tuningName = "Speaker";
            }
            else if (formFactor == (int)EndpointFormFactor.Headphones)
            {
                endPoint = "headphone_port";
                tuningName = "Headphone";
            }
            else if (formFactor == (int)EndpointFormFactor.Headset)
            {
                endPoint = "headset_port";
                tuningName = "Headset";
            }
            else if (formFactor == (int)EndpointFormFactor.hdmi)
            {
                endPoint = "hdmi";
                tuningName = "Unknown";
            }
            else if (formFactor == (int)EndpointFormFactor.usb)
            {
                endPoint = "usb";
                tuningName = "Unknown";
            }
            else if (formFactor == (int)EndpointFormFactor.bluetooth)
            {
                endPoint = "bluetooth";
                tuningName = "Unknown";
            }
            else  //Other
            {
                endPoint = "other";
                tuningName = "Unknown";
            }

            using (var cmd = conn.CreateCommand())
            {
                // No check for an existing id is made here; CheckEndpoint looks first before
                // calling this method.
                cmd.CommandText = @"INSERT into DEVICEDATA (id, Endpoint_Port,tuning_name,friendlyName, dap_ver) VALUES (@id, @Endpoint_Port, @tuning_name, @friendlyName, @dapVer)";
                cmd.Parameters.AddWithValue("@id", deviceId);
                cmd.Parameters.AddWithValue("@Endpoint_Port", endPoint);
                cmd.Parameters.AddWithValue("@tuning_name", tuningName);
                cmd.Parameters.AddWithValue("@friendlyName", friendlyName);
                // Version strings are stored in the short form the tables use: "2.1.1" becomes
                // "hdac", "2.0.1" becomes "dsp", and any other string is stored unchanged.
                // getDapVer does the reverse mapping.
                if(dap_ver == "2.1.1")
                {
                    dap_ver = "hdac";
                }
                else if (dap_ver == "2.0.1")
                {
                    dap_ver = "dsp";
                }
                cmd.Parameters.AddWithValue("@dapVer", dap_ver);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the active profile's geqBandsGain blob as T[]; for example, 40 bytes read as int
        /// give 10 levels. Returns null when row 0 is missing, the profile row is missing, or the
        /// blob is NULL or shorter than one element.
        /// </summary>
        public T[] GetGEQLevels<T>(int endpointId)
        {
            T[] levels = null;
            using (var cmd = conn.CreateCommand())
            {
                string eID;
                string dapVer;

                cmd.CommandText = @"SELECT Profile_id,dap_ver From TUNINGDATALIST where id = @id";
                cmd.Parameters.AddWithValue("@id", 0);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    eID = rdr.GetString(0);
                    dapVer = rdr.GetString(1);
                }
                else
                {
                    rdr.Close();
                    return null;
                }
                rdr.Close();

                cmd.CommandText = @"SELECT geqBandsGain from PROFILEDATA where id = @Profile_id and dap_ver = @dapVer";
                cmd.Parameters.AddWithValue("@Profile_id", eID);
                cmd.Parameters.AddWithValue("@dapVer", dapVer);
                rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    levels = GetArrayFromDB<T>(rdr, 0);
                }
                rdr.Close();
            }
            return levels;
        }

        /// <summary>
        /// Writes gain levels only while the active profile is "user1". For any other profile, or
        /// with no row 0, it returns without writing.
        /// </summary>
        public void SetGEQLevels<T>(int id, T[] value)
        {
            using (var cmd = conn.CreateCommand())
            {
                string eID;
                string dapVer;
                cmd.CommandText = @"SELECT Profile_id,dap_ver From TUNINGDATALIST where id = @id";
                cmd.Parameters.AddWithValue("@id", 0);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    eID = rdr.GetString(0);
                    dapVer = rdr.GetString(1);
                }
                else
                {
                    rdr.Close();
                    return;
                }
                rdr.Close();

                if (eID != "user1")
                    return;

                cmd.CommandText = @"SELECT geqBandsGain from PROFILEDATA where id = @Profile_id and dap_ver = @dapVer";
                cmd.Parameters.AddWithValue("@Profile_id", eID);
                cmd.Parameters.AddWithValue("@dapVer", dapVer);

                // value is packed into raw bytes (10 ints become 40 bytes). As with
                // GetArrayFromDB, T must be a primitive type, and value must not be null.
                int sizeOfT = Marshal.SizeOf(typeof(T));
                Byte[] temp = new Byte[value.Length * sizeOfT];
                Buffer.BlockCopy(value, 0, temp, 0, temp.Length);

                // geqBandsGain is the only column in the result set, so ordinal 0 in SetSqlBinary
                // is that column. Every matching row for the profile and dap_ver gets the bytes.
                using (SqlCeResultSet rs = cmd.ExecuteResultSet(ResultSetOptions.Updatable))
                {               
                    while (rs.Read())
                    {
                        rs.SetSqlBinary(0, temp == null ? System.Data.SqlTypes.SqlBinary.Null : new System.Data.SqlTypes.SqlBinary(temp));
                        rs.Update();
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a rule by user name; if several rows share the name, the first row read wins.
        /// </summary>
        public int GetAcessLevel(string userName)
        {
            int id = -1;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT Id FROM ACCESSRULES WHERE UserName = @username";
                cmd.Parameters.AddWithValue("@username", userName);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    id = rdr.GetInt32(0);
                }
                rdr.Close();
            }
            return id; // -1 for not found, otherwise the Id of the access rule.
        }

        /// <summary>
        /// Reads a named flag column of the ACCESSRULES row, such as "CanChangeEQ". Only a stored 1
        /// gives true; 0, any other number, NULL, an unknown column or a missing row give false.
        /// With the seeded rows, id 1 has CanTurnFentetiaOff 1 (true) and CanChangeEQ 0 (false).
        /// </summary>
        public bool GetAccessRuleAllowed(int id, string accessRightName)
        {
            int alloew = 0;
            bool result = false;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT * FROM ACCESSRULES WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", id);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    try
                    {
                        int ordinal = rdr.GetOrdinal(accessRightName);
                        if (!rdr.IsDBNull(ordinal))
                        {
                            alloew = rdr.GetInt32(ordinal);
                            if (alloew == 1)
                            {
                                result = true;
                            }
                            else
                            {
                                result = false;
                            }

                        }
                    }
                    catch(Exception ex) {  }
                    
                }
                rdr.Close();
            }
            return result;
        }

        /// <summary>
        /// Reads Profile_id from the first TUNINGDATALIST row returned, with no id filter, and maps
        /// it with getProfileid. Returns -1 when the table is empty or the name is unknown.
        /// </summary>
        public int GetActiveProfile(int endpointId)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"select Profile_id from TUNINGDATALIST";
                using (SqlCeDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        return getProfileid(rdr.GetString(0));
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Maps a profile number to its name, the inverse of getProfileid. A number outside 0–6
        /// falls back to "movie".
        /// </summary>
        public void SetActiveProfile(int endpointId, int profileId)
        {
            string profileName= "movie";
            switch (profileId)
            {
                case 0:
                    profileName = "movie";
                    break;
                case 1:
                    profileName = "music";
                    break;
                case 2:
                    profileName = "game";
                    break;
                case 3:
                    profileName = "voice";
                    break;
                case 4:
                    profileName = "user1";
                    break;
                case 5:
                    profileName = "auto";
                    break;
                case 6:
                    profileName = "off";
                    break;
            }

            using (var cmd = conn.CreateCommand())
            {
                // Get old profile
                string previous_profile = null;
                // The current profile is read before the update so it can be stored as
                // PreviousProfile_id; SetFentetiaEnabled relies on this when switching back on.
                cmd.CommandText = @"select Profile_id from TUNINGDATALIST";
                SqlCeDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    previous_profile = rdr.GetString(0);
                }
                rdr.Close();

                // The UPDATE has no WHERE clause, so every TUNINGDATALIST row gets the new pair,
                // not only row 0.
                cmd.CommandText = @"UPDATE TUNINGDATALIST SET Profile_id = @profile, PreviousProfile_id = @preprofile";
                cmd.Parameters.AddWithValue("@profile", profileName);
                cmd.Parameters.AddWithValue("@preprofile", previous_profile);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Profile names map to 0–6 exactly and case-sensitively, so "Music" gives -1. 6 ("off") is
        /// the value SetFentetiaEnabled and GetFentetiaEnabled treat as disabled.
        /// </summary>
        public int getProfileid(string name){
                switch (name)
                {
                    case "movie": return 0;
                    case "music": return 1;
                    case "game": return 2;
                    case "voice": return 3;
                    case "user1": return 4;
                    case "auto": return 5;
                    case "off": return 6;
                }
                return -1;
        }

        /// <summary>
        /// Makes sure DEVICEDATA has a row for deviceId, adding one through AddNewDevice if not.
        /// Returns 1 whether the row was found or added.
        /// </summary>
        public int CheckEndpoint(string deviceId, int formFactor, string friendlyName,string dap_ver)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT * from DEVICEDATA where id = @id";
                cmd.Parameters.AddWithValue("@id", deviceId);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    rdr.Close();
                    return 1;
                }
                else
                {
                    AddNewDevice(deviceId, formFactor, friendlyName, dap_ver);
                    rdr.Close();
                    return 1;
                }
            }
            
        }

        /// <summary>
        /// Reports dap_ver as a version string: a stored "hdac" gives "2.1.1", any other stored
        /// value (such as "dsp") gives "2.0.1", and a missing row 0 gives "2.1.1".
        /// </summary>
        public string getDapVer()
        {
            string dapVer = "2.1.1";
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"select dap_ver from TUNINGDATALIST where id = @id";
                cmd.Parameters.AddWithValue("@id", 0);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    dapVer = rdr.GetString(0);
                    if(dapVer == "hdac")
                    { 
                        return "2.1.1";
                    }
                    else
                    {
                        return "2.0.1";
                    }
                }
                return "2.1.1";
            }
        }

        /// <summary>
        /// Stores newdapVer exactly as given, without the "2.1.1"/"2.0.1" translation that
        /// AddNewDevice applies. The lookups compare it with the dap_ver column of the tuning
        /// tables, which CreateDB seeds as "hdac".
        /// </summary>
        public void setDapVer(string newdapVer)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"UPDATE TUNINGDATALIST SET dap_ver = @dap_ver where id = @id";
                cmd.Parameters.AddWithValue("@id", 0);
                cmd.Parameters.AddWithValue("@dap_ver", newdapVer);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates device, mode and region in TUNINGDATALIST row 0. Each current value is kept when
        /// its argument is the no-change marker: device null, mode -1 or region -1. If row 0
        /// doesn't exist, it returns early and writes nothing.
        /// </summary>
        public void setNewChange(string device, int mode, int region)
        {
            // 2nd neww set of values taken
            string eid;
            int mode1,region1;
            using (var cmd2 = conn.CreateCommand())
            {
                cmd2.CommandText = @"select  Device_id, Profile_id, mode, region, accessid, dap_ver from TUNINGDATALIST where id = @id";
                cmd2.Parameters.AddWithValue("@id", 0);
                SqlCeDataReader rdr = cmd2.ExecuteReader();
                if (rdr.Read())
                {
                    eid = rdr.GetString(0);
                    string profile_id = rdr.GetString(1);
                    mode1 = rdr.GetInt32(2);
                    region1 = rdr.GetInt32(3);
                    int access_id = rdr.GetInt32(4);
                    string dap_ver = rdr.GetString(5);
                }
                else
                {
                    return;
                }

                rdr.Close();

                // UPDATA operation mode and region....
                cmd2.CommandText = "UPDATE TUNINGDATALIST SET Device_id = @device, mode = @mode, region = @region where id = @id";

                // @id from the SELECT is still bound, so the UPDATE targets row 0. Each branch
                // binds either the new value or the current one, so all three parameters get a
                // value. Example: device null, mode 2 and region -1, with stored values
                // ("internal_speaker", 0, 0), write ("internal_speaker", 2, 0).
                if (device != eid && device != null)
                {
                    cmd2.Parameters.AddWithValue("@device", device);
                }
                else
                {
                    cmd2.Parameters.AddWithValue("@device", eid);
                }

                if (mode != mode1 && mode != -1)
                {
                    cmd2.Parameters.AddWithValue("@mode", mode);
                }
                else
                {
                    cmd2.Parameters.AddWithValue("@mode", mode1);
                }

                if (region != region1 && region != -1)
                {
                    cmd2.Parameters.AddWithValue("@region", region);
                }
                else
                {
                    cmd2.Parameters.AddWithValue("@region", region1);
                }

                cmd2.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Changes only the operating mode, because setNewChange(null, id, -1) keeps device and
        /// region. A null id does nothing, and an id of -1 also leaves the mode unchanged.
        /// </summary>
        public void SetDeviceMode(int? id)
        {
            // Get old values not required
            if (id != null)
            {
                setNewChange(null, (int)id, -1);
            }
        }
        /// <summary>
        /// Returns every DEVICEMODE name in the order the rows are read, with no ORDER BY. CreateDB
        /// uses this list to seed one TUNINGDATA row per mode.
        /// </summary>
        public List<string> GetModeList()
        {
            List<string> list = new List<string>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"select Operation_Mode_Name from DEVICEMODE";
                SqlCeDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    list.Add(rdr.GetString(0));
                }
                rdr.Close();
            }
            return list;
        }
        /// <summary>
        /// Registers a notification id for the device. CheckEndpoint first ensures a DEVICEDATA
        /// row, and its return value, 1, is stored as the APOLIST Endpoint. Gain and Excitation
        /// stay NULL until SetVisualizationData fills them.
        /// </summary>
        public void RegisterAPONotify(int id, string deviceId, int formFactor, string friendlyName, string version)
        {
            int endpointId = CheckEndpoint(deviceId, formFactor, friendlyName, version);
            if (endpointId != -1)
            {
                using (var cmd = conn.CreateCommand())
                {
                    // Calling again with the same id adds another row; UnregisterAPONotify removes
                    // every row with that id.
                    cmd.CommandText = @"INSERT INTO APOLIST (Id, Endpoint) VALUES (@id, @endpointId)";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@endpointId", endpointId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void UnregisterAPONotify(int id)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"DELETE FROM APOLIST WHERE ID = @id";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// An endpointId of -1 means all rows; any other value selects only rows with that
        /// Endpoint. Each entry's event name is a fixed prefix followed by the row's Id, so Id 7
        /// gives a name ending in "_7".
        /// </summary>
        public APOInfo[] GetAPOEventNameList(int endpointId)
        {
            List<APOInfo> entries = new List<APOInfo>();
            using (var cmd = conn.CreateCommand())
            {
                string query = "SELECT ID, Endpoint FROM APOLIST";
                if (endpointId != -1)
                {
                    query += " where Endpoint = @endpointId";
                    cmd.Parameters.AddWithValue("@endpointId", endpointId);
                }
                cmd.CommandText = query;
                SqlCeDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    APOInfo entry = new APOInfo();
                    entry.id = rdr.GetInt32(0);
                    entry.notifyEventName = @"Global\DAX2{ACD76FCB-ABEC-4EE2-A3FC-6A8C76854713}_" + entry.id;
                    entry.endpointId = rdr.GetInt32(1);
                    entries.Add(entry);
                }
                rdr.Close();
            }
            return entries.ToArray();
        }

        public int GetPeripheralCount()
        {
            using (var cmd = conn.CreateCommand())
            {
                // COUNT(*) always yields one row, so GetInt32 after the unchecked Read has a value
                // to return.
                cmd.CommandText = @"SELECT COUNT(*) FROM PERIPHERALS";
                SqlCeDataReader rdr = cmd.ExecuteReader();
                rdr.Read();
                return rdr.GetInt32(0);
            }
        }

        // The peripheral ids, in id order; a peripheral's index is its place in this list.
        public List<int> GetPeripheralIds()
        {
            List<int> list = new List<int>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT id FROM PERIPHERALS ORDER BY id";
                SqlCeDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    list.Add(rdr.GetInt32(0));
                }
            }
            return list;
        }

        /// <summary>
        /// Returns null when no PERIPHERALS row has this id. The IMAGE bitmap column is unpacked as
        /// bytes and gives null when it is NULL or empty.
        /// </summary>
        public PeripheralData GetPeripheralData(int id)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT brand, model, bitmap FROM PERIPHERALS WHERE id = @id";
                cmd.Parameters.AddWithValue("@id", id);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                if (!rdr.Read())
                    return null;
                PeripheralData peripheral = new PeripheralData();
                peripheral.brand = rdr.GetString(0);
                peripheral.model = rdr.GetString(1);
                peripheral.deviceBitmap = GetArrayFromDB<byte>(rdr, 2);
                return peripheral;
            }
        }

        public void SelectPeripheral(int endpointId, int peripheralId)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"DELETE FROM PERIPHERAL_SELECTION WHERE endpoint = @endpoint";
                cmd.Parameters.AddWithValue("@endpoint", endpointId);
                cmd.ExecuteNonQuery();
                cmd.CommandText = @"INSERT INTO PERIPHERAL_SELECTION (endpoint, peripheral_id) VALUES (@endpoint, @peripheral)";
                cmd.Parameters.AddWithValue("@peripheral", peripheralId);
                cmd.ExecuteNonQuery();
            }
        }

        // The id of the peripheral selected for this endpoint; -1 when there is none.
        public int GetSelectedPeripheral(int endpointId)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT peripheral_id FROM PERIPHERAL_SELECTION WHERE endpoint = @endpoint";
                cmd.Parameters.AddWithValue("@endpoint", endpointId);
                SqlCeDataReader rdr = cmd.ExecuteReader();
                return rdr.Read() ? rdr.GetInt32(0) : -1;
            }
        }

        /// <summary>
        /// Stores the float arrays as raw bytes, 4 per float; 20 floats become 80 bytes, the
        /// VARBINARY(80) size CreateDB gives these columns. Every APOLIST row with this id is
        /// updated.
        /// </summary>
        public void SetVisualizationData(int id, float[] gain, float[] excitation)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"UPDATE APOLIST SET Gain = @gain_value, Excitation = @excitation_value WHERE ID = @id";
                cmd.Parameters.AddWithValue("@id", id);

                Byte[] temp = new Byte[gain.Length * 4];
                Buffer.BlockCopy(gain, 0, temp, 0, temp.Length);
                cmd.Parameters.Add("@gain_value", System.Data.SqlDbType.VarBinary).Value = temp;

                temp = new Byte[excitation.Length * 4];
                Buffer.BlockCopy(excitation, 0, temp, 0, temp.Length);
                cmd.Parameters.Add("@excitation_value", System.Data.SqlDbType.VarBinary).Value = temp;

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns one entry per endpoint found in APOLIST. When several rows share an endpoint,
        /// the first row becomes the entry and later rows are combined with its arrays through
        /// CalculateVisualizationData. With endpoint -1, all rows are read and an extra entry under
        /// key -1 holds the element-wise maximum over every row.
        /// </summary>
        public Dictionary<int, VisualizationInfo> GetVisualizationData(int endpoint)
        {
            Dictionary<int, VisualizationInfo> infoList = new Dictionary<int, VisualizationInfo>();
            // all_EP collects the overall maximum. It is added to the result only for endpoint -1,
            // and only when at least one row was read.
            VisualizationInfo all_EP = new VisualizationInfo();
            all_EP.endpoint = -1;

            using (var cmd = conn.CreateCommand())
            {
                string query = "SELECT Gain, Excitation, Endpoint FROM APOLIST";
                if (endpoint != -1)
                {
                    query += " where Endpoint = @endpoint";
                    cmd.Parameters.AddWithValue("@endpoint", endpoint);
                }
                cmd.CommandText = query;
                SqlCeDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    VisualizationInfo info = new VisualizationInfo();
                    info.gain = GetArrayFromDB<float>(rdr, 0);
                    info.excitation = GetArrayFromDB<float>(rdr, 1);
                    info.endpoint = rdr.GetInt32(2);
                    
                    if(endpoint == -1)
                    {
                        // noSwap is true, so all_EP gets its own copies and never shares an array
                        // with a per-endpoint entry.
                        CalculateVisualizationData(ref all_EP.gain, info.gain, true);
                        CalculateVisualizationData(ref all_EP.excitation, info.excitation, true);
                    }

                    VisualizationInfo ep;
                    if (infoList.TryGetValue(info.endpoint, out ep))
                    {
                        CalculateVisualizationData(ref ep.gain, info.gain);
                        CalculateVisualizationData(ref ep.excitation, info.excitation);
                    }                        
                    else
                    {
                        // The first row seen for an endpoint is stored as it is, so its arrays
                        // become that entry's arrays.
                        infoList.Add(info.endpoint, info);
                    }
                }
                rdr.Close();
            }
            
            if(endpoint == -1 && infoList.Count > 0)
                infoList.Add(all_EP.endpoint, all_EP);

            return infoList;
        }

        /// <summary>
        /// Folds tempData into finalData by element-wise maximum, growing finalData to the longer
        /// length; for example, [1,5] with [3,2,4] gives [3,5,4]. A null tempData changes nothing.
        /// A null finalData takes tempData, copied when noSwap is true and shared otherwise.
        /// </summary>
        private void CalculateVisualizationData(ref float[] finalData, float[] tempData, bool noSwap = false)
        {
            if (tempData == null) return;
            if (finalData == null)
            {
                if (noSwap)
                {
                    finalData = new float[tempData.Length];
                    Buffer.BlockCopy(tempData, 0, finalData, 0, tempData.Length*4);
                }
                else
                    finalData = tempData;
                return;
            }
            // When the incoming array is longer: with noSwap, finalData is widened into a new
            // zero-filled array ([1,5] becomes [1,5,0]). Without noSwap, the two arrays swap
            // places, so the longer incoming array becomes the result and is written to in place.
            if (finalData.Length < tempData.Length)
            {
                if (noSwap)
                {
                    float[] newData = new float[tempData.Length];
                    Buffer.BlockCopy(finalData, 0, newData, 0, finalData.Length*4);
                    finalData = newData;
                }
                else
                {
                    float[] temp = tempData;
                    tempData = finalData;
                    finalData = temp;
                }
            }
            // The loop runs over tempData's length, which at this point never exceeds finalData's,
            // so every index is valid.
            for (int i = 0; i < tempData.Length; i++)
            {
                if(tempData[i] > finalData[i])
                    finalData[i] = tempData[i];
            }
        }
        #endregion

        #region DBHelper
        /// <summary>
        /// Packs a primitive array into raw bytes, the inverse of GetArrayFromDB; null in gives
        /// null out. For example, 3 ints give 12 bytes.
        /// </summary>
        private byte[] ConvertToByteArray<T>(T[] src)
        {
            if(src == null)
                return null;
            int sizeOfT = Marshal.SizeOf(typeof(T));
            Byte[] temp = new Byte[src.Length * sizeOfT];
            Buffer.BlockCopy(src, 0, temp, 0, temp.Length);
            return temp;
        }

        /// <summary>
        /// Creates the encrypted database file, builds every table and seeds the default rows over
        /// its own connection, then disposes that connection. Initialize opens the working
        /// connection afterwards through OpenDB.
        /// </summary>
        private void CreateDB()
        {
            using (var eng = new SqlCeEngine("Data Source = " + dbPath + "; Encrypt=True; Password='<db-password>'"))
            {
                eng.CreateDatabase();
            }
        
            // conn is assigned here because GetModeList and InsertDefaultRow, used below, query
            // through conn.
            conn = new SqlCeConnection("Data Source = " + dbPath + "; Encrypt=True; Password='<db-password>'");
            conn.Open();

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "CREATE TABLE APOLIST (Id INTEGER, Gain VARBINARY(80), Excitation VARBINARY(80), Endpoint INTEGER)";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE TABLE PROFILEDATA (id NVARCHAR(256), name NVARCHAR(256), dap_ver NVARCHAR(256), graphic_equalizer_enable INTEGER, ieq_enable INTEGER, ieq_amount INTEGER, mi_dialog_enhancer_steering_enable INTEGER, mi_dv_leveler_steering_enable INTEGER, mi_ieq_steering_enable INTEGER, mi_surround_compressor_steering_enable INTEGER, virtualizer_headphone_reverb_gain INTEGER, intermediate_profile_audio_optimizer_enable INTEGER, intermediate_profile_bass_enhancer_enable INTEGER, intermediate_profile_bass_extraction_enable INTEGER, intermediate_profile_process_optimizer_enable INTEGER, intermediate_profile_regulator_enable INTEGER, intermediate_profile_regulator_speaker_dist_enable INTEGER, intermediate_profile_surround_decoder_enable INTEGER, intermediate_profile_volume_modeler_enable INTEGER, intermediate_profile_partial_virtual_bass_enable INTEGER, ieqBandsFrequency VARBINARY(80), ieqBandsTarget VARBINARY(80), geqBandsFrequency VARBINARY(80), geqBandsGain VARBINARY(80))";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE TABLE ENDPOINT_TYPE (Endpoint_type_ID NVARCHAR(256),dap_ver NVARCHAR(256), calibration_boost INTEGER, dialog_enhancer_enable INTEGER, dialog_enhancer_amount INTEGER, dialog_enhancer_ducking INTEGER, surround_boost INTEGER, volmax_boost INTEGER, volume_leveler_enable INTEGER, volume_leveler_amount INTEGER, intermediate_profile_partial_virtualizer_enable INTEGER)";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE TABLE ENDPOINT_PORT (Endpoint_port_ID NVARCHAR(256),dap_ver NVARCHAR(256), volume_leveler_in_target INTEGER, volume_leveler_out_target INTEGER)";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE TABLE DEVICEDATA (id NVARCHAR(256),Endpoint_Port NVARCHAR(256), tuning_name NVARCHAR(256), friendlyName NVARCHAR(256),dap_ver NVARCHAR(256))";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE TABLE TUNINGDATA (name NVARCHAR(256),classification NVARCHAR(256), endpoint_type NVARCHAR(256),mono_device INTEGER, has_sub INTEGER, tuned_rate INTEGER, operating_mode NVARCHAR(256), Region INTEGER, dap_ver NVARCHAR(256), preGain INTEGER,postGain INTEGER, audio_optimizer_bands_Frequency VARBINARY(80), audio_optimizer_bands_Gain0 VARBINARY(80), audio_optimizer_bands_Gain1 VARBINARY(80), audio_optimizer_bands_Gain2 VARBINARY(80), audio_optimizer_bands_Gain3 VARBINARY(80), audio_optimizer_bands_Gain4 VARBINARY(80), audio_optimizer_bands_Gain5 VARBINARY(80), audio_optimizer_bands_Gain6 VARBINARY(80), audio_optimizer_bands_Gain7 VARBINARY(80), audio_optimizer_bands_Gain8 VARBINARY(80), audio_optimizer_bands_Gain9 VARBINARY(80), process_optimizer_bands_Frequency VARBINARY(80), process_optimizer_bands_Gain0 VARBINARY(80), process_optimizer_bands_Gain1 VARBINARY(80), process_optimizer_bands_Gain2 VARBINARY(80), process_optimizer_bands_Gain3 VARBINARY(80), process_optimizer_bands_Gain4 VARBINARY(80), process_optimizer_bands_Gain5 VARBINARY(80), process_optimizer_bands_Gain6 VARBINARY(80), process_optimizer_bands_Gain7 VARBINARY(80), process_optimizer_bands_Gain8 VARBINARY(80), process_optimizer_bands_Gain9 VARBINARY(80), audio_regulator_frequency VARBINARY(80), audio_regulator_threshold_low VARBINARY(80), audio_regulator_threshold_high VARBINARY(80), audio_regulator_isolated_band VARBINARY(80), bass_enhancer_cutoff_frequency INTEGER, bass_enhancer_width INTEGER, bass_extraction_cutoff_frequency INTEGER, height_filter_mode INTEGER, regulator_overdrive INTEGER, regulator_timbre_preservation INTEGER, regulator_relaxation_amount INTEGER, virtual_bass_overall_gain INTEGER, virtual_bass_slope_gain INTEGER, virtual_bass_mix_freqs_low INTEGER, virtual_bass_mix_freqs_high INTEGER, virtual_bass_src_freqs_low INTEGER, virtual_bass_src_freqs_high INTEGER, virtual_bass_subgains_num INTEGER, virtual_bass_subgains_harmonic_2 INTEGER, virtual_bass_subgains_harmonic_3 INTEGER, virtual_bass_subgains_harmonic_4 INTEGER, virtualizer_speaker_angle INTEGER, virtualizer_speaker_start_freq INTEGER, virtualizer_front_speaker_angle INTEGER, virtualizer_height_speaker_angle INTEGER, virtualizer_surround_speaker_angle INTEGER, volume_modeler_calibration INTEGER, intermediate_tuning_audio_optimizer_enable INTEGER, intermediate_tuning_bass_enhancer_enable INTEGER, intermediate_tuning_bass_extraction_enable INTEGER, intermediate_tuning_process_optimizer_enable INTEGER, intermediate_tuning_regulator_enable INTEGER, intermediate_tuning_regulator_speaker_dist_enable INTEGER, intermediate_tuning_surround_decoder_enable INTEGER, intermediate_tuning_volume_modeler_enable INTEGER, intermediate_tuning_partial_output_mode_channels INTEGER, intermediate_tuning_partial_output_mode_mixmatrix INTEGER, intermediate_tuning_partial_virtual_bass_enable INTEGER, intermediate_tuning_partial_virtual_bass_mode INTEGER, intermediate_tuning_partial_virtualizer_enable INTEGER)";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE TABLE CAPABILITIES (sku_name NVARCHAR(256), device NVARCHAR(256), bundle NVARCHAR(256), audio_optimizer INTEGER, process_optimizer INTEGER, audio_regulator INTEGER, intelligent_equalizer INTEGER, graphic_equalizer INTEGER, bass_enhancer INTEGER, bass_extraction INTEGER, calibration_boost INTEGER, dialog_enhancer INTEGER, height_filter INTEGER, media_intelligence INTEGER, surround_decoder INTEGER, surround_virtualizer INTEGER, virtual_bass INTEGER, volume_leveler INTEGER, volume_maximizer INTEGER, volume_modeler INTEGER, Reserved1 INTEGER, Reserved2 INTEGER, Reserved3 INTEGER, Reserved4 NVARCHAR(256))";
                cmd.ExecuteNonQuery();
                
                cmd.CommandText = "CREATE TABLE TUNINGDATALIST (id INTEGER, Device_id NVARCHAR(256),Profile_id NVARCHAR(256),PreviousProfile_id NVARCHAR(256), mode INTEGER, region INTEGER, accessid INTEGER, dap_ver NVARCHAR(256))";              
                cmd.ExecuteNonQuery();
                // default values
                cmd.CommandText = @"INSERT into TUNINGDATALIST (id,Device_id, Profile_id, PreviousProfile_id, mode, region, accessid, dap_ver) VALUES (0, 'internal_speaker', 'music', 'movie', 0, 0, 0, 'hdac')";
                cmd.ExecuteNonQuery();
                
                cmd.CommandText = "CREATE TABLE DEVICEMODE (id INTEGER, Operation_Mode_Name NVARCHAR(256))";
                cmd.ExecuteNonQuery();
                // DEVICEMODE ids are the mode numbers stored in TUNINGDATALIST.
                // getOperatingModeFromMode turns them into these names, which TUNINGDATA rows
                // carry in operating_mode.
                cmd.CommandText = @"INSERT INTO DEVICEMODE (Id ,Operation_Mode_Name) VALUES (0, 'Laptop')";
                cmd.ExecuteNonQuery();
                cmd.CommandText = @"INSERT INTO DEVICEMODE (Id ,Operation_Mode_Name) VALUES (1, 'Stand')";
                cmd.ExecuteNonQuery();
                cmd.CommandText = @"INSERT INTO DEVICEMODE (Id ,Operation_Mode_Name) VALUES (2, 'Tent')";
                cmd.ExecuteNonQuery();
                cmd.CommandText = @"INSERT INTO DEVICEMODE (Id ,Operation_Mode_Name) VALUES (3, 'Tablet')";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE TABLE REGIONS (id INTEGER, Region_Name NVARCHAR(256))";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE TABLE PERIPHERALS (id INTEGER, brand NVARCHAR(256), model NVARCHAR(256), bitmap IMAGE)";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE TABLE PERIPHERAL_SELECTION (endpoint INTEGER, peripheral_id INTEGER)";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE TABLE ACCESSRULES (Id INTEGER, UserName NVARCHAR(256), Password NVARCHAR(256), IsFentetiaApp INTEGER, CanTurnFentetiaOff INTEGER, CanCreateNewTuning INTEGER, CanChangeEQ INTEGER, CanChangeTechnology INTEGER, Reserved1 INTEGER, Reserved2 INTEGER, Reserved3 INTEGER, Reserved4 NVARCHAR(256))";
                cmd.ExecuteNonQuery();
                //Fentetia control test system row
                cmd.CommandText = @"INSERT INTO ACCESSRULES (Id ,UserName, Password, IsFentetiaApp, CanTurnFentetiaOff, CanCreateNewTuning, CanChangeEQ, CanChangeTechnology, Reserved1, Reserved2, Reserved3, Reserved4 ) VALUES ( 0, 'Admin', '<password>', 1, 1, 1, 1, 1, 0, 0, 0, '0')";
                cmd.ExecuteNonQuery();
                // Rule Id 0 sets all five flag columns to 1, while Id 1 sets only IsFentetiaApp
                // and CanTurnFentetiaOff. GetAccessRuleAllowed reads these flags by column name.
                cmd.CommandText = @"INSERT INTO ACCESSRULES (Id ,UserName, Password, IsFentetiaApp, CanTurnFentetiaOff, CanCreateNewTuning, CanChangeEQ, CanChangeTechnology, Reserved1, Reserved2, Reserved3, Reserved4 ) VALUES ( 1, 'FentetiaControlApp', '<password>', 1, 1, 0, 0, 0, 0, 0, 0, '0')";
                cmd.ExecuteNonQuery();
            }

            // default tuning: every profile, and every tuning in each operating mode, of the default dap_ver, effects off in the profiles
            string[] profileColumns = { "graphic_equalizer_enable", "ieq_enable", "ieq_amount", "mi_dialog_enhancer_steering_enable", "mi_dv_leveler_steering_enable", "mi_ieq_steering_enable", "mi_surround_compressor_steering_enable", "virtualizer_headphone_reverb_gain", "intermediate_profile_audio_optimizer_enable", "intermediate_profile_bass_enhancer_enable", "intermediate_profile_bass_extraction_enable", "intermediate_profile_process_optimizer_enable", "intermediate_profile_regulator_enable", "intermediate_profile_regulator_speaker_dist_enable", "intermediate_profile_surround_decoder_enable", "intermediate_profile_volume_modeler_enable", "intermediate_profile_partial_virtual_bass_enable" };
            string[] endpointTypeColumns = { "calibration_boost", "dialog_enhancer_enable", "dialog_enhancer_amount", "dialog_enhancer_ducking", "surround_boost", "volmax_boost", "volume_leveler_enable", "volume_leveler_amount", "intermediate_profile_partial_virtualizer_enable" };
            string[] tuningColumns = { "bass_enhancer_cutoff_frequency", "bass_enhancer_width", "bass_extraction_cutoff_frequency", "height_filter_mode", "regulator_overdrive", "regulator_timbre_preservation", "regulator_relaxation_amount", "virtual_bass_overall_gain", "virtual_bass_slope_gain", "virtual_bass_mix_freqs_low", "virtual_bass_mix_freqs_high", "virtual_bass_src_freqs_low", "virtual_bass_src_freqs_high", "virtual_bass_subgains_num", "virtual_bass_subgains_harmonic_2", "virtual_bass_subgains_harmonic_3", "virtual_bass_subgains_harmonic_4", "virtualizer_speaker_angle", "virtualizer_speaker_start_freq", "virtualizer_front_speaker_angle", "virtualizer_height_speaker_angle", "virtualizer_surround_speaker_angle", "volume_modeler_calibration" };
            string[] tuningFlagColumns = { "intermediate_tuning_audio_optimizer_enable", "intermediate_tuning_bass_enhancer_enable", "intermediate_tuning_bass_extraction_enable", "intermediate_tuning_process_optimizer_enable", "intermediate_tuning_regulator_enable", "intermediate_tuning_regulator_speaker_dist_enable", "intermediate_tuning_surround_decoder_enable", "intermediate_tuning_volume_modeler_enable", "intermediate_tuning_partial_output_mode_channels", "intermediate_tuning_partial_output_mode_mixmatrix", "intermediate_tuning_partial_virtual_bass_enable", "intermediate_tuning_partial_virtual_bass_mode", "intermediate_tuning_partial_virtualizer_enable" };
            // For each of the seven profiles: one PROFILEDATA row and one ENDPOINT_TYPE row, with
            // every value 0. Then one TUNINGDATA row per tuning name and operating mode, 4 × 4 =
            // 16 with the seeded modes, with tuning values 0 and intermediate_tuning flags 1.
            foreach (string profile in new string[] { "movie", "music", "game", "voice", "user1", "auto", "off" })
            {
                // Profile rows use the same names as getProfileid, so every profile that
                // SetActiveProfile can select has a row.
                var row = new Dictionary<string, object> { { "id", profile }, { "name", profile }, { "dap_ver", "hdac" } };
                foreach (string column in profileColumns)
                    row.Add(column, 0);
                InsertDefaultRow("PROFILEDATA", row);

                // The key matches the eptId built in getFromEndpoint_type and GetTuningData.
                row = new Dictionary<string, object> { { "Endpoint_type_ID", profile + "_speaker" }, { "dap_ver", "hdac" } };
                foreach (string column in endpointTypeColumns)
                    row.Add(column, 0);
                InsertDefaultRow("ENDPOINT_TYPE", row);
            }
            // The modes come from the DEVICEMODE rows inserted above, so those inserts must come
            // first.
            List<string> modes = GetModeList();
            foreach (string tuning in new string[] { "Speaker", "Headphone", "Headset", "Unknown" })
                foreach (string mode in modes)
                {
                    var row = new Dictionary<string, object> { { "name", tuning }, { "operating_mode", mode }, { "dap_ver", "hdac" } };
                    foreach (string column in tuningColumns)
                        row.Add(column, 0);
                    // Tuning-side flags are seeded as 1, so each ANDed result equals the
                    // profile-side flag, which starts at 0.
                    foreach (string column in tuningFlagColumns)
                        row.Add(column, 1);
                    InsertDefaultRow("TUNINGDATA", row);
                }

            // Closes the setup connection. conn still refers to the disposed object until OpenDB
            // replaces it.
            conn.Dispose();
        }

        private void InsertDefaultRow(string table, Dictionary<string, object> values)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO " + table + " (" + string.Join(", ", values.Keys) + ") VALUES (@" + string.Join(", @", values.Keys) + ")";
                foreach (var value in values)
                    cmd.Parameters.AddWithValue("@" + value.Key, value.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Opens conn on dbPath with the encrypted connection string. readOnly adds SQL Server
        /// Compact's read-only mode and a temp file directory.
        /// </summary>
        private void OpenDB(bool readOnly)
        {
            if (readOnly)
            {
            	conn = new SqlCeConnection("Data Source = " + dbPath + "; SSCE:Temp File Directory=C:\\; SSCE:Mode=Read Only; Encrypt=True; Password='<db-password>'");
            }
            else
            {
            	conn = new SqlCeConnection("Data Source = " + dbPath + "; Encrypt=True; Password='<db-password>'");
            }
            conn.Open();
        }
		#endregion
    }
}
