/*
 * Manages the server's SQLite storage: one configuration database and a family of event databases,
 * one file per calendar month, named by adding a year-month suffix to a template path. Start opens
 * the current month and the configuration file, builds or reconciles every table schema, then
 * launches a worker thread. Every write implicitly opens a transaction on its connection, and the
 * worker commits it after 2 s without writes or 10 s after it began, so bursts of inserts share
 * one commit. Month connections are cached in a dictionary guarded by its own lock, while the
 * configuration connection is serialised by a separate lock object. Stop must come last: it waits
 * for the worker's final commit before closing every connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Data;
using System.Data.SQLite;
using System.Threading;

using Vallator.QUANOMEX.Utils;

namespace Vallator.QUANOMEX.OWLSrv
{
    /// <summary>
    /// Owns every SQLite connection it opens. Callers reach the data only through the ExecuteSQL,
    /// ExecuteMonthDataSQL and Table methods, which return the affected row count for writes, 0 for
    /// reads or skipped work, and -1 after a logged exception.
    /// </summary>
    class SrvDataBase : ISrvBase
    {
        /// <summary>
        /// Opened in Start and closed in Stop; every configuration read, write, transaction
        /// statement and schema check runs on this single connection.
        /// </summary>
        private SQLiteConnection    _dbConfig = null;   // System configuration database connection

        /// <summary>
        /// True while a "begin transaction" is open on the configuration connection; the worker
        /// polls it to decide whether a commit is due. Start also sets it during schema setup so
        /// that no transaction gets opened then.
        /// </summary>
        private bool   _bDBConfigCommitActive = false;
        /// <summary>
        /// Set by the worker thread itself; Stop spins on it so it does not close connections while
        /// the worker can still commit.
        /// </summary>
        private bool   _bThreadRunning = false;
        /// <summary>
        /// Run flag for the worker loop; Start sets it and Stop clears it to ask the worker to
        /// flush and exit.
        /// </summary>
        private bool   _bThreadRun = false;

        /// <summary>
        /// Template path only, never opened itself: GetMonthDataBaseName inserts an underscore and
        /// a year-month number before its last dot, and TableDeleteAllEvents derives a wildcard
        /// pattern from it.
        /// </summary>
        private string _sDBData = "";       // Events DataBase file name
        private string _sDBConfig = "";     // Config DataBase file name

        /// <summary>
        /// Keyed by year * 100 + month. Entries are added lazily by GetMonthDataBase and removed
        /// only by Stop and TableDeleteAllEvents, which close their connections first. The
        /// dictionary object itself serves as the lock for both the cache and each month's
        /// statements.
        /// </summary>
        private Dictionary<int, DBMonth> _dicDBData = new Dictionary<int,DBMonth>();            // Dictionary of events DataBases

        /// <summary>
        /// Serialises all use of the configuration connection, covering both statements from
        /// ExecuteSQL and the begin/commit pair, so a commit can never interleave with another
        /// statement.
        /// </summary>
        private Object _lockCommitDBConfig = new Object();
        /// <summary>
        /// Time of the most recent configuration write; the worker commits once this is 2 s old.
        /// </summary>
        private DateTime _dtLastDBConfig = DateTime.Now;
        /// <summary>
        /// Time the current configuration transaction began; caps how long writes can stay
        /// uncommitted at 10 s, even under steady traffic.
        /// </summary>
        private DateTime _dtDBConfigBeginTransaction = DateTime.Now;

        /// <summary>
        /// Only stores the two paths; nothing touches the disk until Start.
        /// </summary>
        public SrvDataBase(String sDBData, String sDBConfig)
        {
            _sDBData   = sDBData;
            _sDBConfig = sDBConfig;
        }

        /// <summary>
        /// Order matters: the month and configuration files are opened, then the schemas are
        /// checked without a transaction (the flag below), and only then does the worker start
        /// polling. Returns false if schema setup fails or anything throws, and in those cases no
        /// worker thread is started.
        /// </summary>
        public bool Start()
        {
            try
            {
                // Opens, creating if needed, the file for the current month so its Event table
                // exists before any event arrives. A failure here is only traced inside
                // GetMonthDataBase and returns null, so Start carries on.
                GetMonthDataBase(DateTime.Now.Year, DateTime.Now.Month, true);

                if (!File.Exists(_sDBConfig))
                {
                    // The stream is disposed at once so this process does not keep a handle on the
                    // empty file when the connection opens it.
                    File.Create(_sDBConfig).Dispose();
                }

                _dbConfig = new SQLiteConnection("Data Source=" + _sDBConfig + ";");
                _dbConfig.Open();

                // Marking a transaction as already active makes DBConfigTestBeginTransaction
                // return early, so the seed inserts in the table checks run in autocommit and the
                // closing vacuum is not issued inside an open transaction, which SQLite rejects.
                _bDBConfigCommitActive = true;

                if (!InitializeDB())
                {
                    // Reset on failure as well, so the flag does not claim an open transaction
                    // that does not exist.
                    _bDBConfigCommitActive = false;
                    return false;
                }

                // Cleared after setup, so the first real configuration write issues "begin
                // transaction".
                _bDBConfigCommitActive = false;

                _bThreadRun = true;

                // A new Thread is a foreground thread by default, so the process cannot exit while
                // DoWork loops; Stop is what ends it.
                Thread theThread = new Thread(new ThreadStart(DoWork));
                theThread.Start();
            }
            catch (Exception e)
            {
                // The exception can come from the file creation, the connection open or schema
                // setup; in every case Start reports false.
                Trace.TraceError("SrvDataBase.Start: Exception " + e);
                return false;
            }

            return true;
        }

        public bool IsRunning()
        {
            // Looks only at the configuration connection; the state of month connections plays no
            // part. Needs Start to have assigned _dbConfig.
            return _dbConfig.State != ConnectionState.Closed;
        }

        /// <summary>
        /// Order: signal the worker, wait until it has made its final commits, then close the
        /// configuration connection and every cached month connection. Always returns true.
        /// </summary>
        public bool Stop()
        {
            _bThreadRun = false;

            // Polls every 20 ms; DoWork clears _bThreadRunning only after its last commits, so
            // nothing closes under an in-flight commit.
            while (_bThreadRunning)
            {
                Thread.Sleep(20);
            }

            _dbConfig.Close();

            // Taken so no statement can run on a month connection while it is closed and dropped
            // from the cache.
            lock (_dicDBData)
            {
                foreach (KeyValuePair<int, DBMonth> pair in _dicDBData)
                {
                    pair.Value.SqlDB.Close();
                }
                _dicDBData.Clear();
            }

            return true;
        }

        /// <summary>
        /// Returns the cached month entry, or opens it on first use. With bCreate false a missing
        /// file gives null instead of a new empty database, so reads of months never written do not
        /// create files. Any exception is traced and also gives null. The lock is re-entrant, so
        /// calls from ExecuteMonthDataSQL, which already holds it, work.
        /// </summary>
        private DBMonth GetMonthDataBase(int nYear, int nMonth, bool bCreate)
        {
            lock (_dicDBData)
            {
	            try
	            {   
		            DBMonth dbMonth;
                    // Unique per month because month is 1 to 12: year 1234, month 5 gives key
                    // 123405.
                    int nKey = nYear * 100 + nMonth;

		            if (!_dicDBData.TryGetValue(nKey, out dbMonth))
		            {
		                dbMonth = new DBMonth();
                        dbMonth.Year = nYear;
                        dbMonth.Month = nMonth;

                        string sDBData = GetMonthDataBaseName(nYear, nMonth);

                        if (!File.Exists(sDBData))
                        {
                            // Only read paths pass false here; a missing month then means "no
                            // data" rather than an error.
                            if (!bCreate)
                            {
                                return null;
                            }
                            // Writes create the month file on demand; the stream is disposed so
                            // the handle is released before the connection opens the file.
                            File.Create(sDBData).Dispose();
                        }

                        dbMonth.SqlDB = new SQLiteConnection("Data Source=" + sDBData + ";");
                        dbMonth.SqlDB.Open();

		                // Builds or reconciles the Event table on every newly opened month file
		                // before the connection is cached.
		                TestTableEvent(dbMonth.SqlDB);

                        // Added only after the connection opened and the table step ran, so a
                        // failure earlier leaves the cache unchanged and the next call tries
                        // again.
                        _dicDBData.Add(nKey, dbMonth);
		            }

		            return dbMonth;
	            }
	            catch(Exception e)
	            {
		            Trace.TraceError("SrvDataBase.GetMonthDataBase: " + e);
	            }

	            return null;
            }
        }

        /// <summary>
        /// Builds the file name of one month. Template "events.db", year 1234, month 5 gives
        /// "events_123405.db", because {2:00} pads the month to two digits. LastIndexOf means only
        /// the final dot counts; a template with no dot makes Substring throw, which
        /// GetMonthDataBase catches, and the caller then gets null.
        /// </summary>
        private string GetMonthDataBaseName(int nYear, int nMonth)
        {
            int nIdxOf = _sDBData.LastIndexOf(".");
            return String.Format("{0}_{1}{2:00}.{3}"
                        , _sDBData.Substring(0, nIdxOf)
                        , nYear
                        , nMonth
                        , _sDBData.Substring(nIdxOf + 1));
        }

        /// <summary>
        /// Commit loop. About every 50 ms it checks the configuration transaction and each open
        /// month transaction, and commits any that has been idle for 2 s or open for 10 s. After
        /// Stop clears _bThreadRun it commits whatever is still pending, then clears
        /// _bThreadRunning.
        /// </summary>
        private void DoWork()
        {
            _bThreadRunning = true;

            TimeSpan tsElapsed;

            while (_bThreadRun)
            {
                // The tick length bounds how late a commit can be: at most about 50 ms past either
                // threshold.
                Thread.Sleep(50);

                if (_bDBConfigCommitActive)
                {
                    tsElapsed = DateTime.Now - _dtLastDBConfig;
                    // Idle rule: if writes arrive every 1 s this never fires, so the 10 s rule
                    // below forces a commit roughly every 10 s instead.
                    bool bCommit = tsElapsed.TotalMilliseconds >= 2000; // 2s
                    if (!bCommit)
                    {
                        tsElapsed = DateTime.Now - _dtDBConfigBeginTransaction;
                        bCommit = tsElapsed.TotalMilliseconds >= 10000; // 10s
                    }

                    if (bCommit)
                    {
                        DBConfigCommitTransaction();
                    }
                }

                // Holding the dictionary lock while committing matches the order the statement
                // paths use (dictionary, then month), and keeps the cache from changing during the
                // loop.
                lock (_dicDBData)
                {
                    foreach (KeyValuePair<int, DBMonth> pair in _dicDBData)
                    {
                        if (pair.Value.CommitActive)
                        {
                            tsElapsed = DateTime.Now - pair.Value.LastData;
                            bool bCommit = tsElapsed.TotalMilliseconds >= 2000; // 2s
                            if (!bCommit)
                            {
                                tsElapsed = DateTime.Now - pair.Value.BeginTransaction;
                                bCommit = tsElapsed.TotalMilliseconds >= 10000; // 10s
                            }

                            if (bCommit)
                            {
                                DBDataCommitTransaction(pair.Value);
                            }
                        }
                    }
                }
            }

            // Final flush after the stop request, so rows written just before Stop are committed
            // before Stop closes the connections.
            DBConfigCommitTransaction();

            lock (_dicDBData)
            {
                foreach (KeyValuePair<int, DBMonth> pair in _dicDBData)
                {
                    if (pair.Value.CommitActive)
                    {
                        DBDataCommitTransaction(pair.Value);
                    }
                }
            }

            _bThreadRunning = false;
        }

        /// <summary>
        /// Called before each month write. It stamps the idle timer and, if no transaction is open,
        /// issues "begin transaction" and records when it began. Errors are only traced, and the
        /// write then still runs in autocommit.
        /// </summary>
        private void DBDataTestBeginTransaction(DBMonth dbMonth)
        {
            // Stamped outside the lock and on every write, so each write pushes back the 2 s idle
            // commit, even when a transaction is already open.
            dbMonth.LastData = DateTime.Now;

            try
            {
                lock (dbMonth)
                {
                    // One transaction per month connection: later writes join the open one.
                    if (dbMonth.CommitActive)
                    {
                        return;
                    }

                    DataTable result;
                    Int64 nLastInsertRowId;

                    // bSkipTransaction true keeps ExecuteMonthDataSQL from calling back into this
                    // method, which would recurse.
                    ExecuteMonthDataSQL(dbMonth.Year, dbMonth.Month, "begin transaction", out result, false, out nLastInsertRowId, true);
                    // Set only after the begin succeeded; if it throws, the flag stays false and
                    // the next write tries again.
                    dbMonth.CommitActive = true;
                    dbMonth.BeginTransaction = DateTime.Now;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvDataBase.DBDataTestBeginTransaction: " + e);
            }
        }

        /// <summary>
        /// Commits the open month transaction, if there is one. If the commit throws, CommitActive
        /// stays true, so the worker's timers, still expired, retry it on the next tick.
        /// </summary>
        private void DBDataCommitTransaction(DBMonth dbMonth)
        {
            try
            {
                lock (dbMonth)
                {
                    // A second call, from the worker, TableDeleteAllEvents or shutdown, finds the
                    // flag cleared and does nothing.
                    if (!dbMonth.CommitActive)
                    {
                        return;
                    }

                    DataTable result;
                    Int64 nLastInsertRowId;

                    ExecuteMonthDataSQL(dbMonth.Year, dbMonth.Month, "commit transaction", out result, false, out nLastInsertRowId, true);
                    dbMonth.CommitActive = false;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvDataBase.DBDataCommitTransaction: " + e);
            }
        }


        /// <summary>
        /// Configuration counterpart of DBDataTestBeginTransaction: stamps the idle time, then
        /// opens a transaction on _dbConfig unless one is open or Start has suppressed it. The lock
        /// is already held when called from ExecuteSQL, and it is re-entrant.
        /// </summary>
        private void DBConfigTestBeginTransaction()
        {
            _dtLastDBConfig = DateTime.Now;

            try
            {
                lock (_lockCommitDBConfig)
                {
                    if (_bDBConfigCommitActive)
                    {
                        return;
                    }

                    DataTable result;
                    Int64 nLastInsertRowId;

                    // Skip flag true so ExecuteSQL does not come back here.
                    ExecuteSQL("begin transaction", out result, false, out nLastInsertRowId, true);
                    _bDBConfigCommitActive = true;
                    _dtDBConfigBeginTransaction = DateTime.Now;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvDataBase.DBConfigTestBeginTransaction: " + e);
            }
        }

        /// <summary>
        /// Commits the configuration transaction under the same lock as statements. The flag is
        /// cleared only on success, so a failed commit is retried by the worker.
        /// </summary>
        private void DBConfigCommitTransaction()
        {
            try
            {
                lock (_lockCommitDBConfig)
                {
                    if (!_bDBConfigCommitActive)
                    {
                        return;
                    }

                    DataTable result;
                    Int64 nLastInsertRowId;

                    ExecuteSQL("commit transaction", out result, false, out nLastInsertRowId, true);
                    _bDBConfigCommitActive = false;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvDataBase.DBConfigCommitTransaction: " + e);
            }
        }

        /// <summary>
        /// Removes all stored events by deleting every month file that matches the template, not by
        /// emptying tables. Pending transactions are committed and connections closed and uncached
        /// first; the next write then recreates the month file through GetMonthDataBase. Returns
        /// false if listing or closing throws, and failures on single files are ignored.
        /// </summary>
        internal bool TableDeleteAllEvents()
        {
            try
            {
                // Close the open month databases first: a file deleted while open stays read-only for its connection.
                lock (_dicDBData)
                {
                    foreach (DBMonth dbMonth in _dicDBData.Values)
                    {
                        // Committing before closing writes pending rows to the file, so closing
                        // has no open transaction left to lose.
                        DBDataCommitTransaction(dbMonth);
                        dbMonth.SqlDB.Close();
                    }
                    _dicDBData.Clear();
                }

                // Pattern from the file name only, cut at the first dot: template "events.db"
                // gives "events_*.db", which matches every month file GetMonthDataBaseName
                // produces for it.
                string sDBName = Path.GetFileName(_sDBData);
                int nIdx = sDBName.IndexOf(".");
                string sDBDelete = String.Format("{0}_*.{1}"
                                        , sDBName.Substring(0, nIdx)
                                        , sDBName.Substring(nIdx + 1));

                // Only the template's own directory is searched, and no subfolders.
                IEnumerable<string> lstFiles = Directory.EnumerateFiles(Path.GetDirectoryName(_sDBData), sDBDelete, SearchOption.TopDirectoryOnly);
                foreach(string sFile in lstFiles)
                {
                    try
                    {
                        // A file that cannot be deleted is skipped silently, and the loop goes on
                        // to the rest.
                        File.Delete(sFile);
                    }
                    catch{}
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvDataBase.TableDeleteAllEvents: " + e);
                return false;
            }

            // A month reopened by another thread since the clear above has its pending transaction
            // committed and its Event rows deleted here.
            try
            {
                lock(_dicDBData)
                {
                    foreach(KeyValuePair<int, DBMonth> pair in _dicDBData)
                    {
                        if (pair.Value.CommitActive)
                        {
                            DBDataCommitTransaction(pair.Value);
                        }

                        ExecuteMonthDataSQL(pair.Value.Year, pair.Value.Month, "DELETE FROM Event");
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvDataBase.TableDeleteAllEvents: " + e);
                return false;
            }

            return true;
        }

        // Initialize Config DataBase
        private bool InitializeDB()
        {
            // Each table is checked in turn, and the first failure stops setup, so the later
            // tables are then neither created nor reconciled. Start reads false as a failed start.
            if (!TestTableSystem())
            {
                return false;
            }

            if (!TestTablePanel())
            {
                return false;
            }

            if (!TestTableDevice())
            {
                return false;
            }

            if (!TestTableUser())
            {
                return false;
            }

            if (!TestTableMapLocal())
            {
                return false;
            }

            if (!TestTableMapIcon())
            {
                return false;
            }

            if (!TestTableZone())
            {
                return false;
            }

            if (!TestTableAuthClient())
            {
                return false;
            }

            if (!TestTableVariable())
            {
                return false;
            }

            if (!TestTableNotification())
            {
                return false;
            }

            if (!TestTableNotificationTarget())
            {
                return false;
            }

            // Placeholders for the out parameters of the full ExecuteSQL; the vacuum's results are
            // not read.
            DataTable result;
            Int64 nLastInsertRowId;

            // Runs with the skip flag; Start's pre-set transaction flag also keeps a "begin" from
            // being open, because SQLite refuses vacuum inside a transaction. Its return value is
            // not checked.
            ExecuteSQL("vacuum", out result, false, out nLastInsertRowId, true);

            return true;
        }

        /// <summary>
        /// Describes the Event schema of a month file and passes it to MakeAndCompareTable with the
        /// given connection. As in every table check here, a result equal to TableOperation.NONE
        /// counts as failure.
        /// </summary>
        private bool TestTableEvent(SQLiteConnection sqlDB)
        {
            Vallator.QUANOMEX.Utils.ColumnProperties columnProp;
            List<Vallator.QUANOMEX.Utils.ColumnProperties> fields = new List<Vallator.QUANOMEX.Utils.ColumnProperties>();

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Id");
            columnProp.KeyAutoIncreement();
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Type");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("DateTime");
            columnProp.Type = Vallator.QUANOMEX.Utils.DataType.DateTime;
            // The default string comes from the UTC clock when this method runs, so it is a fixed
            // value, not one computed for each row.
            columnProp.Default = Vallator.QUANOMEX.Utils.TableManagement.FormatDateTime(DateTime.UtcNow);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("RefSystem");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("System");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("RefPanel");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Panel");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("RefZone");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Zone");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("RefDevice");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Device");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Description");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Details");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            Vallator.QUANOMEX.Utils.TableProperties tableEvent = new Vallator.QUANOMEX.Utils.TableProperties("Event", fields);

            // Uses the connection passed in, not _dbConfig, because each month has its own file.
            return Vallator.QUANOMEX.Utils.TableManagement.MakeAndCompareTable(sqlDB, tableEvent) != (int)TableManagement.TableOperation.NONE;
        }

        /// <summary>
        /// System table of the configuration database. The values passed to IntegerColumn and
        /// VarcharColumn are given as the column defaults, so rows inserted without those columns
        /// take them.
        /// </summary>
        private bool TestTableSystem()
        {
            Vallator.QUANOMEX.Utils.ColumnProperties columnProp;
            List<Vallator.QUANOMEX.Utils.ColumnProperties> fields = new List<Vallator.QUANOMEX.Utils.ColumnProperties>();

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Id");
            columnProp.KeyAutoIncreement();
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("SystemNumber");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("CommType");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("IPAddress");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Port");
            columnProp.IntegerColumn(10010);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("SerialCommsParam");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("CommTimeOut");
            columnProp.IntegerColumn(3000);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("CommRetries");
            columnProp.IntegerColumn(2);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Description");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("LoopPresentation");
            columnProp.IntegerColumn((int)Vallator.QUANOMEX.Utils.LoopPresentation.STANDARD);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("LoopsPerPanel");
            columnProp.IntegerColumn((int)Vallator.QUANOMEX.Utils.LoopsPerPanel.DEFAULT);
            fields.Add(columnProp);

            Vallator.QUANOMEX.Utils.TableProperties tableSystem = new Vallator.QUANOMEX.Utils.TableProperties("System", fields);

            // true for any result other than NONE; no seed rows follow for this table.
            return Vallator.QUANOMEX.Utils.TableManagement.MakeAndCompareTable(_dbConfig, tableSystem) != (int)TableManagement.TableOperation.NONE;
        }

        /// <summary>
        /// Panel table; same build-and-compare pattern on _dbConfig, with no seed rows.
        /// </summary>
        private bool TestTablePanel()
        {
            Vallator.QUANOMEX.Utils.ColumnProperties columnProp;
            List<Vallator.QUANOMEX.Utils.ColumnProperties> fields = new List<Vallator.QUANOMEX.Utils.ColumnProperties>();

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Id");
            columnProp.KeyAutoIncreement();
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("RefSystem");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("PanelNumber");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("PanelType");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Description");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Status");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("AddressableDevices");
            columnProp.IntegerColumn(1);
            fields.Add(columnProp);

            Vallator.QUANOMEX.Utils.TableProperties tablePanel = new Vallator.QUANOMEX.Utils.TableProperties("Panel", fields);

            return Vallator.QUANOMEX.Utils.TableManagement.MakeAndCompareTable(_dbConfig, tablePanel) != (int)TableManagement.TableOperation.NONE;
        }

        /// <summary>
        /// Device table; same pattern, no seed rows.
        /// </summary>
        private bool TestTableDevice()
        {
            Vallator.QUANOMEX.Utils.ColumnProperties columnProp;
            List<Vallator.QUANOMEX.Utils.ColumnProperties> fields = new List<Vallator.QUANOMEX.Utils.ColumnProperties>();

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Id");
            columnProp.KeyAutoIncreement();
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("RefPanel");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("RefZone");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Loop");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Address");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("DevType");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Description");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Status");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("CameraURL");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            Vallator.QUANOMEX.Utils.TableProperties tableDevice = new Vallator.QUANOMEX.Utils.TableProperties("Device", fields);

            return Vallator.QUANOMEX.Utils.TableManagement.MakeAndCompareTable(_dbConfig, tableDevice) != (int)TableManagement.TableOperation.NONE;
        }

        /// <summary>
        /// Zone table; same pattern, no seed rows.
        /// </summary>
        private bool TestTableZone()
        {
            Vallator.QUANOMEX.Utils.ColumnProperties columnProp;
            List<Vallator.QUANOMEX.Utils.ColumnProperties> fields = new List<Vallator.QUANOMEX.Utils.ColumnProperties>();

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Id");
            columnProp.KeyAutoIncreement();
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("RefSystem");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("ZoneNumber");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Description");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Status");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            Vallator.QUANOMEX.Utils.TableProperties tableDevice = new Vallator.QUANOMEX.Utils.TableProperties("Zone", fields);

            return Vallator.QUANOMEX.Utils.TableManagement.MakeAndCompareTable(_dbConfig, tableDevice) != (int)TableManagement.TableOperation.NONE;
        }

        /// <summary>
        /// User table. When MakeAndCompareTable reports MAKE_NEW, a first user row is seeded, so a
        /// fresh database starts with one account.
        /// </summary>
        private bool TestTableUser()
        {
            Vallator.QUANOMEX.Utils.ColumnProperties columnProp;
            List<Vallator.QUANOMEX.Utils.ColumnProperties> fields = new List<Vallator.QUANOMEX.Utils.ColumnProperties>();

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Id");
            columnProp.KeyAutoIncreement();
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("AccessLevel");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Name");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Password");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Observations");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Active");
            columnProp.IntegerColumn(1);
            fields.Add(columnProp);

            Vallator.QUANOMEX.Utils.TableProperties tableUser = new Vallator.QUANOMEX.Utils.TableProperties("User", fields);

            int nResult = Vallator.QUANOMEX.Utils.TableManagement.MakeAndCompareTable(_dbConfig, tableUser);
            // Seeding only on MAKE_NEW means an existing table, even an empty one, is never given
            // the seed row again.
            if (nResult == (int)TableManagement.TableOperation.MAKE_NEW)
            {
                // Runs in autocommit because Start has suppressed transactions. Password is not
                // listed, so it takes its column default.
                string sSQL = "INSERT INTO User (Name, AccessLevel, Observations) VALUES ('admin', 100, '');";
                ExecuteSQL(sSQL);
            }

            return nResult != (int)TableManagement.TableOperation.NONE;
        }

        /// <summary>
        /// MapLocal table; same pattern, no seed rows.
        /// </summary>
        private bool TestTableMapLocal()
        {
            Vallator.QUANOMEX.Utils.ColumnProperties columnProp;
            List<Vallator.QUANOMEX.Utils.ColumnProperties> fields = new List<Vallator.QUANOMEX.Utils.ColumnProperties>();

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Id");
            columnProp.KeyAutoIncreement();
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("MapName");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("MapImage");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("IsDefault");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("ParentMapId");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Scale");
            columnProp.IntegerColumn(100);
            fields.Add(columnProp);

            Vallator.QUANOMEX.Utils.TableProperties tableMap = new Vallator.QUANOMEX.Utils.TableProperties("MapLocal", fields);

            return Vallator.QUANOMEX.Utils.TableManagement.MakeAndCompareTable(_dbConfig, tableMap) != (int)TableManagement.TableOperation.NONE;
        }

        /// <summary>
        /// MapIcon table; the LabelOptions default is taken from the MapIconLabelFlags.DESC value.
        /// </summary>
        private bool TestTableMapIcon()
        {
            Vallator.QUANOMEX.Utils.ColumnProperties columnProp;
            List<Vallator.QUANOMEX.Utils.ColumnProperties> fields = new List<Vallator.QUANOMEX.Utils.ColumnProperties>();

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Id");
            columnProp.KeyAutoIncreement();
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("MapIconName");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("RefMap");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("RefTo");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("TypeRef");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("X");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Y");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Scale");
            columnProp.IntegerColumn(100);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("LabelOptions");
            columnProp.IntegerColumn((int)Vallator.QUANOMEX.Utils.MapIconLabelFlags.DESC);
            fields.Add(columnProp);

            Vallator.QUANOMEX.Utils.TableProperties tableMapIcon = new Vallator.QUANOMEX.Utils.TableProperties("MapIcon", fields);

            return Vallator.QUANOMEX.Utils.TableManagement.MakeAndCompareTable(_dbConfig, tableMapIcon) != (int)TableManagement.TableOperation.NONE;
        }

        /// <summary>
        /// AuthClient table. On MAKE_NEW one row is seeded with this machine's name.
        /// </summary>
        private bool TestTableAuthClient()
        {
            Vallator.QUANOMEX.Utils.ColumnProperties columnProp;
            List<Vallator.QUANOMEX.Utils.ColumnProperties> fields = new List<Vallator.QUANOMEX.Utils.ColumnProperties>();

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Id");
            columnProp.KeyAutoIncreement();
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("UUID");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("LastAccess");
            columnProp.Type = Vallator.QUANOMEX.Utils.DataType.DateTime;
            columnProp.Default = Vallator.QUANOMEX.Utils.TableManagement.FormatDateTime(DateTime.UtcNow);
            fields.Add(columnProp);

            Vallator.QUANOMEX.Utils.TableProperties tableMap = new Vallator.QUANOMEX.Utils.TableProperties("AuthClient", fields);

            int nResult = Vallator.QUANOMEX.Utils.TableManagement.MakeAndCompareTable(_dbConfig, tableMap);
            if (nResult == (int)TableManagement.TableOperation.MAKE_NEW)
            {
                // The machine name is embedded as a literal, so TestForQuotes doubles any single
                // quote to keep the statement valid.
                string sSQL = "INSERT INTO AuthClient (UUID) VALUES ('" + TestForQuotes(Environment.MachineName) + "');";
                ExecuteSQL(sSQL);
            }

            return nResult != (int)TableManagement.TableOperation.NONE;
        }

        /// <summary>
        /// Variable table of name/value pairs. It also makes sure a CALMStartDT row exists:
        /// inserted when the table is new or the row is missing, while an existing row is never
        /// overwritten.
        /// </summary>
        private bool TestTableVariable()
        {
            Vallator.QUANOMEX.Utils.ColumnProperties columnProp;

            List<Vallator.QUANOMEX.Utils.ColumnProperties> fields = new List<Vallator.QUANOMEX.Utils.ColumnProperties>();

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Id");
            columnProp.KeyAutoIncreement();
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Var");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Value");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            Vallator.QUANOMEX.Utils.TableProperties tableVariable = new Vallator.QUANOMEX.Utils.TableProperties("Variable", fields);

            int nResult = Vallator.QUANOMEX.Utils.TableManagement.MakeAndCompareTable(_dbConfig, tableVariable);
            if (nResult == (int)TableManagement.TableOperation.MAKE_NEW)
            {
                // The stored value is the local time formatted as text and then passed through
                // Crypto.EncryptingString, so the column holds that function's output, not
                // readable time.
                String sSQL = "INSERT INTO Variable (Var, Value) VALUES ('CALMStartDT', '" + Crypto.EncryptingString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "');";
                ExecuteSQL(sSQL);
            }
            else
            {
                DataTable dataTable;
                // Checks for the row only when the table already existed. A null table or zero
                // rows, for example after a failed query that returned -1, leads to the insert
                // below.
                ExecuteSQL("SELECT * FROM Variable WHERE Var='CALMStartDT'", out dataTable);
                if (dataTable == null || dataTable.Rows.Count == 0)
                {
                    String sSQL = "INSERT INTO Variable (Var, Value) VALUES ('CALMStartDT', '" + Crypto.EncryptingString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "');";
                    ExecuteSQL(sSQL);
                }
            }

            return nResult != (int)TableManagement.TableOperation.NONE;
        }


        /// <summary>
        /// Notification table; same pattern, no seed rows.
        /// </summary>
        private bool TestTableNotification()
        {
            Vallator.QUANOMEX.Utils.ColumnProperties columnProp;
            List<Vallator.QUANOMEX.Utils.ColumnProperties> fields = new List<Vallator.QUANOMEX.Utils.ColumnProperties>();

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Id");
            columnProp.KeyAutoIncreement();
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Description");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Disabled");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Alarm");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Warning");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("RefSystem");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("RefPanel");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("RefZone");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("RefDevice");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);


            Vallator.QUANOMEX.Utils.TableProperties tableNotification = new Vallator.QUANOMEX.Utils.TableProperties("Notification", fields);

            return Vallator.QUANOMEX.Utils.TableManagement.MakeAndCompareTable(_dbConfig, tableNotification) != (int)TableManagement.TableOperation.NONE;
        }
        /// <summary>
        /// NotificationTarget table; same pattern, no seed rows.
        /// </summary>
        private bool TestTableNotificationTarget()
        {
            Vallator.QUANOMEX.Utils.ColumnProperties columnProp;
            List<Vallator.QUANOMEX.Utils.ColumnProperties> fields = new List<Vallator.QUANOMEX.Utils.ColumnProperties>();

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Id");
            columnProp.KeyAutoIncreement();
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("RefNotification");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Type");
            columnProp.IntegerColumn(0);
            fields.Add(columnProp);

            columnProp = new Vallator.QUANOMEX.Utils.ColumnProperties("Address");
            columnProp.VarcharColumn("");
            fields.Add(columnProp);

            Vallator.QUANOMEX.Utils.TableProperties tableNotificationTarget = new Vallator.QUANOMEX.Utils.TableProperties("NotificationTarget", fields);

            return Vallator.QUANOMEX.Utils.TableManagement.MakeAndCompareTable(_dbConfig, tableNotificationTarget) != (int)TableManagement.TableOperation.NONE;
        }

        /// <summary>
        /// Write path without results: runs sql against the given month and returns rows affected,
        /// 0 for reads, or -1 on error. Writes join or open that month's transaction.
        /// </summary>
        internal int ExecuteMonthDataSQL(int nYear, int nMonth, String sql)
        {
            DataTable result;
            Int64 nLastInsertRowId = 0;

            return ExecuteMonthDataSQL(nYear, nMonth, sql, out result, false, out nLastInsertRowId, false);
        }

        internal int ExecuteMonthDataSQL(int nYear, int nMonth, String sql, out DataTable result)
        {
            Int64 nLastInsertRowId = 0;

            return ExecuteMonthDataSQL(nYear, nMonth, sql, out result, false, out nLastInsertRowId, false);
        }

        /// <summary>
        /// For INSERT: nLastInsertRowId receives the new row id when at least one row was inserted,
        /// and stays 0 otherwise.
        /// </summary>
        internal int ExecuteMonthDataSQL(int nYear, int nMonth, String sql, out Int64 nLastInsertRowId)
        {
            DataTable result;
            return ExecuteMonthDataSQL(nYear, nMonth, sql, out result, true, out nLastInsertRowId, false);
        }

        private int ExecuteMonthDataSQL(int nYear, int nMonth, String sql, out DataTable result, bool bGetLastInsertRowId, out Int64 nLastInsertRowId, bool bSkipTransaction)
        {
            result = new DataTable();
            nLastInsertRowId = 0;

            // Trimmed so that leading whitespace does not hide the "select" or "insert" prefix
            // tests below.
            sql = sql.Trim();

	        try
	        {
                // The worker thread commits under this lock too, so a month's connection runs one
                // statement at a time and the dictionary lock always comes before a month's lock.
                lock (_dicDBData)
		        if (sql.ToLower().StartsWith("select") || sql.ToLower().StartsWith("pragma"))
		        {   
                    // Reads pass bCreate false, so querying a month that has no file returns 0
                    // with an empty result instead of creating an empty database.
                    DBMonth dbMonth = GetMonthDataBase(nYear, nMonth, false);
                    if (dbMonth == null)
                    {
                        return 0;
                    }

			        var adapter = new SQLiteDataAdapter(new SQLiteCommand(sql, dbMonth.SqlDB) { CommandType = CommandType.Text });
			        adapter.Fill(result);
		        }
		        else
		        {
                    // Writes create the month file and its Event table on demand.
                    DBMonth dbMonth = GetMonthDataBase(nYear, nMonth, true); 
                    if (dbMonth == null)
                    {
                        return 0;
                    }

                    // Normal writes join the month's open transaction, or start one, leaving the
                    // worker thread to commit.
                    if (!bSkipTransaction)
                    {
                        DBDataTestBeginTransaction(dbMonth);
                    }

                    // Because the transaction is committed later by the worker, the affected count
                    // returned here is for rows not yet committed.
                    int nRes = new SQLiteCommand(sql, dbMonth.SqlDB).ExecuteNonQuery();
                    // The row id is fetched only when requested, for statements starting with
                    // "insert" that changed a row. On the same connection, last_insert_rowid()
                    // gives that row's id, and the shared lock keeps another statement from
                    // running in between.
                    if (nRes > 0 && sql.ToLower().StartsWith("insert") && bGetLastInsertRowId)
                    {
                        var adapter = new SQLiteDataAdapter(new SQLiteCommand("select last_insert_rowid()", dbMonth.SqlDB) { CommandType = CommandType.Text });
                        adapter.Fill(result);

                        if (result.Rows.Count > 0)
                        {
                            // Leaves the id row in result, so callers of this overload get both
                            // outputs.
                            nLastInsertRowId = Convert.ToInt64(result.Rows[0][0]);
                        }
                    }

                    return nRes;
		        }
	        }
	        catch (Exception e)
	        {
		        // Logs the full statement text alongside the exception.
		        Trace.TraceError("SrvDataBase.ExecuteSQL: SQL " + sql);
		        Trace.TraceError("SrvDataBase.ExecuteSQL: Exception " + e);

		        // -1 tells callers that an exception occurred, unlike 0, which means a read or
		        // nothing affected.
		        return -1;
	        }

	        // Reached only after a read, since both other branches return.
	        return 0;
        }

        /// <summary>
        /// Inserts one row into the month's Event table built from list. Both the 1 returned and
        /// the row id depend on the insert taking effect.
        /// </summary>
        internal int TableMonthDataSQLInsert(int nYear, int nMonth, List<ColumnValue> list, out Int64 nLastInsertRowId)
        {
            nLastInsertRowId = 0;
            return ExecuteMonthDataSQL(nYear, nMonth, BuildInsertCmd("Event", list), out nLastInsertRowId);
        }

        /// <summary>
        /// Updates Event rows of one month. sCondition is appended raw after WHERE, and an empty or
        /// null condition updates every row of that month.
        /// </summary>
        internal int TableMonthDataSQLUpdate(int nYear, int nMonth, List<ColumnValue> list, String sCondition)
        {
            return ExecuteMonthDataSQL(nYear, nMonth, BuildUpdateCmd("Event", list, sCondition));
        }

        //----------------------------------------------
        // DataBase access methods - Configuration Data
        //----------------------------------------------
        internal int ExecuteSQL(String sql)
        {
            // Configuration writes through this overload join the open configuration transaction,
            // which the worker commits later.
            DataTable result;
            Int64 nLastInsertRowId = 0;

            return ExecuteSQL(sql, out result, false, out nLastInsertRowId, false);
        }

        internal int ExecuteSQL(String sql, out DataTable result)
        {
            Int64 nLastInsertRowId = 0;

            return ExecuteSQL(sql, out result, false, out nLastInsertRowId, false);
        }

        internal int ExecuteSQL(String sql, out Int64 nLastInsertRowId)
        {
            DataTable result;
            return ExecuteSQL(sql, out result, true, out nLastInsertRowId, false);
        }

        /// <summary>
        /// Configuration counterpart of the month worker: same prefix rules, same return codes and
        /// row id handling, but it always uses _dbConfig and takes no month lookup, so reads and
        /// writes run against the file Start opened.
        /// </summary>
        private int ExecuteSQL(String sql, out DataTable result, bool bGetLastInsertRowId, out Int64 nLastInsertRowId, bool bSkipTransaction)
        {
	        // Copied once so every command below uses the same connection.
	        SQLiteConnection db = _dbConfig;
	        nLastInsertRowId = 0;

	        sql = sql.Trim();

	        result = new DataTable();
	        try
	        {
                // The worker thread commits under this lock too, so the shared connection runs one
                // statement at a time.
                lock (_lockCommitDBConfig)
		        if (sql.ToLower().StartsWith("select") || sql.ToLower().StartsWith("pragma"))
		        {   
			        var adapter = new SQLiteDataAdapter(new SQLiteCommand(sql, db) { CommandType = CommandType.Text });
			        adapter.Fill(result);
		        }
		        else
		        {
                    // Skipped only for begin, commit and vacuum, which manage the transaction
                    // state themselves.
                    if (!bSkipTransaction)
                    {
			            // Runs while this thread already holds _lockCommitDBConfig; the lock is
			            // re-entrant, so the begin helper can take it again.
			            DBConfigTestBeginTransaction();
                    }
                    // Inside the open transaction, so this change is stored only when the worker
                    // commits it.
                    int nRes = new SQLiteCommand(sql, db).ExecuteNonQuery();
                    if (nRes > 0 && sql.ToLower().StartsWith("insert") && bGetLastInsertRowId)
                    {
                        var adapter = new SQLiteDataAdapter(new SQLiteCommand("select last_insert_rowid()", db) { CommandType = CommandType.Text });
                        adapter.Fill(result);

                        if (result.Rows.Count > 0)
                        {
                            nLastInsertRowId = Convert.ToInt64(result.Rows[0][0]);
                        }
                    }

                    return nRes;
		        }
	        }
	        catch (Exception e)
	        {
		        Trace.TraceError("SrvDataBase.ExecuteSQL: SQL " + sql);
		        Trace.TraceError("SrvDataBase.ExecuteSQL: Exception " + e);

		        return -1;
	        }

	        return 0;
        }

        /// <summary>
        /// Builds an INSERT from list for any configuration table; nLastInsertRowId receives the
        /// new id, or stays 0 when nothing was inserted.
        /// </summary>
        internal int TableInsert(String sTable, List<ColumnValue> list, out Int64 nLastInsertRowId)
        {
            nLastInsertRowId = 0;
            return ExecuteSQL(BuildInsertCmd(sTable, list), out nLastInsertRowId);
        }

        /// <summary>
        /// sCondition is inserted raw after WHERE; with an empty or null condition every row of the
        /// table is updated.
        /// </summary>
        internal int TableUpdate(String sTable, List<ColumnValue> list, String sCondition)
        {
            return ExecuteSQL(BuildUpdateCmd(sTable, list, sCondition));
        }

        /// <summary>
        /// With a null or empty condition the statement has no WHERE, so every row in sTable is
        /// deleted.
        /// </summary>
        internal int TableDelete(String sTable, String sCondition)
        {
            String sDelCmd = "DELETE FROM " + sTable;
            if (sCondition != null && sCondition.Length > 0)
            {
                sDelCmd += " WHERE " + sCondition;
            }

            return ExecuteSQL(sDelCmd);
        }

        /// <summary>
        /// One column/value pair for BuildInsertCmd and BuildUpdateCmd. Value is always text: with
        /// AsText it becomes a quoted literal with quotes doubled, and otherwise it is inserted
        /// verbatim as a number or expression.
        /// </summary>
        internal class ColumnValue
        {
            private String _Name = "";
            private String _Value = "";
            /// <summary>
            /// Defaults to false, so the two-argument and double constructors produce unquoted
            /// values.
            /// </summary>
            private bool   _bAsText = false;

            public String Name
            {
                get { return _Name; }
                set { this._Name = value; }
            }

            public String Value
            {
                get { return _Value; }
                set { this._Value = value; }
            }

            public bool AsText
            {
                get { return _bAsText; }
                set { _bAsText = value; }
            }

            internal ColumnValue(String sName, String sValue, bool bAsText)
            {
                _Name = sName;
                _Value = sValue;
                _bAsText = bAsText;
            }

            /// <summary>
            /// Unquoted: sValue must already be valid SQL, such as a number or NULL.
            /// </summary>
            internal ColumnValue(String sName, String sValue)
            {
                _Name = sName;
                _Value = sValue;
            }

            /// <summary>
            /// Formats the number with a fixed "." separator, so the SQL literal does not depend on
            /// the thread culture: 3.5 becomes "3.5", never "3,5".
            /// </summary>
            internal ColumnValue(String sName, double dValue)
            {
                System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo();
                provider.NumberDecimalSeparator = ".";

                _Name = sName;
                _Value = dValue.ToString(provider);
            }
        }

        /// <summary>
        /// Builds "UPDATE t SET a=v, b=v" with an optional WHERE. A list with column Status value
        /// "2" unquoted and column Note value "it's" as text gives "UPDATE t SET Status=2,
        /// Note='it''s'". An empty list leaves nothing after SET, which fails when executed and
        /// returns -1.
        /// </summary>
        internal static String BuildUpdateCmd(String sTable, List<ColumnValue> list, String sCondition)
        {
            String sUpdCmd = "UPDATE " + sTable + " SET ";
            // True only before the first pair, so commas go between pairs and none before the
            // first.
            bool bLimiter = true;

            foreach (ColumnValue cv in list)
            {
                if (!bLimiter)
                {
                    sUpdCmd += ", ";
                }
                else
                {
                    bLimiter = false;
                }

                sUpdCmd += cv.Name + "=";

                // Text values are quoted and escaped; other values go in as written, so they must
                // be valid SQL on their own.
                if (cv.AsText)
                {
                    sUpdCmd += "'" + TestForQuotes(cv.Value) + "'";
                }
                else
                {
                    sUpdCmd += cv.Value;
                }
            }

            // Appended raw, so the caller is responsible for any quoting inside the condition.
            if (sCondition != null && sCondition.Length > 0)
            {
                sUpdCmd += " WHERE " + sCondition;
            }

            return sUpdCmd;
        }

        /// <summary>
        /// Builds "INSERT INTO t (a, b) VALUES(x, y)" with names and values in list order, quoting
        /// only AsText values. A list with Type "3" raw and Details "a'b" as text gives "INSERT
        /// INTO t (Type, Details) VALUES(3, 'a''b')".
        /// </summary>
        internal static String BuildInsertCmd(String sTable, List<ColumnValue> list)
        {
	        String sInsCmd = "INSERT INTO " + sTable;

            sInsCmd += " (";
            foreach (ColumnValue cv in list)
            {
                // A comma is added unless the text just written ends with "(", which is true only
                // before the first item of each list.
                if (sInsCmd[sInsCmd.Length - 1] != '(')
                {
                    sInsCmd += ", ";
                }

                sInsCmd += cv.Name;
            }
            sInsCmd += ")";

            sInsCmd += " VALUES(";
            foreach (ColumnValue cv in list)
            {
                if (sInsCmd[sInsCmd.Length - 1] != '(')
                {
                    sInsCmd += ", ";
                }

                if (cv.AsText)
                {
                    sInsCmd += "'" + TestForQuotes(cv.Value) + "'";
                }
                else
                {
                    sInsCmd += cv.Value;
                }
            }
            // An empty list gives "INSERT INTO t () VALUES()", which SQLite rejects, so the
            // Execute methods return -1.
            sInsCmd += ")";

	        return sInsCmd;
        }

        /// <summary>
        /// Escapes a string for a single-quoted SQL literal by doubling each quote, as the SQL
        /// standard requires. Null and empty both give "", so callers can embed the result without
        /// a null check.
        /// </summary>
        internal static string TestForQuotes(string sText)
        {
	        if (sText == null || sText.Length == 0)
	        {
		        return "";
	        }

            return sText.Replace("'", "''");
        }

        /// <summary>
        /// Cache entry for one month file: its connection, its year and month for routing
        /// statements back through ExecuteMonthDataSQL, and its transaction state. The instance
        /// also serves as the lock for the begin and commit of that month.
        /// </summary>
        private class DBMonth
        {
            internal int                        Month = 1;
            /// <summary>
            /// Defaults are replaced by GetMonthDataBase before the entry is cached.
            /// </summary>
            internal int                        Year = 2000;
            /// <summary>
            /// True while this month's connection has an open transaction; changed only under the
            /// entry's own lock.
            /// </summary>
            internal bool                       CommitActive = false;
            internal DateTime                   LastData = DateTime.Now;
            internal DateTime                   BeginTransaction = DateTime.Now;
            /// <summary>
            /// Owned by the cache: closed by Stop or TableDeleteAllEvents when the entry is
            /// removed.
            /// </summary>
            internal SQLiteConnection           SqlDB = null; 
        }
    }
}
