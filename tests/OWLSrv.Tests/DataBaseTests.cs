/*
 * Exercises SrvDataBase and SrvDebugToFile directly in a fresh temporary folder created for each
 * test instance. Every database test runs its body through ServiceRunner.OnOwnThread, starts the
 * database, and calls Stop in a finally block before Dispose deletes the folder. The cases cover
 * building the config schema and first rows in an empty folder, upgrading an older System table,
 * writing and reading an event in a per-month data file, and a debug log that records only lines
 * traced after Start.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using Vallator.QUANOMEX.Utils;
using Xunit;

namespace Vallator.QUANOMEX.OWLSrv.Tests
{
    public class DataBaseTests : IDisposable
    {
        private readonly string _sDir = Path.Combine(Path.GetTempPath(), "owldb_" + Guid.NewGuid().ToString("N"));

        public DataBaseTests()
        {
            Directory.CreateDirectory(_sDir);
        }

        public void Dispose()
        {
            try { Directory.Delete(_sDir, true); } catch { }
        }

        private SrvDataBase NewDataBase()
        {
            // Month data files appear next to these paths as FMDataDB_YYYYMM.dat, which later
            // assertions check for.
            return new SrvDataBase(Path.Combine(_sDir, "FMDataDB.dat"), Path.Combine(_sDir, "FMConfigDB.dat"));
        }

        [Fact]
        public void StartOnEmptyFolderCreatesConfigWithFirstRowsAndMonthDataBase()
        {
            ServiceRunner.OnOwnThread(() =>
            {
                DateTime dtStart = DateTime.Now;
                SrvDataBase db = NewDataBase();
                Assert.True(db.Start());
                try
                {
                    // Each table is looked up in sqlite_master; a count of exactly one proves
                    // Start created it. The names are fixed strings, so concatenation is only used
                    // for the query text.
                    foreach (string sTable in new[] { "System", "Panel", "Zone", "Device", "User", "MapLocal", "MapIcon", "AuthClient", "Variable", "Notification", "NotificationTarget" })
                    {
                        db.ExecuteSQL("SELECT name FROM sqlite_master WHERE type='table' AND name='" + sTable + "'", out DataTable dtTable);
                        Assert.True(dtTable.Rows.Count == 1, sTable);
                    }
                    db.ExecuteSQL("SELECT * FROM User", out DataTable dtUser);
                    // The first seeded user row is named admin.
                    Assert.Equal("admin", dtUser.Rows[0]["Name"]);
                    db.ExecuteSQL("SELECT * FROM AuthClient", out DataTable dtAuth);
                    Assert.Equal(Environment.MachineName, dtAuth.Rows[0]["UUID"]);
                    db.ExecuteSQL("SELECT Value FROM Variable WHERE Var='CALMStartDT'", out DataTable dtVar);
                    // The stored start time is decrypted with Crypto.DecryptingString and then
                    // parsed with the invariant culture.
                    DateTime dtStored = DateTime.Parse(Crypto.DecryptingString((string)dtVar.Rows[0]["Value"]), System.Globalization.CultureInfo.InvariantCulture);
                    // The window runs from two seconds before the test started to one second after
                    // now, which allows for the stored time being rounded.
                    Assert.InRange(dtStored, dtStart.AddSeconds(-2), DateTime.Now.AddSeconds(1));
                    Assert.True(File.Exists(Path.Combine(_sDir, string.Format("FMDataDB_{0}{1:00}.dat", DateTime.Now.Year, DateTime.Now.Month))));
                }
                finally
                {
                    db.Stop();
                }
            });
        }

        [Fact]
        public void StartOnExistingDataBaseAddsMissingColumn()
        {
            ServiceRunner.OnOwnThread(() =>
            {
                string sConfig = Path.Combine(_sDir, "FMConfigDB.dat");
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + sConfig + ";"))
                {
                    conn.Open();
                    // Builds an older System table with three columns and one row before Start, so
                    // Start must open an existing file rather than create one.
                    new SQLiteCommand("CREATE TABLE System (Id INTEGER PRIMARY KEY AUTOINCREMENT, SystemNumber INTEGER, Description VARCHAR); INSERT INTO System (SystemNumber, Description) VALUES (3, 'old');", conn).ExecuteNonQuery();
                }
                SrvDataBase db = NewDataBase();
                Assert.True(db.Start());
                try
                {
                    db.ExecuteSQL("SELECT * FROM System", out DataTable dtSys);
                    Assert.Equal("old", dtSys.Rows[0]["Description"]);
                    // LoopsPerPanel is added with 0 for the existing row; Convert.ToInt64 is used
                    // because SQLite integers come back as long.
                    Assert.Equal(0L, Convert.ToInt64(dtSys.Rows[0]["LoopsPerPanel"]));
                    Assert.True(dtSys.Columns.Contains("IPAddress"));
                    db.ExecuteSQL("SELECT * FROM User", out DataTable dtUser);
                    // Exactly one user row exists, so seeding still happens when the config file
                    // already existed.
                    Assert.Equal(1, dtUser.Rows.Count);
                }
                finally
                {
                    db.Stop();
                }
            });
        }

        [Fact]
        public void EventInsertedInMonthDataBaseIsQueriedBack()
        {
            ServiceRunner.OnOwnThread(() =>
            {
                SrvDataBase db = NewDataBase();
                Assert.True(db.Start());
                try
                {
                    List<SrvDataBase.ColumnValue> columns = new List<SrvDataBase.ColumnValue>();
                    columns.Add(new SrvDataBase.ColumnValue("DateTime", "2026-03-04 05:06:07", true));
                    columns.Add(new SrvDataBase.ColumnValue("Type", "1", false));
                    // The apostrophe checks that a quote inside a text value survives the insert
                    // and the read back.
                    columns.Add(new SrvDataBase.ColumnValue("Description", "It's a fire", true));
                    // Year and month pick the file FMDataDB_202603.dat regardless of today's date;
                    // a positive result and the new Id come back from the call.
                    Assert.True(db.TableMonthDataSQLInsert(2026, 3, columns, out long nId) > 0);
                    db.ExecuteMonthDataSQL(2026, 3, "SELECT * FROM Event WHERE Id=" + nId, out DataTable dtEvent);
                    Assert.Equal("It's a fire", dtEvent.Rows[0]["Description"]);
                    Assert.True(File.Exists(Path.Combine(_sDir, "FMDataDB_202603.dat")));
                }
                finally
                {
                    db.Stop();
                }
            });
        }

        [Fact]
        public void DebugToFileWritesTracedLinesOnceStarted()
        {
            ServiceRunner.OnOwnThread(() =>
            {
                string sLog = Path.Combine(_sDir, "debug.log");
                TraceListnerBase listener = new TraceListnerBase();
                SrvDebugToFile debug = new SrvDebugToFile(listener, sLog, "Test");
                // Traced before Start, so this line must not reach the log.
                listener.WriteLine("before start");
                Assert.True(debug.Start());
                listener.WriteLine("first line");
                // The format arguments are expanded and the event type is prefixed, giving " -
                // Error: second line".
                listener.TraceEvent(null, "src", System.Diagnostics.TraceEventType.Error, 0, "second {0}", "line");
                debug.Stop();
                string sText;
                // FileShare.ReadWrite lets the file be read even if the writer still holds it
                // open.
                using (StreamReader sr = new StreamReader(new FileStream(sLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    sText = sr.ReadToEnd();
                Assert.DoesNotContain("before start", sText);
                Assert.Contains(" - first line" + Environment.NewLine, sText);
                Assert.Contains(" - Error: second line" + Environment.NewLine, sText);
            });
        }
    }
}
