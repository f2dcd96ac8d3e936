/*
 * Coordinates a monitoring server: it owns the settings, the data layer, the panel communication
 * service, the WCF endpoint and the licence client, and it routes events to storage, client
 * callbacks, e-mail or SMS notifications and MQTT. Start loads settings, opens the database,
 * starts WCF and the licence client, launches two worker threads and logs a start event. Stop
 * waits for both threads to exit before shutting the services down in reverse order. NewEvent
 * fills in names for an incoming event, stores it in a month table, parks it as the pending client
 * callback and files it under each matching notification rule. DoWork later flushes that callback;
 * ThreadNotifications drains the MQTT queue and sends notification batches once they are due, and
 * both take a lock on the shared pending event, notification dictionary and MQTT queue. The
 * remaining members insert, update, delete and query table rows with raw SQL filter strings, and
 * back up, restore or factory-reset the configuration.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Belvofen;
using Vallator.QUANOMEX.OWLSrv.WCF;
using Vallator.QUANOMEX.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Web;
using System.Threading;
using Vallator.QUANOMEX.OWLSrv.Properties;
using System.Runtime.Serialization;

namespace Vallator.QUANOMEX.OWLSrv
{
	/// <summary>
	/// _srvDataBase, _srvPanel, _srvWCF, _calm and _traceListner are only assigned in Start, so
	/// every member that touches them needs Start to have run first.
	/// </summary>
	public class SrvCore : ISrvBase
	{
		/// <summary>
		/// Static, so all instances share one HTTP client and its default headers; the SMS send
		/// method locks on it, so at most one SMS request is in flight at a time.
		/// </summary>
		private static readonly HttpClient _httpClient = new HttpClient();

		/// <summary>
		/// Read from and written to Settings.xml by LoadConf. If all three Pooling fields are zero,
		/// LoadConf treats the file as unset and fills in 1000, 120 and 1000.
		/// </summary>
		[Serializable]
		public struct SrvSettings
		{
			public bool DebugToFile;
			public string DebugFile;
			public int Port;
			public string Language;
			public int PoolingDeviceAV;
			public int PoolingPanelStatus;
			public int PoolingDeviceStatus;
			/// <summary>
			/// Only decides whether Start reads the stored MQTT properties; whether a client is
			/// really created depends on those properties in SetMQTTClient.
			/// </summary>
			public bool MQTT;
		}

		/// <summary>
		/// Filled by LoadConf at the top of Start; all fields are zero or null before that.
		/// </summary>
		internal SrvSettings _settings;

		/// <summary>
		/// Added to Trace.Listeners in Start and removed again in Stop.
		/// </summary>
		internal TraceListnerBase _traceListner;

		/// <summary>
		/// Built on top of _traceListner and only started when DebugToFile is set.
		/// </summary>
		internal SrvDebugToFile _srvDebugToFile;

		internal SrvDataBase _srvDataBase;

		/// <summary>
		/// Folder of the entry assembly, set in the constructor. Settings, data, maps, backup and
		/// licence paths are all built from it with backslash separators.
		/// </summary>
		internal string _sBasePath = "";

		/// <summary>
		/// Bare file name. Start prefixes it with _sBasePath to open the database, but the
		/// migration check in Start and MigrateEventDatabase use it as it stands, relative to the
		/// working directory.
		/// </summary>
		private static string _sDBData = "FMDataDB.dat";

		private static string _sDBConfig = "FMConfigDB.dat";

		internal SrvPanel _srvPanel;

		internal SrvWCF _srvWCF;

        /// <summary>
        /// Stays 0 unless the constructor finds the expected marker in MonToolId.dat, which sets it
        /// to 1.
        /// </summary>
        internal int _nOEMId;

        #region Licence management
        /// <summary>
        /// Licence client created in Start. Its Status decides whether CALM_OnStateChanged and the
        /// DoWork watchdog may start the panel service.
        /// </summary>
        internal CALM _calm;

		#endregion

		/// <summary>
		/// Set to true by DoWork when it starts and cleared when it exits; Stop spins on it until
		/// the loop has really ended.
		/// </summary>
		private bool _bThreadRunning;

		/// <summary>
		/// Stop request read by DoWork on every 50 ms tick; it must be true before the thread
		/// starts, or the loop exits at once.
		/// </summary>
		private bool _bThreadRun;

		/// <summary>
		/// Running flag of ThreadNotifications, used by Stop in the same handshake as
		/// _bThreadRunning.
		/// </summary>
		private bool _bThreadNotificationsRunning;

		/// <summary>
		/// Stop request for ThreadNotifications, set in Start before the thread is created.
		/// </summary>
		private bool _bThreadNotificationsRun;

		/// <summary>
		/// Guards _evtCBPending, _dtCBLastPendingEvt and _nEventsRX between callers of NewEvent and
		/// the DoWork thread.
		/// </summary>
		private object _lockCB = new object();

		/// <summary>
		/// Event waiting to be pushed to WCF clients; a Type of 0 means nothing is pending.
		/// NewEvent keeps the event with the lowest nonzero Type value seen since the last send,
		/// and the newer one wins a tie.
		/// </summary>
		private Event _evtCBPending;

		/// <summary>
		/// DoWork resets this to the time of each callback send, and its 10-second limit is
		/// measured from here, not from the arrival of the first pending event.
		/// </summary>
		private DateTime _dtCBFirstPendingEvt = DateTime.Now;

		/// <summary>
		/// Time of the latest NewEvent call; DoWork sends once 2 s pass without a newer event.
		/// </summary>
		private DateTime _dtCBLastPendingEvt = DateTime.Now;

		/// <summary>
		/// Number of events received since the last callback send; it only goes to the trace and is
		/// reset on each send.
		/// </summary>
		private int _nEventsRX;

		/// <summary>
		/// Maps a notification rule Id to the Warning and Alarm events collected for it since its
		/// last send, in arrival order. Each list holds at least one event, because it is created
		/// and filled under the same lock.
		/// </summary>
		private Dictionary<long, List<Event>> _dicNotifications = new Dictionary<long, List<Event>>();

		/// <summary>
		/// Properties last passed to SetMQTTClient. Its Topic is the prefix of every published
		/// topic, and it is the reference for the change check in SetMQTTClient.
		/// </summary>
		private MqttProperties _mqttProp;

		private MQTTClient _mqtt;

		/// <summary>
		/// True only while a client built by SetMQTTClient exists; InsertUpdateEvent and the Notify
		/// methods check it before queueing anything.
		/// </summary>
		private bool _bMQTT;

		/// <summary>
		/// FIFO queue of outgoing MQTT messages, locked on itself. Producers only append;
		/// ThreadNotifications alone publishes and removes the head.
		/// </summary>
		private List<MQTTMessage> _listMQTTMessages = new List<MQTTMessage>();

		/// <summary>
		/// Queued publish request. Topic is relative to _mqttProp.Topic, and a message with an
		/// empty Topic is dropped as if it had been sent.
		/// </summary>
		private class MQTTMessage
		{
			/// <summary>
			/// Set only for the Config message, so the broker keeps the latest configuration for
			/// new subscribers.
			/// </summary>
			internal bool Retain;

			/// <summary>
			/// Used by ThreadNotifications to drop a head message older than 15 minutes instead of
			/// sending it.
			/// </summary>
			internal DateTime DateTimeGenerated = DateTime.Now;

			internal string Topic = "";

			internal string Message = "";
		}

		/// <summary>
		/// Does only what must happen before Start: it fixes the base path, prepares the shared
		/// HTTP client and reads the OEM marker file.
		/// </summary>
		public SrvCore()
		{
            _sBasePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // The SMS gateway reply is parsed as JSON in the SMS send method, so JSON is requested
            // for every call.
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

            string sMonToolId = "";
            // The file is read by bare name from the working directory. A missing or unreadable
            // file is ignored and leaves sMonToolId empty, so _nOEMId stays 0.
            try
            {
                sMonToolId = File.ReadAllText("MonToolId.dat");
            }
            catch (Exception ex)
            {
            }
            // Exact comparison of the whole file content with a fixed value. Nothing is trimmed,
            // so a trailing newline in the file makes it fail.
            if(0==string.Compare(sMonToolId, "BJM9SP9NEG"))
            {
                _nOEMId = 1;
            }
		}

		/// <summary>
		/// The order of the steps matters. Settings come first (culture, debug file, MQTT flag),
		/// the database before WCF and the panel service, the licence client before the worker
		/// threads because DoWork reads _calm.Status, and the start event last once storage is up.
		/// The only return statement returns true; failures show up as exceptions or trace output.
		/// </summary>
		public bool Start()
		{
			LoadConf(_sBasePath + "\\Settings.xml");

            // Clones the current culture and swaps in only the en-GB date and number formats.
            // Other culture data stays local, while dates print and parse day-first and numbers
            // use a dot as the decimal separator.
            CultureInfo ci = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            CultureInfo nci = new CultureInfo("en-GB");
            ci.DateTimeFormat = nci.DateTimeFormat;
            ci.NumberFormat = nci.NumberFormat;
            // The default cultures apply to threads created later, including the two workers
            // started below. The current thread is set separately, because the defaults do not
            // affect a thread that is already running.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;

			// Create maps folder...
			if (!Directory.Exists(_sBasePath + "\\Maps"))
			{
				Directory.CreateDirectory(_sBasePath + "\\Maps");
			}

			// TRACE listner...
			_traceListner = new TraceListnerBase();
			// SourceLevels.All means the listener filters out no trace level.
			_traceListner.Filter = new EventTypeFilter(SourceLevels.All);
			Trace.Listeners.Add(_traceListner);

			// The file writer is created even when DebugToFile is off, so Stop can always stop it.
			// Its header is the assembly name with the version in parentheses.
			_srvDebugToFile = new SrvDebugToFile(_traceListner, _settings.DebugFile, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + "(" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")");
			if (_settings.DebugToFile)
			{
				_srvDebugToFile.Start();
			}

			// Data database and configuration database are both opened from the base folder.
			_srvDataBase = new SrvDataBase(_sBasePath + "\\" + _sDBData, _sBasePath + "\\" + _sDBConfig);

            _srvDataBase.Start();

			_srvPanel = new SrvPanel(this);

			// WCF starts before the licence is evaluated. The panel service is only constructed
			// here; CALM_OnStateChanged or the DoWork watchdog starts it later.
			_srvWCF = new SrvWCF(this);
			_srvWCF.Start();

			#region Licence configuration
			string sCALMStartDT = "";
			_calm = new CALM();
			_calm.OnStateChanged += new CALM.DelStateChangedHandler(CALM_OnStateChanged);
			// The licence server endpoint and the product type and version must be set before the
			// licence file is loaded below.
			_calm.SetServerData("licensing.example", 1443);
			_calm.SetAppTypeAndVersion("OWL", Assembly.GetExecutingAssembly().GetName().Version.ToString());
			// Length of the evaluation period handed to CALM; its start date is restored from the
			// database below.
			_calm.ExperimentalPeriodDuration = 30;

			// The start date is kept encrypted in the Variable table. After decrypting, it is
			// parsed with the invariant culture, independent of the thread culture set above.
			GetVariable("CALMStartDT", out sCALMStartDT);
			if (sCALMStartDT.Length > 0)
			{
				string sTmp = sCALMStartDT;
				try
				{
					sCALMStartDT = Crypto.DecryptingString(sCALMStartDT);
					_calm.ExperimentalPeriodStarted = DateTime.Parse(sCALMStartDT, System.Globalization.CultureInfo.InvariantCulture);
				}
				catch
				{
					Trace.WriteLine(string.Format("CALM: Start date format exception: '{0}' -> '{1}'", sTmp, sCALMStartDT));
					// A value that fails to decrypt or parse falls back to a fixed date in 2000
					// instead of the current time, the same as a missing value below.
					_calm.ExperimentalPeriodStarted = new DateTime(2000, 1, 1, 1, 1, 1);
				}
			}
			else
			{
				_calm.ExperimentalPeriodStarted = new DateTime(2000, 1, 1, 1, 1, 1);
				Trace.WriteLine("CALM: start data missing!!!");
			}

			_calm.SetLicenceFilePath(_sBasePath + "\\license.lic");

			CALM.LicenceData LicData;
			_calm.LoadLicence(_sBasePath + "\\license.lic", out LicData);
			// Reuses sCALMStartDT to read the status saved by CALM_OnStateChanged, so startup
			// resumes the previous licence state instead of NotLicensed. A stored value that is
			// not an integer makes Convert.ToInt32 throw out of Start.
			GetVariable("CALMLastStatus", out sCALMStartDT);
			CALM.LicenceStatus newState = CALM.LicenceStatus.NotLicensed;
			if (sCALMStartDT.Length > 0)
			{
				newState = (CALM.LicenceStatus)Convert.ToInt32(sCALMStartDT);
			}
			_calm.SetInitialStatus(newState);

			_calm.Start();
			string sUid = "";
			// GetLocalUID fills the UID by ref. When it comes back empty, the trace shows CALM's
			// last error text in its place.
			_calm.GetLocalUID(ref sUid);
			if (sUid.Length == 0)
			{
				sUid = _calm.GetLastErrorText();
			}
			Trace.WriteLine("CALM: " + sUid + " ### " + _calm.GetLocalHardwareSignature());
			#endregion

			// The run flag is set before the thread starts, so the loop does not exit on its first
			// check.
			_bThreadRun = true;
			new Thread(new ThreadStart(DoWork)).Start();

			_bThreadNotificationsRun = true;
			new Thread(new ThreadStart(ThreadNotifications)).Start();

			// Migrate old database structure if it exists...
			if (File.Exists(_sDBData))
			{
				// Copies an old single-table event database into the month tables and renames the
				// file, so this runs once. It runs before MQTT is configured, so _bMQTT is still
				// false and the copied events are not published.
				MigrateEventDatabase();
			}

			// MQTT is only set up when settings enable it and properties were saved as JSON in the
			// Variable table. SetMQTTClient then decides from those properties whether a client is
			// really created.
			if (_settings.MQTT)
			{
				string sMqttProp = string.Empty;
				GetVariable("MQTTProperties", out sMqttProp);
				if (sMqttProp != null && sMqttProp.Length > 0)
				{
                    // Properties saved as JSON in the Variable table are deserialized with
                    // Newtonsoft.Json before being applied.
                    MqttProperties prop = JsonConvert.DeserializeObject<MqttProperties>(sMqttProp);
					SetMQTTClient(prop);
				}
			}

			// Generate a service start event...
			Event evt = new Event();
			// Logged after every service above is up, so the start event lands in the current
			// month table; a fresh User stands for the system as author.
			evt.DateTime = DateTime.Now;
			evt.Description = "SrvCore_ServiceStarted";
			evt.Details = "SrvCore_ServiceStarted";
			evt.Type = EventType.Event;
			long nTmp;
			InsertUpdateEvent(evt, true, out nTmp, new User());

			List<SrvDataBase.ColumnValue> columns = new List<SrvDataBase.ColumnValue>();
			// Row Id 1 of AuthClient gets this machine's name as UUID at every start.
			columns.Add(new SrvDataBase.ColumnValue("UUID", Environment.MachineName, true));
			_srvDataBase.TableUpdate("AuthClient", columns, "Id=1");

			return true;
		}

		/// <summary>
		/// Logs the stop event first while the database is still open. It then waits for both
		/// worker threads before shutting down MQTT, WCF, the panel service and the database they
		/// use, and ends with the licence client and tracing. The only return statement returns
		/// true.
		/// </summary>
		public bool Stop()
		{
			Event evt = new Event();
			evt.DateTime = DateTime.Now;
			evt.Type = EventType.Event;
			evt.Description = "SrvCore_ServiceStopped";
            evt.Details = "SrvCore_ServiceStopped";

			long lTmp;
			InsertUpdateEvent(evt, true, out lTmp, new User());

			_bThreadRun = false;
			// Busy-waits in 20 ms steps with no timeout; Stop blocks until DoWork finishes its
			// current pass, including a WCF callback in progress, and sees the flag.
			while (_bThreadRunning)
			{
				Thread.Sleep(20);
			}
			_bThreadNotificationsRun = false;
			// Same handshake for the notification thread, which may be in the middle of an e-mail
			// or SMS send when asked to stop.
			while (_bThreadNotificationsRunning)
			{
				Thread.Sleep(20);
			}

			if (_mqtt != null)
			{
				_mqtt.Stop();
				_mqtt = null;
			}

			_srvWCF.Stop();

			_srvPanel.Stop();

			_srvDataBase.Stop();

			#region Licence Server deassignment
			_calm.Stop();
			// Unsubscribing with a new delegate instance works because delegate equality compares
			// the target object and the method.
			_calm.OnStateChanged -= new CALM.DelStateChangedHandler(CALM_OnStateChanged);
			#endregion

			// The trace listener is detached first, then the debug file writer is stopped.
			Trace.Listeners.Remove(_traceListner);
			if (_srvDebugToFile != null)
			{
				_srvDebugToFile.Stop();
			}
			return true;
		}

		/// <summary>
		/// Copies every row of the old Event table through InsertUpdateEvent, which files each row
		/// in the month table of its own DateTime. The old Id is read but not written, so rows get
		/// new ids. On any exception the error is traced and the file is not renamed, so the next
		/// Start runs the migration again.
		/// </summary>
		private void MigrateEventDatabase()
		{
			if (!File.Exists(_sDBData))
			{
				return;
			}
			try
			{
				// Opened by bare file name, so the path is relative to the working directory.
				using (System.Data.SQLite.SQLiteConnection sqlite_conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + _sDBData + ";"))
				{
					sqlite_conn.Open();
					DataTable dtTable = new DataTable();
					SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM Event", sqlite_conn);
					cmd.CommandType = CommandType.Text;
					SQLiteDataAdapter adp = new SQLiteDataAdapter(cmd);
					adp.Fill(dtTable);

					foreach (DataRow row in dtTable.Rows)
					{
						Event evt = new Event();
						evt.Id = Convert.ToInt64(row["Id"]);
						// Null columns become defaults: new DateTime(), empty strings, 0 for
						// references and for Type.
						evt.DateTime = !row.IsNull("DateTime") ? Convert.ToDateTime(row["DateTime"]) : new DateTime();
						evt.Description = row.IsNull("Description") ? "" : row["Description"].ToString();
						evt.Details = row.IsNull("Details") ? "" : row["Details"].ToString();
						evt.Type = (EventType)(row.IsNull("Type") ? 0 : Convert.ToInt32(row["Type"]));

						evt.RefSystem = row.IsNull("RefSystem") ? 0 : Convert.ToInt64(row["RefSystem"]);
						// System and Panel use ToString directly, which gives an empty string for
						// DBNull.
						evt.System = row["System"].ToString();

						evt.RefPanel = row.IsNull("RefPanel") ? 0 : Convert.ToInt64(row["RefPanel"]);
						evt.Panel = row["Panel"].ToString();

						evt.RefZone = row.IsNull("RefZone") ? 0 : Convert.ToInt64(row["RefZone"]);
						evt.Zone = row.IsNull("Zone") ? "" : row["Zone"].ToString();

						evt.RefDevice = row.IsNull("RefDevice") ? 0 : Convert.ToInt64(row["RefDevice"]);
						evt.Device = row.IsNull("Device") ? "" : row["Device"].ToString();

						long nTmp;
						InsertUpdateEvent(evt, true, out nTmp, new User());
					}

					dtTable.Dispose(); adp.Dispose(); cmd.Dispose();
					sqlite_conn.Close(); sqlite_conn.Dispose();
				}
				// Forces collection and finalization so that SQLite handles still held by objects
				// awaiting finalization are released; otherwise File.Move can fail because the
				// file is still open.
				GC.Collect();
				GC.WaitForPendingFinalizers();
				// FMDataDB.dat becomes FMDataDB.old, so the File.Exists check in Start no longer
				// triggers the migration.
				File.Move(_sDBData, _sDBData.Replace(".dat", ".old"));
			}
			catch (Exception ex)
			{
				Trace.TraceError("SrvDataBase.MigrateEventDatabase: Exception " + ex.ToString());
			}
		}

		/// <summary>
		/// Licence status callback from CALM. It saves the new status for the next Start, stops the
		/// panel service for every locked status and starts it for the evaluation period or a full
		/// licence. Locked statuses are those whose enum value is below
		/// NotLicensedExperimentalPeriod.
		/// </summary>
		private void CALM_OnStateChanged(CALM.LicenceStatus nOldState, CALM.LicenceStatus nNewState)
		{
			// Saves _calm.Status rather than nNewState, as an integer string that Start reads back
			// with Convert.ToInt32.
			SetVariable("CALMLastStatus", Convert.ToString(Convert.ToInt32(_calm.Status)));

			Trace.WriteLine("Licence status changed from '" + nOldState.ToString() + "' to '" + nNewState.ToString() + "'");
			Event evt = new Event();
			evt.DateTime = DateTime.Now;
			// Each locked status maps to its own resource key in Details, so the event log names
			// the reason; any other locked value gets a generic key.
			if (_calm.Status < CALM.LicenceStatus.NotLicensedExperimentalPeriod)
			{
				evt.Type = EventType.Warning;
				evt.Description = "SrvCore_Activation_Locked";
				if (_calm.Status == CALM.LicenceStatus.LockedNoLicense)
				{
					evt.Details = "SrvCore_Activation_LockedNoLicense";
				}
				else if (_calm.Status == CALM.LicenceStatus.LockedTamperedFile)
				{
					evt.Details = "SrvCore_Activation_LockedTampered";
				}
				else if (_calm.Status == CALM.LicenceStatus.LockedInvalidAppType)
				{
					evt.Details = "SrvCore_Activation_LockedInvalidAppType";
				}
				else if (_calm.Status == CALM.LicenceStatus.LockedInvalidUID)
				{
					evt.Details = "SrvCore_Activation_LockedInvalidUID";
				}
				else if (_calm.Status == CALM.LicenceStatus.LockedExpired)
				{
					evt.Details = "SrvCore_Activation_LockedExpired";
				}
				else if (_calm.Status == CALM.LicenceStatus.LockedPartnersRejected)
				{
					evt.Details = "SrvCore_Activation_LockedPartnersRejected";
				}
				else if (_calm.Status == CALM.LicenceStatus.LockedInvalidAppVersion)
				{
					evt.Details = "SrvCore_Activation_LockedInvalidAppVer";
				}
				else
				{
					evt.Details = "SrvCore_Activation_LockedUnknwon";
				}
				// Stopping the panel service is what enforces the lock; DoWork's watchdog also
				// checks the status before restarting it.
				_srvPanel.Stop();
			}
			else
			{
				// The evaluation period starts the panel service and returns without logging, so
				// entering it leaves no event.
				if (_calm.Status == CALM.LicenceStatus.NotLicensedExperimentalPeriod)   // Evaluation period!
				{
					_srvPanel.Start();
					return;
				}

				// A full licence logs an activation event and starts the panel service.
				if (_calm.Status == CALM.LicenceStatus.FullLicensed)
				{
					evt.Type = EventType.Event;
					evt.Description = "SrvCore_Activation_Activated";
					_srvPanel.Start();
				}
			}

			// Only a real transition is logged, so repeated notifications of the same status add
			// no events.
			if (nOldState != nNewState)
			{
				long nTmp;
				InsertUpdateEvent(evt, true, out nTmp, new User());
			}
		}

		/// <summary>
		/// Loads Settings.xml, or creates it with defaults when it is missing. An existing file is
		/// only rewritten when defaults had to be filled in, so other values stay as they were
		/// loaded.
		/// </summary>
		private void LoadConf(string sFileName)
		{
			FileInfo fiFile = new FileInfo(sFileName);
			if (fiFile.Exists)
			{
				_settings = new SrvSettings();
				XmlObjectFile.Load(sFileName, ref _settings);
				bool bSave = false;
				// All three polling values at zero counts as unset; if any one of them is nonzero,
				// zeros in the others are kept.
				if (_settings.PoolingPanelStatus == 0 && _settings.PoolingDeviceStatus == 0 && _settings.PoolingDeviceAV == 0)
				{
					_settings.PoolingPanelStatus = 1000;
					_settings.PoolingDeviceStatus = 120;
					_settings.PoolingDeviceAV = 1000;
					bSave = true;
				}
				// An empty or missing DebugFile is pointed at debug.log in the base folder and
				// saved back.
				if (_settings.DebugFile == null || _settings.DebugFile == "")
				{
					_settings.DebugFile = _sBasePath + "\\debug.log";
					bSave = true;
				}
				if (bSave)
				{
					XmlObjectFile.Save(sFileName, _settings);
				}
			}
			else
			{
				// A new file gets debug logging on, port 7742 and the two-letter language of the
				// installed OS UI culture, for example "de". MQTT is left false.
				CultureInfo myCI = System.Globalization.CultureInfo.InstalledUICulture;

				_settings = new SrvSettings();
				_settings.DebugToFile = true;
				_settings.DebugFile = _sBasePath + "\\debug.log";
				_settings.Port = 7742;
				_settings.Language = myCI.TwoLetterISOLanguageName;
				_settings.PoolingPanelStatus = 1000;
				_settings.PoolingDeviceStatus = 120;
				_settings.PoolingDeviceAV = 1000;
				XmlObjectFile.Save(sFileName, _settings);
			}
		}

		// indicates if the server is running...
		public bool IsRunning()
		{
			// Returns true unconditionally.
			return true;
		}

		/// <summary>
		/// Worker started by Start. Every 50 ms it runs a one-time watchdog for the panel service
		/// and flushes the pending client callback once it is due.
		/// </summary>
		public void DoWork()
		{
			_bThreadRunning = true;
			TimeSpan ts, ts1;
			Event evt = new Event();
			// Watchdog arm flag, cleared after the one restart, so the watchdog acts at most once
			// per run.
			bool bPanelUp = true;
			System.DateTime dtNow = System.DateTime.Now;
			while (_bThreadRun)
			{
				Thread.Sleep(50);

				// The watchdog only acts between 5 and 45 s after the thread starts, and only with
				// an evaluation or full licence. For example, a licence that turns valid 60 s
				// after start is left to CALM_OnStateChanged, because the window has closed.
				if (bPanelUp && !_srvPanel.IsRunning())
				{
					if((DateTime.Now - dtNow).TotalSeconds > 5)
					{
						if((DateTime.Now - dtNow).TotalSeconds < 45)
						{
							if (_calm.Status == CALM.LicenceStatus.NotLicensedExperimentalPeriod || _calm.Status == CALM.LicenceStatus.FullLicensed)
							{
								Trace.TraceWarning("SrvPanel started by thread!");
								_srvPanel.Start();
								bPanelUp = false;
							}
						}
					}
				}

				// get pending final event...
				lock (_lockCB)
				{
					// Sends when 10 s have passed since the previous send or 2 s since the latest
					// event. Example: events every 1 s after a quiet spell: the first goes out on
					// the next tick because the last send is over 10 s old; then the 2 s gap never
					// comes, and each later send happens 10 s after the one before, carrying the
					// lowest-Type event of that stretch.
					if (_evtCBPending.Type > 0)
					{
						ts = DateTime.Now - _dtCBFirstPendingEvt;
						ts1 = DateTime.Now - _dtCBLastPendingEvt;
						if (ts.TotalSeconds >= 10 || ts1.TotalSeconds >= 2)
						{
							// The event is taken and the slot reset under the lock, so the WCF
							// callback below runs without holding _lockCB and NewEvent callers are
							// not blocked by it.
							evt = _evtCBPending;
							_evtCBPending = new Event();
						}
					}
				}

				// The trace line shows how many received events the sent one stands for.
				if (evt.Type > 0)
				{
					Trace.WriteLine(string.Format("{0} Event RX={1}", DateTime.Now.ToLongTimeString(), _nEventsRX));
					_nEventsRX = 0;
					_srvWCF.CallBackNewEvent(evt);
					// Restarting the 10 s clock here is what limits a continuous burst to one
					// callback per 10 s.
					_dtCBFirstPendingEvt = DateTime.Now;
					evt = new Event();
				}
			}
			_bThreadRunning = false;
		}

		/// <summary>
		/// Second worker. Every 50 ms it publishes at most one queued MQTT message and sends every
		/// notification batch that has become due.
		/// </summary>
		public void ThreadNotifications()
		{
			_bThreadNotificationsRunning = true;
			TimeSpan ts;
            TimeSpan ts1;
			Dictionary<long, List<Event>> dicRemove = new Dictionary<long, List<Event>>();
			MQTTMessage mqttMsg = new MQTTMessage();
			bool bMQTTMsgAvailable = false;
			// Starting 45 s in the past opens the 30 s gate below on the first tick. The same
			// value is set after each successful publish, so the next message can go out on the
			// following tick.
			DateTime dtNextMqttSend = DateTime.Now.AddSeconds(-45);
			while(_bThreadNotificationsRun)
			{
				Thread.Sleep(50);

				if (_bMQTT)
				{
					ts = DateTime.Now - dtNextMqttSend;
					// Publishing is only tried when more than 30 s lie after dtNextMqttSend. A
					// failed publish sets it to now, which gives a 30 s back-off: with the broker
					// down at t=0, the next attempt comes at about t=30 s.
					if (ts.TotalSeconds > 30)
					{
						bMQTTMsgAvailable = false;
						lock (_listMQTTMessages)
						{
							if (_listMQTTMessages.Count > 0)
							{
								// Only the head is checked per tick. A head older than 15 minutes
								// is dropped instead of sent, and the gate stays open, so after a
								// long outage stale messages are discarded one per tick.
								mqttMsg = _listMQTTMessages[0];
								ts = DateTime.Now - mqttMsg.DateTimeGenerated;
								if (ts.TotalMinutes > 15)
								{
                                    _listMQTTMessages.RemoveAt(0);
								}
								else
								{
									bMQTTMsgAvailable = true;
								}
							}

						}

						if (bMQTTMsgAvailable)
						{
							// Published outside the lock so producers are not held up by the
							// network call. Producers only append and only this thread removes
							// entries, so the head removed after success is the message just sent;
							// after a failure the same head is retried.
							if (PublishMQTTMessage(mqttMsg))
							{
								dtNextMqttSend = DateTime.Now.AddSeconds(-45);
								lock (_listMQTTMessages)
								{
									if (_listMQTTMessages.Count > 0)
									{
										_listMQTTMessages.RemoveAt(0);
									}
								}
							}
							else
							{
								dtNextMqttSend = DateTime.Now;
							}
						}
					}
				}

				// get pending notifications...
				lock (_dicNotifications)
				{
					foreach (KeyValuePair<long, List<Event>> kp in _dicNotifications)
					{
						// A list is due when its oldest event is 45 s old or its newest is 15 s
						// old, judged by the events' own DateTime. Example: alarms at 0, 10, 20,
						// 30 and 40 s never leave a 15 s gap, so the batch goes at 45 s with all
						// five.
						ts = DateTime.Now - kp.Value[0].DateTime;
						ts1 = DateTime.Now - kp.Value[kp.Value.Count - 1].DateTime;
						if (ts.TotalSeconds >= 45 || ts1.TotalSeconds >= 15)
						{
							dicRemove.Add(kp.Key, kp.Value);
						}
					}
					// Due lists leave the dictionary before sending, so an alarm that arrives
					// meanwhile starts a new list instead of changing the one being sent.
					foreach (long nId in dicRemove.Keys)
					{
						// Due lists leave the dictionary before sending, so an alarm that arrives
						// meanwhile starts a new list.
						_dicNotifications.Remove(nId);
					}
				}

				// process for removal...
				if (dicRemove.Count > 0)
				{
					foreach (KeyValuePair<long, List<Event>> kp in dicRemove)
					{
						// Sent outside the lock, because sending queries the database and talks to
						// mail and SMS servers. The result is not used; the batch is gone either
						// way.
						SendNotification(kp.Key, kp.Value);
					}
					// dicRemove is reused on every tick and must be emptied so a batch is not sent
					// twice.
					dicRemove.Clear();
				}
			}
			_bThreadNotificationsRunning = false;
		}

		/// <summary>
		/// Returns false only when the client is disconnected, which triggers the 30 s back-off. An
		/// empty Topic counts as sent, so the message is dropped. Example: base topic "site" and
		/// message topic "Log" publish to "site/Log".
		/// </summary>
		private bool PublishMQTTMessage(MQTTMessage mqttMsg)
		{
			if (!_mqtt.IsConnected)
			{
				return false;
			}
			if (mqttMsg.Topic.Length == 0)
			{
				return true;
			}

			string sTopic = _mqttProp.Topic + "/" + mqttMsg.Topic;

			Trace.TraceInformation("MQTT Publish: '{0}' - {1}", sTopic, mqttMsg.Message);
			return _mqtt.Publish(sTopic, mqttMsg.Retain, mqttMsg.Message);
		}

		// resource format: SrvAlarmCentral ->  resource identifier, can have resource substitution "ABC{0}DEF^Value{1}", not the "^". 
		// Only this resources are treated, everything else does not change.
		private string GetSrvResource(string sName)
		{
			// check if it is a resource...
			if (!sName.StartsWith("Srv") || sName.Contains("_") == false)
			{
				// Anything that does not start with Srv or has no underscore is plain text and is
				// returned as it is, for example an error message from SendEmail.
				return sName;
			}

			// Expands a resource key or a §-separated template into text in the resource culture.
			// Any exception yields a marker string instead of reaching the caller, which may be a
			// notification, MQTT or client path.
			string sRet = "";
			// A resource part starts a new template and flushes the previous one. Each following
			// plain part fills the next placeholder {0}, {1}, …; the first plain part that finds
			// no placeholder flushes the template and is appended as it is, and so are the plain
			// parts after it. Example: "SrvCore_BackupCompleted§ §SrvCore_ByUser§admin" yields the
			// completion text, a space (when that text has no {0}), then the by-user text with
			// admin put in its {0}.
			string[] sSplit = sName.Split('§');
			string sTmp = "";
			int nPostFix = 0;
			try
			{
				for (int u = 0; u < sSplit.Length; u++)
				{
					string sMsgPart = sSplit[u];
					// check if it is a resource...
					if (sMsgPart.StartsWith("Srv") && sMsgPart.Contains("_") == true)
					{
						if (sTmp.Length > 0)
						{
							sRet += sTmp;
						}
						// An unknown key makes the whole result a not-found marker, and any text
						// built so far is discarded.
						sTmp = Vallator.QUANOMEX.OWLSrv.Properties.Resources.ResourceManager.GetString(sMsgPart, Vallator.QUANOMEX.OWLSrv.Properties.Resources.Culture);
						if (sTmp == null)
						{
							return "<Resource not found: " + sMsgPart + ">";
						}
						nPostFix = 0;
					}
					else
					{
						// nPostFix counts the plain parts since the last resource and grows even
						// when no placeholder matches, so the placeholders are filled strictly in
						// order.
						if (sTmp.Contains("{" + (nPostFix++) + "}"))
						{
							sTmp = sTmp.Replace("{" + (nPostFix - 1) + "}", sMsgPart);
						}
						else
						{
							if (sTmp.Length > 0)
							{
								sRet += sTmp;
								sTmp = "";
							}
							sRet += sMsgPart;
						}
					}
				}
				// Flushes the last template, including any placeholders nothing filled.
				if (sTmp.Length > 0)
				{
					sRet += sTmp;
				}
				return sRet;
			}
			catch
			{
				return "<Resource exception: " + sName + ">";
			}
		}

		/// <summary>
		/// Sends one batch of events for a notification rule to each of its targets: every SMS
		/// target gets one SMS per event, every e-mail target one e-mail listing all events.
		/// Returns false only when the rule or its targets cannot be queried. Send failures are
		/// stored as Warning events through InsertUpdateEvent, not NewEvent, so they do not trigger
		/// notifications themselves.
		/// </summary>
		private bool SendNotification(long nNotificationId, List<Event> listEvents)
		{
			List<Notification> listNotification;

			// get notification...
			if (!QueryNotification("Id=" + nNotificationId.ToString(), out listNotification))
			{
				return false;
			}

			// get targets...
			List<NotificationTarget> listTargets;
			if (!QueryNotificationTarget("RefNotification=" + nNotificationId.ToString(), out listTargets))
			{
				return false;
			}

			// A rule with no targets counts as delivered.
			if (listTargets.Count == 0)
			{
				return true;
			}

			// The gateway key and the SMTP settings are read lazily, on the first target that
			// needs them, and then reused for later targets in this call.
			string sClickatellKey = "";
			SmtpProperties smtp = new SmtpProperties();
			smtp.Address = "";
			List<string> toCCBcc = new List<string>();
			List<string> to = new List<string>();
			List<string> emptyList = new List<string>();
			Dictionary<long, int> dicPanelCount = new Dictionary<long, int>();
			foreach (NotificationTarget target in listTargets)
			{
				if (target.Type == TargetType.SMS)
				{
					// check clickatell key...
					if (sClickatellKey.Length == 0)
					{
						// An empty key logs a warning and skips this target. The key is read again
						// for the next SMS target, so each one logs its own warning.
						GetVariable("SMSClickatellAPIKey", out sClickatellKey);
						if (sClickatellKey.Length == 0)
						{
							Event evt = new Event();
							evt.DateTime = DateTime.Now;
							evt.Type = EventType.Warning;
							evt.Description = "SrvCore_SMSSendFailed";
							evt.Details = "SrvCore_SMSNoApiKey";
							long nTmp;
							InsertUpdateEvent(evt, true, out nTmp, new User());
							continue;
						}
					}
					string sMessage = "";
					foreach (Event evt in listEvents)
					{
						// Reset for each event, so every SMS carries a single event.
						sMessage = "";
						if (evt.Type == EventType.Alarm)
						{
							sMessage = sMessage + " - " + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_Alarm.ToUpper() + @" - ";
						}
						else if (evt.Type == EventType.Warning)
						{
							sMessage = sMessage + " - " + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_Warning.ToUpper() + @" - ";
						}

						// Panel-level warnings (system and panel set, no device) are left out of
						// SMS when the system has more than one panel. The panel count is queried
						// once per system and kept in dicPanelCount. Alarms and device warnings
						// are not affected.
						if(evt.Type == EventType.Warning && evt.RefSystem > 0 && evt.RefPanel > 0 && evt.RefDevice == 0)
						{
							int nPanelCount;
							if(!dicPanelCount.TryGetValue(evt.RefSystem, out nPanelCount))
							{
								QueryPanel("RefSystem=" + evt.RefSystem, out List<Panel> listPanels);
								nPanelCount = listPanels.Count;
								dicPanelCount[evt.RefSystem] = nPanelCount;
							}
							if(nPanelCount > 1)
							{
								Trace.TraceInformation("SrvCore.SendNotification: panel warning event to SMS dropped to avoid replication.");
								// continue skips only this event for this target; the next event
								// is still sent.
								continue;
							}
						}

						if (evt.RefSystem > 0)
						{
							sMessage = sMessage + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_System + ": " + evt.System + ", ";
						}

						if (evt.RefPanel > 0)
						{
							sMessage = sMessage + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_Panel + ": " + evt.Panel + ", ";
						}

						if (evt.RefZone > 0)
						{
							sMessage = sMessage + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_Zone + ": " + evt.Zone + ", ";
						}

						if (evt.RefDevice > 0)
						{
							sMessage = sMessage + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_Device + ": " + evt.Device + ", ";
						}

						// Details may be a §-separated resource template and is expanded here.
						sMessage += GetSrvResource(evt.Details);

						// The SMS text is the fixed title, then " - " and the rule description
						// when one is set, then the event text, for example the title, " - Lobby
						// ", " - ALARM - ", then the system, panel, zone and device names.
						string sSubject = "Fire Monitor";
						if (listNotification[0].Description.Length > 0)
						{
							sSubject = sSubject + " - " + listNotification[0].Description + " ";
						}
						sMessage = sSubject + sMessage;

						string sErrorMsg;
						// Each failed SMS is logged as its own warning, with the gateway's error
						// text in Details.
						if (!SendSMSClickatell(sClickatellKey, target.Address, sMessage, out sErrorMsg))
						{
							Event evt2 = new Event();
							evt2.DateTime = DateTime.Now;
							evt2.Type = EventType.Warning;
							evt2.Description = "SrvCore_SMSSendFailed";
							evt2.Details = sErrorMsg;
							long nTmp;
							InsertUpdateEvent(evt2, true, out nTmp, new User());
						}
					}

				}
				else if (target.Type == TargetType.Email)
				{
					// SMTP settings come from Variable rows. Port and SSL keep the SmtpProperties
					// defaults when their variables are empty; a non-numeric or non-boolean value
					// throws out of the method.
					if (smtp.Address.Length == 0)
					{
						string sVarValue = "";
						GetVariable("SMTPServerAddress", out smtp.Address);
						GetVariable("SMTPServerPort", out sVarValue);
						if (sVarValue.Length > 0)
						{
							smtp.Port = Convert.ToInt32(sVarValue);
						}
						GetVariable("SMTPUseSSL", out sVarValue);
						if (sVarValue.Length > 0)
						{
							smtp.UseSSL = Convert.ToBoolean(sVarValue);
						}
						GetVariable("SMTPUser", out smtp.User);
						GetVariable("SMTPPassword", out smtp.Password);
						// Authentication is used exactly when a user name is set; the password
						// stays encrypted until SendEmail.
						smtp.Autentication = smtp.User.Length > 0;
						if (smtp.Address.Length == 0)
						{
							Event evt = new Event();
							evt.DateTime = DateTime.Now;
							evt.Type = EventType.Warning;
							evt.Description = "SrvCore_SMTPSendFailed";
							evt.Details = "SrvCore_SMTPNoAddress";
							long nTmp;
							InsertUpdateEvent(evt, true, out nTmp, new User());
							continue;
						}
					}
					int n_Alarm = 0;
					int n_Warning = 0;
					// One line per event, each starting with the event's DateTime in the thread
					// culture, which is the en-GB format set in Start. n_Alarm and n_Warning count
					// the event types for the subject.
					string sMessage = "\n";
					foreach (Event evt in listEvents)
					{
						sMessage += evt.DateTime.ToString();
						if (evt.Type == EventType.Alarm)
						{
							sMessage = sMessage + " - " + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_Alarm.ToUpper() + @" - ";
							n_Alarm++;
						}
						else if (evt.Type == EventType.Warning)
						{
							sMessage = sMessage + " - " + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_Warning.ToUpper() + @" - ";
							n_Warning++;
						}

						if (evt.RefSystem > 0)
						{
							sMessage = sMessage + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_System + ": " + evt.System + ", ";
						}

						if (evt.RefPanel > 0)
						{
							sMessage = sMessage + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_Panel + ": " + evt.Panel + ", ";
						}

						if (evt.RefZone > 0)
						{
							sMessage = sMessage + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_Zone + ": " + evt.Zone + ", ";
						}

						if (evt.RefDevice > 0)
						{
							sMessage = sMessage + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_Device + ": " + evt.Device + ", ";
						}

						sMessage += GetSrvResource(evt.Details);

						sMessage += "\n";
					}

					string sSubject = "Fire Monitor";
					if (listNotification[0].Description.Length > 0)
					{
						sSubject = sSubject + " - " + listNotification[0].Description + " ";
					}
					// compose subject...
					if (n_Alarm > 0)
					{
						// Subject example: rule "Lobby" with two alarms and one warning gives the
						// title, " - Lobby ", then "2" with the new-alarms text and "1" with the
						// new-warnings text.
						sSubject = sSubject + n_Alarm + " " + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_NewAlarms + " ";
					}
					if (n_Warning > 0)
					{
						sSubject = sSubject + n_Warning + " " + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_NewWarnings;
					}

					// compose message...
					sMessage += "\n";

					// toCCBcc is reused per target and holds only this target's address; CC and
					// BCC get the shared empty list.
					toCCBcc.Clear();
					toCCBcc.Add(target.Address);
					string sErrorMsg;
					if (!SendEmail(smtp, toCCBcc, emptyList, emptyList, sSubject, sMessage, out sErrorMsg))
					{
						Event evt = new Event();
						evt.DateTime = DateTime.Now;
						evt.Type = EventType.Warning;
						evt.Description = "SrvCore_SMTPSendFailed";
						evt.Details = sErrorMsg;
						long nTmp;
						InsertUpdateEvent(evt, true, out nTmp, new User());
					}
				}
			}

			// Reached even when some sends failed; those failures exist only as logged events.
			return true;
		}

		#region Licence management

		/// <summary>
		/// Reads a limit from the licence's Limits text, a '#'-separated list. The first entry
		/// starting with FZ supplies the number after its first three characters, so "FZ=5" yields
		/// 5. A missing Limits text, no FZ entry or a non-numeric value yields 1.
		/// </summary>
		internal int LicenceMaxNumberOfPC()
		{
			string[] sSplit  = null;

			if (_calm.Licence.Limits == null || _calm.Licence.Limits.Length == 0)
			{
				return 1;
			}

			sSplit = _calm.Licence.Limits.Split('#');
			if (sSplit.Length == 0)
			{
				return 1;
			}

			try
			{
				foreach (string sLimit in sSplit)
				{
					if (sLimit.StartsWith("FZ"))
					{
						// Substring(3) skips the two-letter prefix and one separator character; an
						// entry shorter than three characters throws and falls back to 1.
						return Convert.ToInt32(sLimit.Substring(3));
					}
				}
			}
			catch
			{
			}

			return 1;
		}

		/// <summary>
		/// Same parsing with the FB prefix; RestoreSystem uses it as the panel limit. Example:
		/// "FZ:2#FB:8" yields 8, and no FB entry yields 1.
		/// </summary>
		internal int LicenceMaxNumberOfPanels()
		{
			if (_calm.Licence.Limits == null || _calm.Licence.Limits.Length == 0)
			{
				return 1;
			}

			string[] sSplit = _calm.Licence.Limits.Split('#');
			if (sSplit.Length == 0)
			{
				return 1;
			}

			try
			{
				foreach (string sLimit in sSplit)
				{
					if (sLimit.StartsWith("FB"))
					{
						return Convert.ToInt32(sLimit.Substring(3));
					}
				}
			}
			catch
			{
			}

			return 1;
		}

		#endregion

		/// <summary>
		/// Entry point for events reported by the panel service. It fills in names from the device
		/// up to the system, stores the event, offers it as the pending client callback and queues
		/// it for notifications. A zone or a panel can set RefSystem; the panel's system wins
		/// because it is applied last.
		/// </summary>
		public void NewEvent(Event evt)
		{
			Device device = new Device();
			Zone zone = new Zone();
			Panel panel = new Panel();
			Trace.TraceInformation("SrvCore.NewEvent:" + evt.Description);

			// A device reference sets the zone and panel from the stored device, replacing any
			// values the caller set.
			if (evt.RefDevice > 0)
			{
				QueryDevice(evt.RefDevice, out device);
				evt.RefZone = device.RefZone;
				evt.RefPanel = device.RefPanel;
				evt.Device = device.Description;
			}

			// The zone is only trusted when the query found a row (Id > 0).
			if (evt.RefZone > 0)
			{
				QueryZone(evt.RefZone, out zone);
				if (zone.Id > 0)
				{
					evt.Zone = zone.Description;
					evt.RefSystem = zone.RefSystem;
				}
			}

			// Panel lookup runs after the zone, so its RefSystem overrides the zone's.
			if (evt.RefPanel > 0)
			{
				QueryPanel(evt.RefPanel, out panel);
				if (panel.Id > 0)
				{
					evt.Panel = panel.Description;
					evt.RefSystem = panel.RefSystem;
				}
			}

			if (evt.RefSystem > 0)
			{
				// get system...
				QUANOMEXSystem sys;
				QuerySystem(evt.RefSystem, out sys);
				if (sys.Id > 0)
				{
					evt.System = sys.Description;
				}
				// With a system known, the device name becomes address label plus description, for
				// example "2:03:015 Smoke hall"; without a system it stays the bare description
				// set above.
				if (evt.RefDevice > 0)
				{
					evt.Device = GetDeviceAddressLabel(sys, panel.PanelNumber, device);
					if (device.Description.Length > 0)
					{
						evt.Device += " " + device.Description;
					}
				}
			}

			long nTmp;
			InsertUpdateEvent(evt, true, out nTmp, new User());
			// The lowest nonzero Type value wins, and on a tie the newer event replaces the older,
			// so DoWork sends the event with the lowest Type value of the burst.
			lock (_lockCB)
			{
				_nEventsRX++;
				_dtCBLastPendingEvt = DateTime.Now;
				if (_evtCBPending.Type == 0)
				{
					_evtCBPending = evt;
				}
				else
				{
					if (evt.Type <= _evtCBPending.Type)
					{
						_evtCBPending = evt;
					}
				}
			}

			// Runs after the lock is released, because rule matching queries the database.
			AddEventForNotification(evt);
		}

		/// <summary>
		/// Files Warning and Alarm events under every enabled rule whose Alarm or Warning flag
		/// matches and whose nonzero references all equal the event's. Example: a rule with
		/// RefSystem 3 and all else 0 takes every alarm of system 3; a rule with RefDevice 12 takes
		/// only events of device 12.
		/// </summary>
		private void AddEventForNotification(Event evt)
		{
			if (evt.Type != EventType.Warning && evt.Type != EventType.Alarm)
			{
				return;
			}

			// Events with no system, panel, zone or device reference are never notified.
			if (evt.RefDevice == 0 && evt.RefPanel == 0 && evt.RefZone == 0 && evt.RefSystem == 0)
			{
				return;
			}

			string sQuery = "";

			if (evt.Type == EventType.Alarm)
			{
				sQuery += "Alarm=1";
			}
			else if (evt.Type == EventType.Warning)
			{
				sQuery += "Warning=1";
			}

			// get notifications where this event should notify...
			List<Notification> listNotifications;
			if (!QueryNotification(sQuery, out listNotifications))
			{
				return;
			}

			// for each, check to what it applies, if applies, add it...
			foreach (Notification notification in listNotifications)
			{
				if (notification.Disabled)
				{
					continue;
				}
				// A zero reference on the rule is a wildcard; a nonzero one must match the event
				// exactly.
				if (notification.RefSystem > 0 && notification.RefSystem != evt.RefSystem)
				{
					continue;
				}
				if (notification.RefPanel > 0 && notification.RefPanel != evt.RefPanel)
				{
					continue;
				}
				if (notification.RefZone > 0 && notification.RefZone != evt.RefZone)
				{
					continue;
				}
				if (notification.RefDevice > 0 && notification.RefDevice != evt.RefDevice)
				{
					continue;
				}

				// The list is created and filled under one lock, so ThreadNotifications never sees
				// an empty list.
				lock (_dicNotifications)
				{
					List<Event> eventsList;
					if (!_dicNotifications.TryGetValue(notification.Id, out eventsList))
					{
						eventsList = new List<Event>();
						_dicNotifications.Add(notification.Id, eventsList);
					}
					eventsList.Add(evt);
				}
			}
		}

		#region Database safe access methods

		/// <summary>
		/// Writes each configuration table as XML into a timestamped folder under Backup, copies
		/// the map files, zips the folder to the same name plus .bak and deletes the folder. nRet
		/// is 0 on success, -101 to -109 for a failed query, -121 to -126 for a failed save and
		/// -130 for an exception; some codes are shared by several tables. On success sFileName is
		/// the full path of the .bak.
		/// </summary>
		internal void BackupSystem(out string sFileName, out int nRet, User user)
		{
			nRet = -1;
			sFileName = "";
			string sTempPath = _sBasePath + @"\Backup";
			try
			{
				if (!Directory.Exists(sTempPath))
				{
					Directory.CreateDirectory(sTempPath);
				}

				// empty folder...
				string[] sFiles = Directory.GetFiles(sTempPath, "*.*", SearchOption.AllDirectories);
				// Every file below Backup is deleted first, including earlier .bak archives, so
				// only the newest backup is left.
				foreach (string sFile in sFiles)
				{
					File.Delete(sFile);
				}

				DateTime dtNow = DateTime.Now;
				// The folder name holds the local date and time, for example a time of 14:05:09
				// gives a name ending in "#14_05_09".
				sTempPath += "\\FireMonitor_" + dtNow.ToString("yyyy_MM_dd#HH_mm_ss");
				if (Directory.Exists(sTempPath))
				{
					Directory.Delete(sTempPath, true);
				}
				Directory.CreateDirectory(sTempPath);

				// An empty filter selects all rows; a null result table counts as a failure for
				// users.
				if (!QueryUser("", out List<User> listUsers))
				{
					nRet = -101;
					return;
				}
				if (!XmlObjectFile.Save(sTempPath + @"\User.dat", listUsers))
				{
					nRet = -121;
					return;
				}

				if (!QuerySystem("", out List<QUANOMEXSystem> listSystems))
				{
					nRet = -106;
					return;
				}
				if (!XmlObjectFile.Save(sTempPath + @"\System.dat", listSystems))
				{
					nRet = -126;
					return;
				}

				if (!QueryPanel("", out List<Panel> listPanels))
				{
					nRet = -102;
					return;
				}
				if (!XmlObjectFile.Save(sTempPath + @"\Panel.dat", listPanels))
				{
					nRet = -122;
					return;
				}

				if (!QueryZone("", out List<Zone> listZones))
				{
					nRet = -103;
					return;
				}
				if (!XmlObjectFile.Save(sTempPath + @"\Zone.dat", listZones))
				{
					nRet = -123;
					return;
				}

				if (!QueryDevice("", out List<Device> listDevices))
				{
					nRet = -104;
					return;
				}
				if (!XmlObjectFile.Save(sTempPath + @"\Device.dat", listDevices))
				{
					nRet = -124;
					return;
				}

				if (!QueryMapLocal("", out List<MapLocal> listMaps))
				{
					nRet = -105;
					return;
				}
				if (!XmlObjectFile.Save(sTempPath + @"\MapLocal.dat", listMaps))
				{
					nRet = -125;
					return;
				}

				if (!QueryMapIcon("", out List<MapIcon> listIcons))
				{
					nRet = -106;
					return;
				}
				if (!XmlObjectFile.Save(sTempPath + @"\MapIcon.dat", listIcons))
				{
					nRet = -125;
					return;
				}

				if (!QueryNotification("", out List<Notification> listNotifications))
				{
					nRet = -107;
					return;
				}
				if (!XmlObjectFile.Save(sTempPath + @"\Notification.dat", listNotifications))
				{
					nRet = -125;
					return;
				}

				if (!QueryNotificationTarget("", out List<NotificationTarget> listNotificationTargets))
				{
					nRet = -108;
					return;
				}
				if (!XmlObjectFile.Save(sTempPath + @"\NotificationTarget.dat", listNotificationTargets))
				{
					nRet = -125;
					return;
				}

				if (!QueryVariable("", out List<Variable> listVariables))
				{
					nRet = -109;
					return;
				}
				if (!XmlObjectFile.Save(sTempPath + @"\Variable.dat", listVariables))
				{
					nRet = -125;
					return;
				}

				Directory.CreateDirectory(sTempPath + @"\Maps");
				sFiles = Directory.GetFiles(_sBasePath + @"\Maps", "*.*", SearchOption.AllDirectories);
				foreach (string sFile in sFiles)
				{
					// Replacing the base path with the temp path maps each file in Maps to the
					// same relative place in the backup folder; only the top Maps folder is
					// created beforehand.
					File.Copy(sFile, sFile.Replace(_sBasePath, sTempPath), true);
				}

				// The archive is written next to the folder, not inside it, so the finally block
				// can delete the folder and keep the .bak.
				ZipFile.CreateFromDirectory(sTempPath, sTempPath + ".bak");

				sFileName = sTempPath + ".bak";
				nRet = 0;

				Event evt = new Event();
				evt.DateTime = DateTime.Now;
				evt.Type = EventType.Event;
				evt.Description = "SrvCore_BackupCompleted";
				// §-separated template that GetSrvResource expands: completion text, a space, then
				// the by-user text with the user's name.
				evt.Details = "SrvCore_BackupCompleted§ §SrvCore_ByUser§" + user.Name;
				long lTemp;
				InsertUpdateEvent(evt, true, out lTemp, user);
			}
			catch (Exception ex)
			{
				Trace.TraceError("SrvCore.BackupSystem: Exception " + ex.Message);
				nRet = -130;
			}
			finally
			{
				// Runs on every exit, including the early error returns.
				if (Directory.Exists(sTempPath))
				{
					Directory.Delete(sTempPath, true);
				}
			}
		}

		/// <summary>
		/// Restores a .bak made by BackupSystem. sFileName must name a file inside the Backup
		/// folder and is relative to it. The panel service is stopped for the whole run and
		/// restarted in finally, and both the archive and the extracted folder are deleted on every
		/// exit, including failures.
		/// </summary>
		internal void RestoreSystem(string sFileName, out int nRet, User user)
		{
			nRet = -1;
			long lTemp = 0;
			string sTempPath = _sBasePath + @"\Backup";
			string sTempPathNew = sTempPath + "\\" + Path.GetFileNameWithoutExtension(sFileName);
			string sTempPathFile = sTempPath + "\\" + sFileName;
			List<long> systemIds = new List<long>();
			List<long> panelIds = new List<long>();
			List<long> zoneIds = new List<long>();
			List<long> deviceIds = new List<long>();

			// Rejects names that resolve outside Backup, such as "..\Settings.xml", before
			// anything is stopped or deleted, and returns -130 as for an exception.
			if (!IsPathInFolder(sTempPath, sTempPathFile))
			{
				Trace.TraceError("SrvCore.RestoreSystem: Invalid backup file name " + sFileName);
				nRet = -130;
				return;
			}

			try
			{
				// Stop srv panel...
				_srvPanel.Stop();

				if (Directory.Exists(sTempPathNew))
				{
					Directory.Delete(sTempPathNew, true);
				}
				// Extracts into a folder named after the archive without its extension, after
				// removing any old copy of it.
				ZipFile.ExtractToDirectory(sTempPathFile, sTempPathNew);

				List<User> users = new List<User>();
				if (!XmlObjectFile.Load(sTempPathNew + @"\User.dat", ref users))
				{
					nRet = -101;
					return;
				}

				// Empty user table
				_srvDataBase.TableDelete("User", "Id!=1");
				// All users except Id 1 were just deleted. Id 1 is updated in place so references
				// to it stay valid; the others are inserted without their saved Id and get new
				// ids.
				foreach (User u in users)
				{
					if (u.Id == 1)
					{
						// Update user if exists to maintain id, because is referenced...
						InsertUpdateUser(u, false, out lTemp, user);
					}
					else
					{
						InsertUpdateUser(u, true, out lTemp, user);
					}
				}

				// The licence panel limit is read before any configuration table is emptied.
				int nMaxPanels = LicenceMaxNumberOfPanels();
				List<Panel> listPanels = new List<Panel>();
				if (!XmlObjectFile.Load(sTempPathNew + @"\Panel.dat", ref listPanels))
				{
					nRet = -102;
					return;
				}
				// Checked after users are replaced but before the other tables are emptied.
				// Example: 5 panels in the backup with a limit of 3 returns -205, and the old
				// systems, panels and devices stay in place.
				if (listPanels.Count > nMaxPanels)
				{
					nRet = -(200 + listPanels.Count);
					return;
				}
				int nPanelsInserted = 0;

				// Empty all tables...
				_srvDataBase.TableDelete("MapIcon", "");
				_srvDataBase.TableDelete("MapLocal", "");
				_srvDataBase.TableDelete("Device", "");
				_srvDataBase.TableDelete("Zone", "");
				_srvDataBase.TableDelete("Panel", "");
				_srvDataBase.TableDelete("System", "");
				_srvDataBase.TableDelete("Notification", "");
				_srvDataBase.TableDelete("NotificationTarget", "");
				_srvDataBase.TableDelete("Variable", "");

				List<QUANOMEXSystem> systems = new List<QUANOMEXSystem>();
				if (!XmlObjectFile.Load(sTempPathNew + @"\System.dat", ref systems))
				{
					nRet = -103;
					return;
				}
				foreach (QUANOMEXSystem sys in systems)
				{
					// bUseId keeps the saved ids, so panels, zones, devices, map icons and
					// notification rules still point at the right rows.
					InsertUpdateSystem(sys, true, true, out lTemp, user);
					systemIds.Add(sys.Id);
				}

				foreach (Panel panel in listPanels)
				{
					if (nPanelsInserted < nMaxPanels)
					{
						InsertUpdatePanel(panel, true, true, out lTemp, user);
						panelIds.Add(panel.Id);
					}
					else
					{
						Trace.TraceError("SrvCore.RestoreSystem: System central ignored " + panel.Description + ", maximum number of panels reached.");
					}
					nPanelsInserted++;
				}

				List<Zone> zones = new List<Zone>();
				if (!XmlObjectFile.Load(sTempPathNew + @"\Zone.dat", ref zones))
				{
					nRet = -103;
					return;
				}
				foreach (Zone zone in zones)
				{
					InsertUpdateZone(zone, true, true, out lTemp, user);
					zoneIds.Add(zone.Id);
				}

				List<Device> devices = new List<Device>();
				if (!XmlObjectFile.Load(sTempPathNew + @"\Device.dat", ref devices))
				{
					nRet = -104;
					return;
				}
				foreach (Device device in devices)
				{
					// Devices whose panel was not restored are skipped; panelIds holds the saved
					// ids, because panels were inserted with bUseId.
					if (!panelIds.Contains(device.RefPanel))
					{
						Trace.TraceError("SrvCore.RestoreSystem: Device ignored " + device.Description + ", panel not present.");
						continue;
					}
					InsertUpdateDevice(device, true, true, out lTemp, user);
					deviceIds.Add(device.Id);
				}

				List<MapLocal> mapLocs = new List<MapLocal>();
				if (!XmlObjectFile.Load(sTempPathNew + @"\MapLocal.dat", ref mapLocs))
				{
					nRet = -105;
					return;
				}
				foreach (MapLocal mapLoc in mapLocs)
				{
					InsertUpdateMapLocal(mapLoc, true, true, out lTemp, user);
				}

				List<MapIcon> mapIcons = new List<MapIcon>();
				if (!XmlObjectFile.Load(sTempPathNew + @"\MapIcon.dat", ref mapIcons))
				{
					nRet = -106;
					return;
				}
				foreach (MapIcon mapIcon in mapIcons)
				{
					// Icons that point at a panel, zone or device that was not restored are
					// skipped; other icon types are always restored.
					if (mapIcon.TypeRef == MapTypeRef.Panel && !panelIds.Contains(mapIcon.RefTo))
					{
						continue;
					}
					if (mapIcon.TypeRef == MapTypeRef.Zone && !zoneIds.Contains(mapIcon.RefTo))
					{
						continue;
					}
					if (mapIcon.TypeRef == MapTypeRef.Device && !deviceIds.Contains(mapIcon.RefTo))
					{
						continue;
					}
					InsertUpdateMapIcon(mapIcon, true, true, out lTemp, user);
				}

				List<Notification> notifications = new List<Notification>();
				if (!XmlObjectFile.Load(sTempPathNew + @"\Notification.dat", ref notifications))
				{
					nRet = -106;
					return;
				}
				foreach (Notification notification in notifications)
				{
					InsertUpdateNotification(notification, true, true, out lTemp, user);
				}

				List<NotificationTarget> notTargets = new List<NotificationTarget>();
				if (!XmlObjectFile.Load(sTempPathNew + @"\NotificationTarget.dat", ref notTargets))
				{
					nRet = -106;
					return;
				}
				foreach (NotificationTarget notTarget in notTargets)
				{
					InsertUpdateNotificationTarget(notTarget, true, true, out lTemp, user);
				}

				List<Variable> variables = new List<Variable>();
				if (!XmlObjectFile.Load(sTempPathNew + @"\Variable.dat", ref variables))
				{
					nRet = -106;
					return;
				}
				foreach (Variable variable in variables)
				{
					// Variables go through SetVariable, which matches by name, so they get new
					// ids.
					SetVariable(variable.Var, variable.Value);
				}

				string[] sMaps = Directory.GetFiles(sTempPathNew + @"\Maps", "*.*", SearchOption.AllDirectories);
				foreach(string sMap in sMaps)
				{
					// Map files are copied flat into Maps by file name and overwrite files of the
					// same name; map files that are not in the backup stay in place.
					File.Copy(sMap, _sBasePath + @"\Maps\" + Path.GetFileName(sMap), true);
				}

				// Success is set before the event table is cleared; an exception during the
				// clearing still turns nRet into -130.
				nRet = 0;

				// Empty events table...
				_srvDataBase.TableDeleteAllEvents();

				Event evt = new Event();
				evt.DateTime = DateTime.Now;
				evt.Type = EventType.Event;
				evt.Description = "SrvCore_RestoreCompleted";
				evt.Details = "SrvCore_RestoreCompleted§ §SrvCore_ByUser§" + user.Name;
				InsertUpdateEvent(evt, true, out lTemp, user);
			}
			catch (Exception ex)
			{
				Trace.TraceError("SrvCore.RestoreSystem: Exception " + ex.Message);
				nRet = -130;
			}
			finally
			{
				if (Directory.Exists(sTempPathNew))
				{
					Directory.Delete(sTempPathNew, true);
				}
				if (File.Exists(sTempPathFile))
				{
					File.Delete(sTempPathFile);
				}
				// Start srv panel...
				_srvPanel.Start();
			}
		}

		/// <summary>
		/// Empties the configuration the same way RestoreSystem does, but loads nothing. User Id 1
		/// is kept; all other configuration rows, the map files and all events are deleted, then a
		/// reset event is logged. Errors are only traced, and the panel service is restarted in
		/// every case.
		/// </summary>
		internal void FactoryResetSystem(User user)
		{
			try
			{
				// Stop srv panel...
				_srvPanel.Stop();

				// Empty user table keeping admin...
				_srvDataBase.TableDelete("User", "Id!=1");

				// Empty all tables...
				_srvDataBase.TableDelete("MapIcon", "");
				_srvDataBase.TableDelete("MapLocal", "");
				_srvDataBase.TableDelete("Device", "");
				_srvDataBase.TableDelete("Zone", "");
				_srvDataBase.TableDelete("Panel", "");
				_srvDataBase.TableDelete("System", "");
				_srvDataBase.TableDelete("Notification", "");
				_srvDataBase.TableDelete("NotificationTarget", "");
				_srvDataBase.TableDelete("Variable", "");

				// Empty maps...
				string[] sFiles = Directory.GetFiles(_sBasePath + @"\Maps");
				foreach (string sFile in sFiles)
				{
					// A catch per file, so one locked map file does not stop the other deletes or
					// the clearing of events.
					try
					{
						File.Delete(sFile);
					}
					catch(Exception ex)
					{
						Trace.TraceError("SrvCore.FactoryResetSystem: Exception while deleting file " + ex.Message);
					}
				}

				// Empty events table...
				_srvDataBase.TableDeleteAllEvents();
				Event evt = new Event();
				evt.DateTime = DateTime.Now;
				evt.Type = EventType.Event;
				evt.Description = "SrvCore_FactoryReset";
				evt.Details = "SrvCore_FactoryResetDetails§ §SrvCore_ByUser§" + user.Name;
				long lTemp;
				InsertUpdateEvent(evt, true, out lTemp, user);
			}
			catch (Exception ex)
			{
				Trace.TraceError("SrvCore.FactoryResetSystem: Exception " + ex.Message);
			}
			finally
			{
				// Start srv panel...
				_srvPanel.Start();
			}
		}

		/// <summary>
		/// Sets the stored status to 0 for every device of the panel and for the panel row itself;
		/// only rows whose status is nonzero are touched. Only the database is changed, not the
		/// panel service.
		/// </summary>
		public void ResetAll(long refPanel)
		{
			Trace.TraceInformation("SrvCore.ResetAll(" + refPanel.ToString() + ")");
			_srvDataBase.ExecuteSQL("UPDATE Device SET Status=0 WHERE Status!=0 AND RefPanel = " + refPanel.ToString());
			_srvDataBase.ExecuteSQL("UPDATE Panel SET Status=0 WHERE Status!=0 AND Id = " + refPanel.ToString());
		}

		/// <summary>
		/// Optionally logs a reset event that names the panel, then notifies WCF clients through
		/// their callback.
		/// </summary>
		public void ResetPanel(Panel sc, bool bGenerateEvent)
		{
			Trace.TraceInformation("SrvCore.ResetPanel(" + sc.Id.ToString() + ")");
			if (bGenerateEvent)
			{
				Event evt = new Event();
				evt.DateTime = DateTime.Now;
				evt.Type = EventType.Event;
				evt.RefPanel = sc.Id;
				evt.Panel = sc.Description;
				evt.Description = "SrvCore_PanelReset";
				evt.Details = "SrvCore_PanelHasReset";

				long f;
				InsertUpdateEvent(evt, true, out f, new User());
			}
			// The client callback is made even when no event is logged.
			_srvWCF.CallBackResetPanel(sc);
		}

		/// <summary>
		/// The command goes straight to the panel service; the result is traced and returned
		/// unchanged.
		/// </summary>
		internal bool PanelCommand(Panel sc, PanelCmd cmd, User user)
		{
			bool b = _srvPanel.PanelCommand(sc, cmd);
			Trace.TraceInformation("SrvCore.PanelCommand(" + sc.Id.ToString() + "," + cmd.ToString() + ")=" + b.ToString());
			return b;
		}

		internal bool PanelScan(Panel panel, int nLoop, User user)
		{
			bool b = _srvPanel.PanelScanStart(panel, nLoop);
			Trace.TraceInformation("SrvCore.PanelScan(" + panel.Id.ToString() + ")=" + b.ToString());
			return b;
		}

		internal void PanelScanStop(Panel panel, User user)
		{
			bool b = _srvPanel.PanelScanStop(panel);
			Trace.TraceInformation("SrvCore.PanelScanStop(" + panel.Id.ToString() + ")=" + b);
		}

		internal bool DeviceCommand(Device dev, DeviceCmd cmd, User user)
		{
			bool b = _srvPanel.DeviceCommand(dev, cmd);

			Trace.TraceInformation("SrvCore.DeviceCommand(" + dev.Id.ToString() + "," + cmd.ToString() + ")=" + b);
			QueryPanel(dev.RefPanel, out Panel panel);

			return b;
		}

		internal bool DeviceEnable(Device dev, bool bEnable, User user, bool bGenerateEvent)
		{
			bool bRet = _srvPanel.EnableDisableDevice(bEnable, dev);

			Trace.TraceInformation("SrvCore.DeviceEnable(" + dev.Id.ToString() + "," + bEnable.ToString() + ")=" + bRet);
			if (!bRet)
			{
				return false;
			}
			return true;
		}

		internal bool ZoneEnable(Zone zone, bool bEnable, User user)
		{
			return _srvPanel.EnableDisableZone(bEnable, zone);
		}

		/// <summary>
		/// Sends one plain-text message through the given SMTP server. The stored password is
		/// decrypted only when authentication is on, and the sender falls back to the SMTP user
		/// when From is empty. On failure the message and client are disposed, sErrorMsg gets the
		/// exception text (or the inner WebException text when there is one), and false is
		/// returned.
		/// </summary>
		internal bool SendEmail(SmtpProperties smtp, List<string> to, List<string> cc, List<string> bcc, string subject, string body, out string sErrorMsg)
		{
			sErrorMsg = "";
			MailMessage msg = null;
			SmtpClient emailClient = new SmtpClient(smtp.Address, smtp.Port);

			try
			{
				emailClient.EnableSsl = smtp.UseSSL;
				if (smtp.Autentication)
				{
					// SMTP passwords are kept encrypted in the Variable table and decrypted only
					// for this call.
					string sPass = Crypto.DecryptingString(smtp.Password);
					emailClient.Credentials = new NetworkCredential(smtp.User, sPass);
				}

				msg = new MailMessage();
				// Sender display name comes from FromName and is encoded as UTF-8.
				msg.From = new MailAddress(string.IsNullOrEmpty(smtp.From) ? smtp.User : smtp.From, smtp.FromName, System.Text.Encoding.UTF8);
				foreach (string sTo in to)
				{
					msg.To.Add(sTo);
				}
				foreach (string sCc in cc)
				{
					msg.CC.Add(sCc);
				}
				foreach (string sBcc in bcc)
				{
					msg.Bcc.Add(sBcc);
				}
				msg.Body = body;
				msg.Subject = subject;
				emailClient.Send(msg);
				msg.Dispose();
				msg = null;
				emailClient.Dispose();
				emailClient = null;
				return true;
			}
			catch (Exception ex)
			{
				if (msg != null)
				{
					msg.Dispose();
				}

				if (emailClient != null)
				{
					emailClient.Dispose();
				}

				sErrorMsg = ex.Message;
				// A WebException inside usually carries the server's own reason, for example an
				// authentication rejection, so it replaces the outer message.
				if (ex.InnerException != null && ex.InnerException.GetType() == typeof(WebException))
				{
					// got authentication error...
					sErrorMsg = ex.InnerException.Message;
				}
				Trace.TraceError("SrvCore.SendEmail: Exception " + sErrorMsg);
				return false;
			}
		}

		/// <summary>
		/// Sends one SMS through the gateway's HTTP GET interface. The API key is stored encrypted
		/// and decrypted on each call, and the message is sent URL-encoded as UTF-8. Success means
		/// the JSON reply has no errorDescription. A reply that is not JSON, or a network error, is
		/// caught and reported through sErrorMsg.
		/// </summary>
		internal bool SendSMSClickatell(string sAPIKeyEncoded, string sTo, string sMessage, out string sErrorMsg)
		{
			lock (_httpClient)
			{
				sErrorMsg = "";
				try
				{
					string sAPIKey = Crypto.DecryptingString(sAPIKeyEncoded);
					// The message text is URL-encoded from its UTF-8 bytes so it can travel in the
					// query string.
					string encodedMessage = HttpUtility.UrlEncode(Encoding.UTF8.GetBytes(sMessage));
					GetVariable("SMSClickatellURL", out string sURL);
					// An empty URL variable selects the built-in default endpoint.
					if (sURL.Length == 0)
						sURL = "https://platform.clickatell.com/messages/http/send";
					string url = sURL + "?apiKey=" + sAPIKey + "&to=" + sTo + "&content=" + encodedMessage;

					// Blocks on .Result while holding the lock, so concurrent callers wait behind
					// one complete request and reply.
					if (JObject.Parse(_httpClient.GetAsync(url).Result.Content.ReadAsStringAsync().Result).TryGetValue("errorDescription", out JToken errorDescription))
					{
						sErrorMsg = errorDescription.ToString();
						return false;
					}

					return true;
				}
				catch (Exception ex)
				{
					sErrorMsg = ex.Message;
					return false;
				}
			}
		}

		/// <summary>
		/// Events live in per-month tables chosen by the year and month of evt.DateTime. An update
		/// finds the row by Id inside that month's table, so it needs both the Id and the original
		/// DateTime. Returns true when at least one row was written.
		/// </summary>
		internal bool InsertUpdateEvent(Event evt, bool bInsert, out long nLastInsertRowId, User user)
		{
			nLastInsertRowId = 0;

			// Convert to database...
			List<SrvDataBase.ColumnValue> columns = new List<SrvDataBase.ColumnValue>();
			// Fixed pattern, independent of the thread culture.
			columns.Add(new SrvDataBase.ColumnValue("DateTime", evt.DateTime.ToString("yyyy-MM-dd HH:mm:ss"), true));
			columns.Add(new SrvDataBase.ColumnValue("Type", ((int)evt.Type).ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Description", evt.Description, true));
			columns.Add(new SrvDataBase.ColumnValue("Details", evt.Details, true));
			columns.Add(new SrvDataBase.ColumnValue("RefSystem", evt.RefSystem.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("System", evt.System, true));
			columns.Add(new SrvDataBase.ColumnValue("RefPanel", evt.RefPanel.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Panel", evt.Panel, true));
			columns.Add(new SrvDataBase.ColumnValue("RefZone", evt.RefZone.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Zone", evt.Zone, true));
			columns.Add(new SrvDataBase.ColumnValue("RefDevice", evt.RefDevice.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Device", evt.Device, true));

			if (bInsert)
			{
				// Publishing is queued on insert only, and before the database write, so an event
				// is queued for MQTT even if the insert fails.
				if(_bMQTT)
				{
					PublishMQTTEvent(evt);
				}

				return _srvDataBase.TableMonthDataSQLInsert(evt.DateTime.Year, evt.DateTime.Month, columns, out nLastInsertRowId) > 0;
			}

			// No MQTT message is queued for updates.
			return _srvDataBase.TableMonthDataSQLUpdate(evt.DateTime.Year, evt.DateTime.Month, columns, "Id=" + evt.Id.ToString()) > 0;
		}

		#region System Data

		/// <summary>
		/// Short form: the database assigns a new Id. RestoreSystem uses the long form with bUseId
		/// so the saved ids are kept; the other entity types follow the same pattern.
		/// </summary>
		internal bool InsertUpdateSystem(QUANOMEXSystem obj, bool bInsert, out long nLastInsertRowId, User user)
		{
			return InsertUpdateSystem(obj, bInsert, false, out nLastInsertRowId, user);
		}
			
		internal bool InsertUpdateSystem(QUANOMEXSystem obj, bool bInsert, bool bUseId, out long nLastInsertRowId, User user)
		{
			List<QUANOMEXSystem> listBefore = new List<QUANOMEXSystem>();
			// The previous row is read only for updates, to detect communication changes.
			if (!bInsert)  // Load before for change detection...
			{
				QuerySystem("Id=" + obj.Id.ToString(), out listBefore);
			}

			nLastInsertRowId = 0;
			List<SrvDataBase.ColumnValue> columns = new List<SrvDataBase.ColumnValue>();
			if (bUseId)
			{
				columns.Add(new SrvDataBase.ColumnValue("Id", obj.Id.ToString(), false));
			}
			columns.Add(new SrvDataBase.ColumnValue("SystemNumber", obj.SystemNumber.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("CommType", ((int)obj.CommType).ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("IPAddress", obj.IPAddress, true));
			columns.Add(new SrvDataBase.ColumnValue("Port", obj.Port.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("SerialCommsParam", obj.SerialCommsParam, true));
			columns.Add(new SrvDataBase.ColumnValue("CommTimeOut", obj.CommTimeOut.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("CommRetries", obj.CommRetries.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Description", obj.Description, true));
			columns.Add(new SrvDataBase.ColumnValue("LoopPresentation", obj.LoopPresentation.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("LoopsPerPanel", obj.LoopsPerPanel.ToString(), false));

			if (bInsert)
			{
				return _srvDataBase.TableInsert("System", columns, out nLastInsertRowId) > 0;
			}
			else
			{
				if (_srvDataBase.TableUpdate("System", columns, "Id=" + obj.Id.ToString()) == 0)
				{
					return false;
				}

				// Check if need to reload SrvPanel comms...
				if (listBefore.Count > 0)
				{
					// Only fields that affect communication or loop numbering make the panel
					// service reload this system; a description change alone does not.
					if (listBefore[0].SystemNumber != obj.SystemNumber ||
						listBefore[0].CommType != obj.CommType ||
						listBefore[0].IPAddress != obj.IPAddress ||
						listBefore[0].Port != obj.Port ||
						listBefore[0].SerialCommsParam != obj.SerialCommsParam ||
						listBefore[0].CommTimeOut != obj.CommTimeOut ||
						listBefore[0].CommRetries != obj.CommRetries ||
						listBefore[0].LoopPresentation != obj.LoopPresentation ||
						listBefore[0].LoopsPerPanel != obj.LoopsPerPanel)
					{
						_srvPanel.LoadSystem(obj);
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Removes the system from the panel service before deleting its row. Panels, zones and
		/// devices that refer to it are not touched here.
		/// </summary>
		internal bool DeleteSystem(QUANOMEXSystem obj, User user)
		{
			// Unload srv panel for this system...
			_srvPanel.UnloadSystem(obj);

			_srvDataBase.TableDelete("System", "Id=" + obj.Id.ToString());
			return true;
		}

		#endregion

		#region Panel Data

		internal bool InsertUpdatePanel(Panel obj, bool bInsert, out long nLastInsertRowId, User user)
		{
			return InsertUpdatePanel(obj, bInsert, false, out nLastInsertRowId, user);
		}
		internal bool InsertUpdatePanel(Panel obj, bool bInsert, bool bUseId, out long nLastInsertRowId, User user)
		{
			List<Panel> listBefore = new List<Panel>();
			if (!bInsert)  // Load before for change detection...
			{
				QueryPanel("Id=" + obj.Id.ToString(), out listBefore);
			}

			nLastInsertRowId = 0;
			List<SrvDataBase.ColumnValue> columns = new List<SrvDataBase.ColumnValue>();
			if (bUseId)
			{
				columns.Add(new SrvDataBase.ColumnValue("Id", obj.Id.ToString(), false));
			}
			columns.Add(new SrvDataBase.ColumnValue("RefSystem", obj.RefSystem.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("PanelNumber", obj.PanelNumber.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("PanelType", ((int)obj.PanType).ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Description", obj.Description, true));
			columns.Add(new SrvDataBase.ColumnValue("Status", ((int)obj.Status).ToString(), false));
			// AddressableDevices is always written as 1, whatever obj holds.
			columns.Add(new SrvDataBase.ColumnValue("AddressableDevices", "1", false));

			if (bInsert)
			{
				return _srvDataBase.TableInsert("Panel", columns, out nLastInsertRowId) > 0;
			}
			else
			{
				if (_srvDataBase.TableUpdate("Panel", columns, "Id=" + obj.Id.ToString()) == 0)
				{
					return false;
				}

				// Check if need to reload SrvPanel comms...
				if (listBefore.Count > 0)
				{
					// Entering or leaving SoftDisabled switches the panel in the panel service;
					// other status changes are only stored.
					if (listBefore[0].Status != obj.Status)
					{
						if (listBefore[0].Status == PanelStatus.SoftDisabled || obj.Status == PanelStatus.SoftDisabled)
						{
							_srvPanel.SoftEnablePanel(obj);
						}
					}
					// A new panel number or system makes the panel service reload the panel.
					if (listBefore[0].PanelNumber != obj.PanelNumber ||
						listBefore[0].RefSystem != obj.RefSystem ||
						listBefore[0].AddressableDevices != obj.AddressableDevices)
					{
						_srvPanel.LoadPanel(obj);
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Order matters: device map icons are found through the panel's devices, so they are
		/// removed before the devices. Then the panel's own icons, the devices and the panel row
		/// follow, after the panel service has unloaded it.
		/// </summary>
		internal bool DeletePanel(Panel obj, User user)
		{
			// Unload srv panel for this panel...
			_srvPanel.UnloadPanel(obj.Id);

			// Remove map icons of devices of this panel...
			QueryDevice("RefPanel=" + obj.Id.ToString(), out List<Device> listMapIcon);
			foreach (Device devInMap in listMapIcon)
			{
				// Each device of the panel loses its icons on every map.
				_srvDataBase.TableDelete("MapIcon", "TypeRef=" + ((int)MapTypeRef.Device).ToString() + " AND refTo=" + devInMap.Id.ToString());
			}

			// Remove map icons of panel...
			_srvDataBase.TableDelete("MapIcon", "TypeRef=" + ((int)MapTypeRef.Panel).ToString() + " AND refTo=" + obj.Id.ToString());

			_srvDataBase.TableDelete("Device", "RefPanel=" + obj.Id.ToString());
			_srvDataBase.TableDelete("Panel", "Id=" + obj.Id.ToString());
			return true;
		}

		#endregion

		#region Zone Data

		internal bool InsertUpdateZone(Zone obj, bool bInsert, out long nLastInsertRowId, User user)
		{
			return InsertUpdateZone(obj, bInsert, false, out nLastInsertRowId, user);
		}
		/// <summary>
		/// Zone changes are only stored; nothing is reloaded in the panel service.
		/// </summary>
		internal bool InsertUpdateZone(Zone obj, bool bInsert, bool bUseId, out long nLastInsertRowId, User user)
		{
			nLastInsertRowId = 0;
			List<SrvDataBase.ColumnValue> columns = new List<SrvDataBase.ColumnValue>();
			if (bUseId)
			{
				columns.Add(new SrvDataBase.ColumnValue("Id", obj.Id.ToString(), false));
			}
			columns.Add(new SrvDataBase.ColumnValue("RefSystem", obj.RefSystem.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("ZoneNumber", obj.ZoneNumber.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Description", obj.Description, true));
			columns.Add(new SrvDataBase.ColumnValue("Status", ((int)obj.Status).ToString(), false));

			if (bInsert)
			{
				return _srvDataBase.TableInsert("Zone", columns, out nLastInsertRowId) > 0;
			}
			else
			{
				return _srvDataBase.TableUpdate("Zone", columns, "Id=" + obj.Id.ToString()) > 0;
			}
		}

		internal bool DeleteZone(Zone obj, User user)
		{
			_srvDataBase.TableDelete("MapIcon", "TypeRef=" + ((int)MapTypeRef.Zone).ToString() + " AND refTo=" + obj.Id.ToString());
			// Devices in the zone are kept but lose their zone (RefZone 0) instead of being
			// deleted.
			_srvDataBase.ExecuteSQL("UPDATE Device SET RefZone=0 WHERE RefZone=" + obj.Id.ToString());
			_srvDataBase.TableDelete("Zone", "Id=" + obj.Id.ToString());
			return true;
		}

		#endregion

		#region Device Data

		internal bool InsertUpdateDevice(Device obj, bool bInsert, out long nLastInsertRowId, User user)
		{
			return InsertUpdateDevice(obj, bInsert, false, out nLastInsertRowId, user);
		}
		/// <summary>
		/// Device changes are only stored; the panel service is not told here.
		/// </summary>
		internal bool InsertUpdateDevice(Device obj, bool bInsert, bool bUseId, out long nLastInsertRowId, User user)
		{
			nLastInsertRowId = 0;
			List<SrvDataBase.ColumnValue> columns = new List<SrvDataBase.ColumnValue>();
			if (bUseId)
			{
				columns.Add(new SrvDataBase.ColumnValue("Id", obj.Id.ToString(), false));
			}
			columns.Add(new SrvDataBase.ColumnValue("RefPanel", obj.RefPanel.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("RefZone", obj.RefZone.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Loop", obj.Loop.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Address", obj.Address.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("DevType", ((int)obj.DevType).ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Description", obj.Description, true));
			columns.Add(new SrvDataBase.ColumnValue("Status", ((int)obj.Status).ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("CameraURL", obj.CameraURL, true));

			if (bInsert)
			{
				return _srvDataBase.TableInsert("Device", columns, out nLastInsertRowId) > 0;
			}
			else
			{
				return _srvDataBase.TableUpdate("Device", columns, "Id=" + obj.Id.ToString()) > 0;
			}
		}

		internal bool DeleteDevice(Device obj, User user)
		{
			_srvDataBase.TableDelete("MapIcon", "TypeRef=" + ((int)MapTypeRef.Device).ToString() + " AND RefTo=" + obj.Id.ToString());
			// Requiring RefPanel too means nothing is deleted when the passed device names another
			// panel.
			_srvDataBase.TableDelete("Device", "RefPanel=" + obj.RefPanel.ToString() + " AND Id=" + obj.Id.ToString());
			return true;
		}

		#endregion

		#region MapLocal Data

		internal bool InsertUpdateMapLocal(MapLocal obj, bool bInsert, out long nLastInsertRowId, User user)
		{
			return InsertUpdateMapLocal(obj, bInsert, false, out nLastInsertRowId, user);
		}
		/// <summary>
		/// IsDefault is stored as 1 or 0.
		/// </summary>
		internal bool InsertUpdateMapLocal(MapLocal obj, bool bInsert, bool bUseId, out long nLastInsertRowId, User user)
		{
			nLastInsertRowId = 0;
			List<SrvDataBase.ColumnValue> columns = new List<SrvDataBase.ColumnValue>();
			if (bUseId)
			{
				columns.Add(new SrvDataBase.ColumnValue("Id", obj.Id.ToString(), false));
			}
			columns.Add(new SrvDataBase.ColumnValue("MapName", obj.MapName, true));
			columns.Add(new SrvDataBase.ColumnValue("MapImage", obj.MapImage, true));
			columns.Add(new SrvDataBase.ColumnValue("IsDefault", (obj.IsDefault ? "1" : "0"), false));
			columns.Add(new SrvDataBase.ColumnValue("ParentMapId", obj.ParentMapId.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Scale", obj.Scale.ToString(), false));

			if (bInsert)
			{
				return _srvDataBase.TableInsert("MapLocal", columns, out nLastInsertRowId) > 0;
			}
			else
			{
				return _srvDataBase.TableUpdate("MapLocal", columns, "Id=" + obj.Id.ToString()) > 0;
			}
		}

		/// <summary>
		/// Deletes the image file only when this map is its only user; SqlText doubles any quotes
		/// in the name used in the filter. Icons placed on this map and icons that link to it go
		/// before the map row.
		/// </summary>
		internal bool DeleteMapLocal(MapLocal obj, User user)
		{
			// Check if image not used by other map, delete file...
			QueryMapLocal("MapImage='" + SqlText(obj.MapImage) + "'", out List<MapLocal> listMapLoc);
			if (listMapLoc.Count == 1)        // only this is using this image so delete it...
			{
				// Image names are file names inside the Maps folder.
				string sFilePath = _sBasePath + @"\Maps\" + obj.MapImage;
				if (File.Exists(sFilePath))
				{
					File.Delete(sFilePath);
				}
			}

			// Removes icons placed on this map; the next line removes icons elsewhere that link to
			// it.
			_srvDataBase.TableDelete("MapIcon", "RefMap=" + obj.Id.ToString());
			_srvDataBase.TableDelete("MapIcon", "TypeRef=" + ((int)MapTypeRef.Map).ToString() + " AND RefTo=" + obj.Id.ToString());
			_srvDataBase.TableDelete("MapLocal", "Id=" + obj.Id.ToString());
			return true;
		}

		#endregion

		#region MapIcon Data

		internal bool InsertUpdateMapIcon(MapIcon obj, bool bInsert, out long nLastInsertRowId, User user)
		{
			return InsertUpdateMapIcon(obj, bInsert, false, out nLastInsertRowId, user);
		}
		/// <summary>
		/// X, Y, Scale and LabelOptions are stored as integers.
		/// </summary>
		internal bool InsertUpdateMapIcon(MapIcon obj, bool bInsert, bool bUseId, out long nLastInsertRowId, User user)
		{
			nLastInsertRowId = 0;
			List<SrvDataBase.ColumnValue> columns = new List<SrvDataBase.ColumnValue>();
			if (bUseId)
			{
				columns.Add(new SrvDataBase.ColumnValue("Id", obj.Id.ToString(), false));
			}
			columns.Add(new SrvDataBase.ColumnValue("MapIconName", obj.MapIconName, true));
			columns.Add(new SrvDataBase.ColumnValue("RefMap", obj.RefMap.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("RefTo", obj.RefTo.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("TypeRef", ((int)obj.TypeRef).ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("X", obj.X.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Y", obj.Y.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Scale", obj.Scale.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("LabelOptions", obj.LabelOptions.ToString(), false));

			if (bInsert)
			{
				return _srvDataBase.TableInsert("MapIcon", columns, out nLastInsertRowId) > 0;
			}
			else
			{
				return _srvDataBase.TableUpdate("MapIcon", columns, "Id=" + obj.Id.ToString()) > 0;
			}
		}

		/// <summary>
		/// Deletes the icon row only; the object it points at is untouched.
		/// </summary>
		internal bool DeleteMapIcon(MapIcon obj, User user)
		{
			_srvDataBase.TableDelete("MapIcon", "Id=" + obj.Id.ToString());
			return true;
		}

		#endregion

		#region User Data

		internal bool InsertUpdateUser(User obj, bool bInsert, out long nLastInsertRowId, User user)
		{
			return InsertUpdateUser(obj, bInsert, false, out nLastInsertRowId, user);
		}
		/// <summary>
		/// Active is stored as 1 or 0; the Password value is written exactly as it arrives in obj.
		/// </summary>
		internal bool InsertUpdateUser(User obj, bool bInsert, bool bUseId, out long nLastInsertRowId, User user)
		{
			nLastInsertRowId = 0;
			List<SrvDataBase.ColumnValue> columns = new List<SrvDataBase.ColumnValue>();
			if (bUseId)
			{
				columns.Add(new SrvDataBase.ColumnValue("Id", obj.Id.ToString(), false));
			}
			columns.Add(new SrvDataBase.ColumnValue("AccessLevel", ((int)obj.AccessLevel).ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Name", obj.Name, true));
			columns.Add(new SrvDataBase.ColumnValue("Password", obj.Password, true));
			columns.Add(new SrvDataBase.ColumnValue("Active", (obj.Active ? "1" : "0"), false));
			columns.Add(new SrvDataBase.ColumnValue("Observations", obj.Observations, true));

			if (bInsert)
			{
				return _srvDataBase.TableInsert("User", columns, out nLastInsertRowId) > 0;
			}
			else
			{
				return _srvDataBase.TableUpdate("User", columns, "Id=" + obj.Id.ToString()) > 0;
			}
		}

		internal bool DeleteUser(User obj, User user)
		{
			_srvDataBase.TableDelete("User", "Id=" + obj.Id.ToString());
			return true;
		}

		#endregion

		#region Notification Data

		internal bool InsertUpdateNotification(Notification obj, bool bInsert, out long nLastInsertRowId, User user)
		{
			return InsertUpdateNotification(obj, bInsert, false, out nLastInsertRowId, user);
		}
		/// <summary>
		/// Rule flags are stored as 1 or 0, matching the "Alarm=1" and "Warning=1" filters in
		/// AddEventForNotification.
		/// </summary>
		internal bool InsertUpdateNotification(Notification obj, bool bInsert, bool bUseId, out long nLastInsertRowId, User user)
		{
			nLastInsertRowId = 0;
			List<SrvDataBase.ColumnValue> columns = new List<SrvDataBase.ColumnValue>();
			if (bUseId)
			{
				columns.Add(new SrvDataBase.ColumnValue("Id", obj.Id.ToString(), false));
			}
			columns.Add(new SrvDataBase.ColumnValue("Description", obj.Description, true));
			columns.Add(new SrvDataBase.ColumnValue("Disabled", (obj.Disabled ? "1" : "0"), false));
			columns.Add(new SrvDataBase.ColumnValue("Alarm", (obj.Alarm ? "1" : "0"), false));
			columns.Add(new SrvDataBase.ColumnValue("Warning", (obj.Warning ? "1" : "0"), false));
			columns.Add(new SrvDataBase.ColumnValue("RefSystem", obj.RefSystem.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("RefPanel", obj.RefPanel.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("RefZone", obj.RefZone.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("RefDevice", obj.RefDevice.ToString(), false));
			if (bInsert)
			{
				return _srvDataBase.TableInsert("Notification", columns, out nLastInsertRowId) > 0;
			}
			else
			{
				return _srvDataBase.TableUpdate("Notification", columns, "Id=" + obj.Id.ToString()) > 0;
			}
		}

		/// <summary>
		/// Targets are deleted before the rule they belong to.
		/// </summary>
		internal bool DeleteNotification(Notification obj, User user)
		{
			_srvDataBase.TableDelete("NotificationTarget", "RefNotification=" + obj.Id.ToString());
			_srvDataBase.TableDelete("Notification", "Id=" + obj.Id.ToString());
			return true;
		}

		#endregion

		#region NotificationTarget Data

		internal bool InsertUpdateNotificationTarget(NotificationTarget obj, bool bInsert, out long nLastInsertRowId, User user)
		{
			return InsertUpdateNotificationTarget(obj, bInsert, false, out nLastInsertRowId, user); ;
		}
		/// <summary>
		/// Type is stored as its integer value and read back the same way in
		/// QueryNotificationTarget.
		/// </summary>
		internal bool InsertUpdateNotificationTarget(NotificationTarget obj, bool bInsert, bool bUseId, out long nLastInsertRowId, User user)
		{
			nLastInsertRowId = 0;
			List<SrvDataBase.ColumnValue> columns = new List<SrvDataBase.ColumnValue>();
			if (bUseId)
			{
				columns.Add(new SrvDataBase.ColumnValue("Id", obj.Id.ToString(), false));
			}
			columns.Add(new SrvDataBase.ColumnValue("RefNotification", obj.RefNotification.ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Type", ((int)obj.Type).ToString(), false));
			columns.Add(new SrvDataBase.ColumnValue("Address", obj.Address, true));
			if (bInsert)
			{
				return _srvDataBase.TableInsert("NotificationTarget", columns, out nLastInsertRowId) > 0;
			}
			else
			{
				return _srvDataBase.TableUpdate("NotificationTarget", columns, "Id=" + obj.Id.ToString()) > 0;
			}
		}

		internal bool DeleteNotificationTarget(NotificationTarget obj, User user)
		{
			_srvDataBase.TableDelete("NotificationTarget", "Id=" + obj.Id.ToString());
			return true;
		}

		#endregion

		#region OTHER Data
		/// <summary>
		/// The panel service supplies the list, and each entry is replaced by the stored device
		/// with the same Id so callers get the full database fields. Exceptions are traced and
		/// reported as false.
		/// </summary>
		public bool GetDisabledDevices(ref List<Device> list)
		{
			try
			{
				_srvPanel.GetDisabledDevices(ref list);
				for (int u = 0; u < list.Count; u++)
				{
					// The result replaces the entry whenever the query runs, even when no row
					// matched.
					if (QueryDevice(list[u].Id, out Device sc))
					{
						list[u] = sc;
					}
				}
			}
			catch (Exception ex)
			{
				Trace.TraceError("SrvCore.GetDisabledDevices: Exception " + ex.Message);
				return false;
			}

			return true;
		}

		/// <summary>
		/// The panel service supplies the active events; names are added from the database, with
		/// caches for this call so each system, panel and zone is queried once. If a lookup query
		/// fails, that entry is left as the panel service returned it and the loop moves on.
		/// </summary>
		public bool GetActiveEvents(bool bAlarm, bool bFault, ref List<Event> list)
		{
			try
			{
				// Caches live for this call only, so each call sees the current database.
				Dictionary<long, QUANOMEXSystem> dicSystem = new Dictionary<long, QUANOMEXSystem>();
				Dictionary<long, Panel> dicPanel = new Dictionary<long, Panel>();
				Dictionary<long, Zone> dicZone = new Dictionary<long, Zone>();

				_srvPanel.GetActiveEvents(bAlarm, bFault, ref list);

				for (int u = 0; u < list.Count; u++)
				{
					Event evt = list[u];

					QUANOMEXSystem sys = new QUANOMEXSystem();
					if (evt.RefSystem > 0)
					{
						if (!dicSystem.TryGetValue(evt.RefSystem, out sys))
						{
							// continue skips the write-back at the end, so the entry keeps the
							// panel service's values.
							if (!QuerySystem(evt.RefSystem, out sys))
							{
								continue;
							}
							dicSystem[evt.RefSystem] = sys;
						}

						evt.System = sys.Description;
					}

					Panel panel = new Panel();
					if (evt.RefPanel > 0)
					{
						if (!dicPanel.TryGetValue(evt.RefPanel, out panel))
						{
							if (!QueryPanel(evt.RefPanel, out panel))
							{
								continue;
							}
							dicPanel[evt.RefPanel] = panel;
						}
						evt.Panel = panel.Description;
					}

					if (evt.RefDevice > 0)
					{
						// Get panel description...
						if (!QueryDevice(evt.RefDevice, out Device dev))
						{
							continue;
						}
						evt.Device = dev.Description;
						evt.RefZone = dev.RefZone;

						// The label uses the system and panel found above and is put before the
						// device description.
						evt.Device = GetDeviceAddressLabel(sys, panel.PanelNumber, dev) + " " + evt.Device;

						if (evt.RefZone > 0)
						{
							if (!dicZone.TryGetValue(evt.RefZone, out Zone zoneT))
							{
								if (!QueryZone(evt.RefZone, out zoneT))
								{
									continue;
								}
								dicZone[evt.RefZone] = zoneT;
							}
							evt.Zone = zoneT.Description;
						}
					}
					else if (evt.RefZone > 0)
					{
						if (!dicZone.TryGetValue(evt.RefZone, out Zone zoneT))
						{
							if (!QueryZone(evt.RefZone, out zoneT))
							{
								continue;
							}
							dicZone[evt.RefZone] = zoneT;
						}
						evt.Zone = zoneT.Description;
					}
					list[u] = evt;
				}
			}
			catch (Exception ex)
			{
				Trace.TraceError("SrvCore.GetActiveEvents: Exception " + ex.Message);
				return false;
			}
			return true;
		}

		#endregion

		#region Query methods

		#region Event table
		/// <summary>
		/// Reads one month table. sSqlFilter is raw SQL placed after WHERE. A null result table
		/// gives an empty list and true; a conversion error gives false, with the rows read so far
		/// left in the list.
		/// </summary>
		public bool QueryEvent(int nYear, int nMonth, string sSqlFilter, out List<Event> list)
		{
			list = new List<Event>();
			DataTable dtTable = null;

			string strSQL = "SELECT * FROM Event";
			if (sSqlFilter != null && sSqlFilter.Length > 0)
			{
				strSQL += " WHERE " + sSqlFilter;
			}
			// The year and month select the table, the same way as in InsertUpdateEvent.
			_srvDataBase.ExecuteMonthDataSQL(nYear, nMonth, strSQL, out dtTable);
			if (dtTable == null)
			{
				return true;
			}
			try
			{
				foreach (DataRow row in dtTable.Rows)
				{
					Event evt = new Event();
					evt.Id = Convert.ToInt64(row["Id"]);
					evt.DateTime = !row.IsNull("DateTime") ? Convert.ToDateTime(row["DateTime"]) : new DateTime();
					evt.Description = row.IsNull("Description") ? "" : row["Description"].ToString();
					evt.Details = row.IsNull("Details") ? "" : row["Details"].ToString();
					evt.Type = (EventType)(row.IsNull("Type") ? 0 : Convert.ToInt32(row["Type"]));

					evt.RefSystem = row.IsNull("RefSystem") ? 0 : Convert.ToInt64(row["RefSystem"]);
					evt.System = row["System"].ToString();

					evt.RefPanel = row.IsNull("RefPanel") ? 0 : Convert.ToInt64(row["RefPanel"]);
					evt.Panel = row["Panel"].ToString();

					evt.RefZone = row.IsNull("RefZone") ? 0 : Convert.ToInt64(row["RefZone"]);
					evt.Zone = row.IsNull("Zone") ? "" : row["Zone"].ToString();

					evt.RefDevice = row.IsNull("RefDevice") ? 0 : Convert.ToInt64(row["RefDevice"]);
					evt.Device = row.IsNull("Device") ? "" : row["Device"].ToString();

					list.Add(evt);
				}
			}
			catch (Exception e)
			{
				Trace.TraceError("SrvCore.QueryEvent: Exception " + e.Message);
				return false;
			}

			return true;
		}
		#endregion

		#region Device table
		/// <summary>
		/// Returns a default device with Id 0 when nothing matches. The bool only says whether the
		/// query ran, so callers test Id or another field to see whether the row exists.
		/// </summary>
		public bool QueryDevice(long nId, out Device obj)
		{
			obj = new Device();
			obj.Id = 0;

			bool bRet = QueryDevice("Id=" + nId.ToString(), out List<Device> list);
			if (list.Count > 0)
			{
				obj = list[0];
			}

			return bRet;
		}

		/// <summary>
		/// Finds a device by panel and address; only the first match is returned.
		/// </summary>
		public bool QueryDevice(long nPanelId, int nDevicePanelAddress, out Device obj)
		{
			obj = new Device();
			obj.Id = 0;

			bool bRet = QueryDevice("RefPanel=" + nPanelId.ToString() + " AND Address=" + nDevicePanelAddress.ToString(), out List<Device> list);
			if (list.Count > 0)
			{
				obj = list[0];
			}

			return bRet;
		}

		/// <summary>
		/// sSqlFilter is raw SQL placed after WHERE. Some callers append "AND Id=Id ORDER BY …" to
		/// get sorted rows, because there is no separate sort parameter.
		/// </summary>
		public bool QueryDevice(string sSqlFilter, out List<Device> list)
		{
			list = new List<Device>();
			DataTable dtTable = null;

			string strSQL = "SELECT * FROM Device";
			if (sSqlFilter != null && sSqlFilter.Length > 0)
			{
				strSQL += " WHERE " + sSqlFilter;
			}
			_srvDataBase.ExecuteSQL(strSQL, out dtTable);
			if (dtTable == null)
			{
				return true;
			}
			try
			{
				foreach (DataRow row in dtTable.Rows)
				{
					Device obj = new Device();
					obj.Id = Convert.ToInt64(row["Id"]);
					obj.RefPanel = row.IsNull("RefPanel") ? 0 : Convert.ToInt64(row["RefPanel"]);
					obj.RefZone = row.IsNull("RefZone") ? 0 : Convert.ToInt64(row["RefZone"]);
					obj.Loop = row.IsNull("Loop") ? 0 : Convert.ToInt32(row["Loop"]);
					obj.Address = row.IsNull("Address") ? 0 : Convert.ToInt32(row["Address"]);
					obj.Description = row.IsNull("Description") ? "" : row["Description"].ToString();
					obj.Status = (DeviceStatus)(row.IsNull("Status") ? 0 : Convert.ToInt32(row["Status"]));
					obj.DevType = (DeviceType)(row.IsNull("DevType") ? 0 : Convert.ToInt32(row["DevType"]));
					obj.CameraURL = row.IsNull("CameraURL") ? "" : row["CameraURL"].ToString();

					list.Add(obj);
				}
			}
			catch (Exception e)
			{
				Trace.TraceError("SrvCore.QueryDevice: Exception " + e.Message);
				return false;
			}

			return true;
		}
		#endregion

		#region Zone table
		public bool QueryZone(long nId, out Zone obj)
		{
			obj = new Zone();
			obj.Id = 0;

			bool bRet = QueryZone("Id=" + nId.ToString(), out List<Zone> list);
			if (list.Count > 0)
			{
				obj = list[0];
			}

			return bRet;
		}
		public bool QueryZone(string sSqlFilter, out List<Zone> list)
		{
			list = new List<Zone>();
			DataTable dtTable = null;

			string strSQL = "SELECT * FROM Zone";
			if (sSqlFilter != null && sSqlFilter.Length > 0)
			{
				strSQL += " WHERE " + sSqlFilter;
			}
			_srvDataBase.ExecuteSQL(strSQL, out dtTable);
			if (dtTable == null)
			{
				return true;
			}
			try
			{
				foreach (DataRow row in dtTable.Rows)
				{
					Zone obj = new Zone();
					obj.Id = Convert.ToInt64(row["Id"]);
					obj.RefSystem = row.IsNull("RefSystem") ? 0 : Convert.ToInt64(row["RefSystem"]);
					obj.ZoneNumber = row.IsNull("ZoneNumber") ? 0 : Convert.ToInt32(row["ZoneNumber"]);
					obj.Description = row.IsNull("Description") ? "" : row["Description"].ToString();
					obj.Status = (DeviceStatus)(row.IsNull("Status") ? 0 : Convert.ToInt32(row["Status"]));

					list.Add(obj);
				}
			}
			catch (Exception e)
			{
				Trace.TraceError("SrvCore.QueryZone: Exception " + e.Message);
				return false;
			}

			return true;
		}
		#endregion

		#region Panel table
		public bool QueryPanel(long nId, out Panel obj)
		{
			obj = new Panel();
			obj.Id = 0;

			bool bRet = QueryPanel("Id=" + nId.ToString(), out List<Panel> list);
			if (list.Count > 0)
			{
				obj = list[0];
			}

			return bRet;
		}

		public bool QueryPanel(string sSqlFilter, out List<Panel> list)
		{
			list = new List<Panel>();
			DataTable dtTable = null;

			string strSQL = "SELECT * FROM Panel";
			if (sSqlFilter != null && sSqlFilter.Length > 0)
			{
				strSQL += " WHERE " + sSqlFilter;
			}
			_srvDataBase.ExecuteSQL(strSQL, out dtTable);
			if (dtTable == null)
			{
				return true;
			}
			try
			{
				foreach (DataRow row in dtTable.Rows)
				{
					Panel obj = new Panel();
					obj.Id = Convert.ToInt64(row["Id"]);
					obj.RefSystem = row.IsNull("RefSystem") ? 0 : Convert.ToInt64(row["RefSystem"]);
					obj.PanelNumber = row.IsNull("PanelNumber") ? 0 : Convert.ToInt32(row["PanelNumber"]);
					obj.PanType = (PanelType)(row.IsNull("PanelType") ? 0 : Convert.ToInt32(row["PanelType"]));
					obj.Description = row.IsNull("Description") ? "" : row["Description"].ToString();
					obj.Status = (PanelStatus)(row.IsNull("Status") ? 0 : Convert.ToInt32(row["Status"]));
					// AddressableDevices is always true when read back, whatever the column holds.
					obj.AddressableDevices = true;

					list.Add(obj);
				}
			}
			catch (Exception e)
			{
				Trace.TraceError("SrvCore.QueryPanel: Exception " + e.Message);
				return false;
			}

			return true;
		}
		#endregion

		#region System table
		public bool QuerySystem(long nId, out QUANOMEXSystem obj)
		{
			obj = new QUANOMEXSystem();
			obj.Id = 0;

			bool bRet = QuerySystem("Id=" + nId.ToString(), out List<QUANOMEXSystem> list);
			if (list.Count > 0)
			{
				obj = list[0];
			}

			return bRet;
		}
		/// <summary>
		/// Same pattern as the other list queries: null table gives an empty list and true.
		/// </summary>
		public bool QuerySystem(string sSqlFilter, out List<QUANOMEXSystem> list)
		{
			list = new List<QUANOMEXSystem>();
			DataTable dtTable = null;

			string strSQL = "SELECT * FROM System";
			if (sSqlFilter != null && sSqlFilter.Length > 0)
			{
				strSQL += " WHERE " + sSqlFilter;
			}
			_srvDataBase.ExecuteSQL(strSQL, out dtTable);
			if (dtTable == null)
			{
				return true;
			}
			try
			{
				foreach (DataRow row in dtTable.Rows)
				{
					QUANOMEXSystem obj = new QUANOMEXSystem();
					obj.Id = Convert.ToInt64(row["Id"]);
					obj.SystemNumber = row.IsNull("SystemNumber") ? 0 : Convert.ToInt32(row["SystemNumber"]);
					obj.CommType = (SystemComType)(row.IsNull("CommType") ? 0 : Convert.ToInt32(row["CommType"]));
					obj.IPAddress = row.IsNull("IPAddress") ? "" : row["IPAddress"].ToString();
					// A null Port defaults to 10001; the other numeric nulls default to 0.
					obj.Port = row.IsNull("Port") ? 10001 : Convert.ToInt32(row["Port"]);
					obj.SerialCommsParam = row.IsNull("SerialCommsParam") ? "" : row["SerialCommsParam"].ToString();
					obj.CommTimeOut = row.IsNull("CommTimeOut") ? 0 : Convert.ToInt32(row["CommTimeOut"]);
					obj.CommRetries = row.IsNull("CommRetries") ? 0 : Convert.ToInt32(row["CommRetries"]);
					obj.Description = row.IsNull("Description") ? "" : row["Description"].ToString();
					obj.LoopPresentation = row.IsNull("LoopPresentation") ? 0 : Convert.ToInt32(row["LoopPresentation"]);
					obj.LoopsPerPanel = row.IsNull("LoopsPerPanel") ? 0 : Convert.ToInt32(row["LoopsPerPanel"]);

					list.Add(obj);
				}
			}
			catch (Exception e)
			{
				Trace.TraceError("SrvCore.QuerySystem: Exception " + e.Message);
				return false;
			}

			return true;
		}
		#endregion

		#region MapLocal table
		public bool QueryMapLocal(long nId, out MapLocal obj)
		{
			obj = new MapLocal();
			obj.Id = 0;

			bool bRet = QueryMapLocal("Id=" + nId.ToString(), out List<MapLocal> list);
			if (list.Count > 0)
			{
				obj = list[0];
			}

			return bRet;
		}

		public bool QueryMapLocal(string sSqlFilter, out List<MapLocal> list)
		{
			list = new List<MapLocal>();
			DataTable dtTable = null;

			string strSQL = "SELECT * FROM MapLocal";
			if (sSqlFilter != null && sSqlFilter.Length > 0)
			{
				strSQL += " WHERE " + sSqlFilter;
			}
			_srvDataBase.ExecuteSQL(strSQL, out dtTable);
			if (dtTable == null)
			{
				return true;
			}
			try
			{
				foreach (DataRow row in dtTable.Rows)
				{
					MapLocal obj = new MapLocal();
					obj.Id = Convert.ToInt64(row["Id"]);
					obj.MapName = row.IsNull("MapName") ? "" : row["MapName"].ToString();
					obj.MapImage = row.IsNull("MapImage") ? "" : row["MapImage"].ToString();
					// Convert.ToBoolean accepts the stored 1 or 0 integers.
					obj.IsDefault = !row.IsNull("IsDefault") ? Convert.ToBoolean(row["IsDefault"]) : false;
					obj.ParentMapId = Convert.ToInt64(row["ParentMapId"]);
					obj.Scale = row.IsNull("Scale") ? 100 : Convert.ToInt32(row["Scale"]);
					list.Add(obj);
				}
			}
			catch (Exception e)
			{
				Trace.TraceError("SrvCore.QueryMapLocal: Exception " + e.Message);
				return false;
			}

			return true;
		}
		#endregion

		#region MapIcon table
		public bool QueryMapIcon(long nId, out MapIcon obj)
		{
			obj = new MapIcon();
			obj.Id = 0;

			bool bRet = QueryMapIcon("Id=" + nId.ToString(), out List<MapIcon> list);
			if (list.Count > 0)
			{
				obj = list[0];
			}

			return bRet;
		}

		/// <summary>
		/// Returns false for a null result table, unlike most list queries here; BackupSystem then
		/// stops with -106.
		/// </summary>
		public bool QueryMapIcon(string sSqlFilter, out List<MapIcon> list)
		{
			list = new List<MapIcon>();
			DataTable dtTable = null;

			string strSQL = "SELECT * FROM MapIcon";
			if (sSqlFilter != null && sSqlFilter.Length > 0)
			{
				strSQL += " WHERE " + sSqlFilter;
			}
			_srvDataBase.ExecuteSQL(strSQL, out dtTable);
			if (dtTable == null)
			{
				// Null table counts as failure here.
				return false;
			}
			try
			{
				foreach (DataRow row in dtTable.Rows)
				{
					MapIcon obj = new MapIcon();
					obj.Id = Convert.ToInt64(row["Id"]);
					obj.MapIconName = row.IsNull("MapIconName") ? "" : row["MapIconName"].ToString();
					// Null checks use refMap and refTo while values are read as RefMap and RefTo.
					// DataRow column lookup falls back to case-insensitive matching, so both name
					// the same column.
					obj.RefMap = row.IsNull("refMap") ? 0 : Convert.ToInt64(row["RefMap"]);
					obj.RefTo = row.IsNull("refTo") ? 0 : Convert.ToInt64(row["RefTo"]);
					obj.TypeRef = (MapTypeRef)(row.IsNull("TypeRef") ? 0 : Convert.ToInt32(row["TypeRef"]));
					obj.X = row.IsNull("X") ? 0 : Convert.ToInt32(row["X"]);
					obj.Y = row.IsNull("Y") ? 0 : Convert.ToInt32(row["Y"]);
					obj.Scale = row.IsNull("Scale") ? 100 : Convert.ToInt32(row["Scale"]);
					// A null Scale defaults to 100 and a null LabelOptions to 1.
					obj.LabelOptions = row.IsNull("LabelOptions") ? 1 : Convert.ToInt32(row["LabelOptions"]);
					list.Add(obj);
				}
			}
			catch (Exception e)
			{
				Trace.TraceError("SrvCore.QueryMapIcon: Exception " + e.Message);
				return false;
			}

			return true;
		}
		#endregion

		#region User table
		/// <summary>
		/// Same not-found rule as the other by-Id queries: a default user with Id 0.
		/// </summary>
		public bool QueryUser(long nId, out User obj)
		{
			obj = new User();
			obj.Id = 0;

			bool bRet = QueryUser("Id=" + nId.ToString(), out List<User> list);
			if (list.Count > 0)
			{
				obj = list[0];
			}

			return bRet;
		}

		public bool QueryUser(string sSqlFilter, out List<User> list)
		{
			list = new List<User>();
			DataTable dtTable = null;

			string strSQL = "SELECT * FROM User";
			if (sSqlFilter != null && sSqlFilter.Length > 0)
			{
				strSQL += " WHERE " + sSqlFilter;
			}
			_srvDataBase.ExecuteSQL(strSQL, out dtTable);
			if (dtTable == null)
			{
				// Like QueryMapIcon, a null table counts as failure, which makes BackupSystem
				// return -101.
				return false;
			}
			try
			{
				foreach (DataRow row in dtTable.Rows)
				{
					User obj = new User();
					obj.Id = Convert.ToInt64(row["Id"]);
					obj.AccessLevel = (UserAccessLevel)(row.IsNull("AccessLevel") ? 0 : Convert.ToInt32(row["AccessLevel"]));
					obj.Name = row.IsNull("Name") ? "" : row["Name"].ToString();
					obj.Password = row.IsNull("Password") ? "" : row["Password"].ToString();
					obj.Active = !row.IsNull("Active") ? Convert.ToBoolean(row["Active"]) : false;
					obj.Observations = row.IsNull("Observations") ? "" : row["Observations"].ToString();
					list.Add(obj);
				}
			}
			catch (Exception e)
			{
				Trace.TraceError("SrvCore.QueryUser: Exception " + e.Message);
				return false;
			}

			return true;
		}
		#endregion

		#region Authorized Client Table
		/// <summary>
		/// The query itself runs inside the try, so database exceptions also give false. A null
		/// LastAccess becomes DateTime.MinValue.
		/// </summary>
		internal bool QueryAuthorizedClient(string sSqlFilter, out List<AuthorizedClient> list)
		{
			list = new List<AuthorizedClient>();
			try
			{
				DataTable dtTable = null;
				string strSQL = "SELECT * FROM AuthClient";
				if (sSqlFilter != null && sSqlFilter.Length > 0)
				{
					strSQL += " WHERE " + sSqlFilter;
				}
				_srvDataBase.ExecuteSQL(strSQL, out dtTable);
				if (dtTable == null)
				{
					return true;
				}
				foreach (DataRow row in dtTable.Rows)
				{
					AuthorizedClient obj = new AuthorizedClient();
					obj.Id = Convert.ToInt64(row["Id"]);
					obj.UUID = row.IsNull("UUID") ? "" : row["UUID"].ToString();
					// The null check is needed because Convert.ToDateTime throws on DBNull.
					obj.LastAccess = row.IsNull("LastAccess") ? DateTime.MinValue : Convert.ToDateTime(row["LastAccess"]);
					list.Add(obj);
				}
			}
			catch (Exception e)
			{
				Trace.TraceError("SrvCore.QueryEvent: Exception " + e.Message);
				return false;
			}

			return true;
		}
		#endregion

		#region Notification Table
		/// <summary>
		/// Used with "Alarm=1" or "Warning=1" by AddEventForNotification, with "Id=…" by
		/// SendNotification and with an empty filter by BackupSystem.
		/// </summary>
		public bool QueryNotification(string sSqlFilter, out List<Notification> list)
		{
			list = new List<Notification>();
			DataTable dtTable = null;

			string strSQL = "SELECT * FROM Notification";
			if (sSqlFilter != null && sSqlFilter.Length > 0)
			{
				strSQL += " WHERE " + sSqlFilter;
			}
			_srvDataBase.ExecuteSQL(strSQL, out dtTable);
			if (dtTable == null)
			{
				return true;
			}
			try
			{
				foreach (DataRow row in dtTable.Rows)
				{
					Notification obj = new Notification();
					obj.Id = Convert.ToInt64(row["Id"]);
					obj.Description = row.IsNull("Description") ? "" : row["Description"].ToString();
					obj.Disabled = !row.IsNull("Disabled") ? Convert.ToBoolean(row["Disabled"]) : false;
					obj.Alarm = !row.IsNull("Alarm") ? Convert.ToBoolean(row["Alarm"]) : false;
					obj.Warning = !row.IsNull("Warning") ? Convert.ToBoolean(row["Warning"]) : false;
					obj.RefSystem = row.IsNull("RefSystem") ? 0 : Convert.ToInt64(row["RefSystem"]);
					obj.RefPanel = row.IsNull("RefPanel") ? 0 : Convert.ToInt64(row["RefPanel"]);
					obj.RefZone = row.IsNull("RefZone") ? 0 : Convert.ToInt64(row["RefZone"]);
					obj.RefDevice = row.IsNull("RefDevice") ? 0 : Convert.ToInt64(row["RefDevice"]);
					list.Add(obj);
				}
			}
			catch (Exception e)
			{
				Trace.TraceError("SrvCore.QueryNotification: Exception " + e.Message);
				return false;
			}

			return true;
		}
		#endregion

		#region NotificationTarget Table
		/// <summary>
		/// SendNotification loads a rule's targets with "RefNotification=…".
		/// </summary>
		public bool QueryNotificationTarget(string sSqlFilter, out List<NotificationTarget> list)
		{
			list = new List<NotificationTarget>();
			DataTable dtTable = null;

			string strSQL = "SELECT * FROM NotificationTarget";
			if (sSqlFilter != null && sSqlFilter.Length > 0)
			{
				strSQL += " WHERE " + sSqlFilter;
			}
			_srvDataBase.ExecuteSQL(strSQL, out dtTable);
			if (dtTable == null)
			{
				return true;
			}
			try
			{
				foreach (DataRow row in dtTable.Rows)
				{
					NotificationTarget obj = new NotificationTarget();
					obj.Id = Convert.ToInt64(row["Id"]);
					obj.RefNotification = row.IsNull("RefNotification") ? 0 : Convert.ToInt64(row["RefNotification"]);
					obj.Type = (TargetType)(row.IsNull("Type") ? 0 : Convert.ToInt32(row["Type"]));
					obj.Address = row.IsNull("Address") ? "" : row["Address"].ToString();
					list.Add(obj);
				}
			}
			catch (Exception e)
			{
				Trace.TraceError("SrvCore.QueryNotificationTarget: Exception " + e.Message);
				return false;
			}

			return true;
		}
		#endregion

		#region Variable Table
		/// <summary>
		/// An empty filter lists all variables for BackupSystem.
		/// </summary>
		public bool QueryVariable(string sSqlFilter, out List<Variable> list)
		{
			list = new List<Variable>();
			DataTable dtTable = null;

			string strSQL = "SELECT * FROM Variable";
			if (sSqlFilter != null && sSqlFilter.Length > 0)
			{
				strSQL += " WHERE " + sSqlFilter;
			}
			_srvDataBase.ExecuteSQL(strSQL, out dtTable);
			if (dtTable == null)
			{
				return true;
			}
			try
			{
				foreach (DataRow row in dtTable.Rows)
				{
					Variable obj = new Variable();
					obj.Id = Convert.ToInt64(row["Id"]);
					obj.Var = row.IsNull("Var") ? "" : row["Var"].ToString();
					obj.Value = row.IsNull("Value") ? "" : row["Value"].ToString();
					list.Add(obj);
				}
			}
			catch (Exception e)
			{
				Trace.TraceError("SrvCore.QueryVariable: Exception " + e.Message);
				return false;
			}

			return true;
		}
		#endregion

		#endregion

		internal bool DeleteAuthorizedClient(AuthorizedClient obj, User user)
		{
			_srvDataBase.TableDelete("AuthClient", "Id=" + obj.Id.ToString());
			return true;
		}

		/// <summary>
		/// Success is judged by the new row Id being positive, not by a row count.
		/// </summary>
		internal bool InsertAuthorizedClient(AuthorizedClient obj)
		{
			long lr;

			List<SrvDataBase.ColumnValue> columns = new List<SrvDataBase.ColumnValue>();
			columns.Add(new SrvDataBase.ColumnValue("UUID", obj.UUID, true));
			columns.Add(new SrvDataBase.ColumnValue("LastAccess", obj.LastAccess.ToString("yyyy-MM-dd HH:mm:ss"), true));

			_srvDataBase.TableInsert("AuthClient", columns, out lr);
			return lr > 0;
		}

		/// <summary>
		/// The row is found by obj.Id; UUID and LastAccess are both rewritten.
		/// </summary>
		internal bool UpdateAuthorizedClient(AuthorizedClient obj)
		{
			// Convert to database...
			List<SrvDataBase.ColumnValue> columns = new List<SrvDataBase.ColumnValue>();
			columns.Add(new SrvDataBase.ColumnValue("UUID", obj.UUID, true));
			columns.Add(new SrvDataBase.ColumnValue("LastAccess", obj.LastAccess.ToString("yyyy-MM-dd HH:mm:ss"), true));

			return _srvDataBase.TableUpdate("AuthClient", columns, "Id=" + obj.Id.ToString()) > 0;
		}

		#endregion

		#region auxiliar...
		/// <summary>
		/// Builds "panel:loop:address" with the loop as two digits and the address as three. When
		/// LoopPresentation is 1, loops are numbered across panels. Example: panel 3, loop 2,
		/// address 5, LoopsPerPanel 4 gives (3-1)*4+2 = 10, so "3:10:005"; with any other
		/// LoopPresentation it is "3:02:005".
		/// </summary>
		internal static string GetDeviceAddressLabel(QUANOMEXSystem sys, int nPanelNumber, Device sd)
		{
			int nDevLoop = sd.Loop;
			if (sys.LoopPresentation == 1)
			{
				if (sys.LoopsPerPanel == 0)
				{
					// A LoopsPerPanel of 0 counts as 4 in this computation.
					sys.LoopsPerPanel = 4;
				}
				nDevLoop = ((nPanelNumber - 1) * sys.LoopsPerPanel) + sd.Loop;
			}
			// Wider numbers are not cut, so loop 120 prints as "120".
			return nPanelNumber.ToString("0") + ":" + nDevLoop.ToString("00") + ":" + sd.Address.ToString("000");
		}

		/// <summary>
		/// True only when sPath, once resolved, lies strictly inside sFolder. Example: with folder
		/// C:\App\Backup, "C:\App\Backup\x.bak" passes, while "C:\App\Backup\..\x.bak" resolves to
		/// C:\App\x.bak and fails, and so do "C:\App\BackupX\f" and the folder itself. Paths that
		/// cannot be resolved give false.
		/// </summary>
		internal static bool IsPathInFolder(string sFolder, string sPath)
		{
			try
			{
				// Adding exactly one trailing separator stops a sibling folder with a longer name
				// from matching by prefix.
				string sFullFolder = Path.GetFullPath(sFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				string sFullPath = Path.GetFullPath(sPath);
				// The length test rejects the folder itself; comparison ignores case, as Windows
				// paths do.
				return sFullPath.Length > sFullFolder.Length && sFullPath.StartsWith(sFullFolder, StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Doubles single quotes so the value can sit inside '…' in a SQL literal, for example it's
		/// becomes it''s; null becomes an empty string.
		/// </summary>
		private static string SqlText(string sValue)
		{
			return sValue == null ? "" : sValue.Replace("'", "''");
		}

		/// <summary>
		/// A missing variable gives an empty string and true; false only on an exception. Many
		/// callers ignore the result and test the value's length.
		/// </summary>
		internal bool GetVariable(string sVar, out string sValue)
		{
			sValue = "";
			try
			{
				DataTable dtTable = null;
				string strSQL = "SELECT Value FROM Variable WHERE Var='" + SqlText(sVar) + "'";
				_srvDataBase.ExecuteSQL(strSQL, out dtTable);
				if (dtTable == null || dtTable.Rows.Count == 0)
				{
					return true;
				}

				sValue = dtTable.Rows[0][0].ToString();
			}
			catch (Exception e)
			{
				Trace.TraceError("SrvCore.GetVariable: Exception " + e.Message);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Updates the row with this name if one exists, otherwise inserts one. Returns true when a
		/// row was written; exceptions are traced and give false.
		/// </summary>
		internal bool SetVariable(string sVar, string sValue)
		{
			try
			{

				long lId = 0;
				DataTable dtTable = null;
				string strSQL = "SELECT Id FROM Variable WHERE Var='" + SqlText(sVar) + "'";
				_srvDataBase.ExecuteSQL(strSQL, out dtTable);
				if (dtTable != null && dtTable.Rows.Count > 0)
				{
					lId = Convert.ToInt64(dtTable.Rows[0]["Id"]);
				}

				List<SrvDataBase.ColumnValue> columns = new List<SrvDataBase.ColumnValue>();
				columns.Add(new SrvDataBase.ColumnValue("Var", sVar, true));
				columns.Add(new SrvDataBase.ColumnValue("Value", sValue, true));

				// An Id of 0 means no row was found, so a new one is inserted.
				if (lId > 0)
				{
					return _srvDataBase.TableUpdate("Variable", columns, "Id=" + lId.ToString()) > 0;
				}
				else
				{
					long lr = 0;
					_srvDataBase.TableInsert("Variable", columns, out lr);
					return lr > 0;
				}
			}
			catch (Exception e)
			{
				Trace.TraceError("SrvCore.GetVariable: Exception " + e.Message);
				return false;
			}
		}

		/// <summary>
		/// Deletes by name; a name with no row deletes nothing and still returns true.
		/// </summary>
		internal bool DeleteVariable(string sVar)
		{
			_srvDataBase.TableDelete("Variable", "Var='" + SqlText(sVar) + "'");
			return true;
		}
		#endregion

		#region MQTT...
		/// <summary>
		/// Replaces the MQTT client when the properties change. The old client is stopped first; a
		/// new one is created only when the properties are enabled with an address and a nonzero
		/// port. _bMQTT turns true only once the new client is started and its events are wired.
		/// </summary>
		public void SetMQTTClient(MqttProperties prop)
		{
            // Equal JSON of the old and new properties means nothing changed, so saving the same
            // settings keeps the existing connection instead of reconnecting.
            if (JsonConvert.SerializeObject(_mqttProp) == JsonConvert.SerializeObject(prop))
            {
                return;
            }

            // Cleared before the old client goes away, so producers stop queueing while there is
            // no usable client.
            _bMQTT = false;

			if (_mqtt != null)
			{
				_mqtt.Stop();
				_mqtt = null;
			}

			// Stored even when the new properties disable MQTT, so the next call compares against
			// them.
			_mqttProp = prop;
			if (prop.Enabled == false || prop.Address == null || prop.Address.Length == 0 || prop.Port == 0)
			{
				return;
			}

			_mqtt = new MQTTClient();
			_mqtt.SetConnectionProperties(prop.Address, prop.Port, prop.UseTLS);
			string sDPasswd = Crypto.DecryptingString(prop.Password);
			// Credentials are used only when a user and password are present and the decrypted
			// password is not empty; otherwise the client connects with empty credentials.
			if (prop.User != null && prop.Password != null && sDPasswd.Length > 0)
			{
				_mqtt.SetUserCredentials(prop.User, sDPasswd);
			}
			else
			{
				_mqtt.SetUserCredentials(string.Empty, string.Empty);
			}
			_mqtt.Start();
			// Connection events are wired after Start; the connect handler queues the full state.
			_mqtt.OnConnectedEvent += new MQTTClient.OnConnected_Delegate(MQTTOnConnectedEvent);
			_mqtt.OnDisconnectedEvent += new MQTTClient.OnDisconnected_Delegate(MQTTOnDisconnectedEvent);
			_mqtt.OnEventEvent += new MQTTClient.OnEvent_Delegate(MQTTOnEventEvent);
			// Set last, after the client is fully configured.
			_bMQTT = true;
		}

		private void MQTTOnEventEvent(bool bError, string sMessage, string sCallbackParam)
		{
			Trace.WriteLine(string.Format("MQTT event: {0}", sMessage));
		}

		private void MQTTOnDisconnectedEvent(string sCallbackParam)
		{
			Trace.WriteLine("MQTT disconnected");
		}

		/// <summary>
		/// On every connect or reconnect, the retained configuration and a full status snapshot are
		/// queued, so the broker gets the current state again.
		/// </summary>
		private void MQTTOnConnectedEvent(string sCallbackParam)
		{
			Trace.WriteLine("MQTT connected");
			NotifyConfig();
			NotifyOverallStatus(0);
		}

		/// <summary>
		/// Queues a Log message for a newly inserted event with the same name text as the
		/// notifications. Example payload: {"dateTime": "…Z", "message": "System: S1, Panel: P2,
		/// …", "eventType": 3}.
		/// </summary>
		private void PublishMQTTEvent(Event evt)
		{
			string sTopic = "Log";

			string sLog = "";
			if (evt.RefSystem > 0)
			{
				sLog = sLog + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_System + ": " + evt.System + ", ";
			}

			if (evt.RefPanel > 0)
			{
				sLog = sLog + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_Panel + ": " + evt.Panel + ", ";
			}

			if (evt.RefZone > 0)
			{
				sLog = sLog + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_Zone + ": " + evt.Zone + ", ";
			}

			if (evt.RefDevice > 0)
			{
				sLog = sLog + Vallator.QUANOMEX.OWLSrv.Properties.Resources.SrvGen_Device + ": " + evt.Device + ", ";
			}

			sLog += GetSrvResource(evt.Details);

			string sMsg = "{\n";
			// Uses the current UTC time, not the event's DateTime. JsonConvert.ToString quotes and
			// escapes the log text.
			sMsg += string.Format("\"dateTime\": \"{0}\",\n", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
			sMsg += string.Format("\"message\": {0},\n", JsonConvert.ToString(sLog));
			sMsg += string.Format("\"eventType\": {0}\n", (int)evt.Type);
			sMsg += "}";

			var msg = new MQTTMessage();
			msg.Topic = sTopic;
			msg.Message = sMsg;
			lock (_listMQTTMessages)
			{
				_listMQTTMessages.Add(msg);
			}
		}

		/// <summary>
		/// Builds the retained Config message as hand-written JSON: systems, each with its zones
		/// and with panels that list their devices. Panels the panel service reports as
		/// soft-disabled are left out. Nothing is queued when MQTT is off or the system query
		/// fails.
		/// </summary>
		private void NotifyConfig()
		{
			if (!_bMQTT)
			{
				return;
			}

			if (!QuerySystem("", out List<QUANOMEXSystem> listSys))
			{
				return;
			}

			// Commas are placed between elements with the bFirst… flags, because the text is built
			// by hand rather than serialized.
			string sMsg = "{\n";

			sMsg += string.Format("\"dateTime\": \"{0}\",\n", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
			sMsg += string.Format("\"version\": \"{0}\",\n", "1.0.0.1");

			sMsg += string.Format("\"systems\": [\n");
			// Reset for each array, so the first element in it gets no leading comma.
			bool bFirstSys = true;
			foreach (QUANOMEXSystem ccSys in listSys)
			{
				if (!bFirstSys)
				{
					sMsg += ",";
				}
				else
				{
					bFirstSys = false;
				}
				sMsg += "{\n";
				sMsg += string.Format("\"id\": {0},\n", ccSys.Id);
				sMsg += string.Format("\"description\": {0},\n", JsonConvert.ToString(ccSys.Description));
				sMsg += string.Format("\"ipAddress\": \"{0}\",\n", ccSys.IPAddress);
				sMsg += string.Format("\"port\": {0},\n", ccSys.Port);
				sMsg += string.Format("\"loopsPerPanel\": {0},\n", ccSys.LoopsPerPanel);
				sMsg += string.Format("\"zones\": [\n");
				bool bFirstZone = true;

				// "Id=Id ORDER BY Description" puts the sort order into the WHERE slot of
				// QueryZone; Id=Id holds for every row.
				if (QueryZone("RefSystem=" + ccSys.Id + " AND Id=Id ORDER BY Description", out List<Zone> listZone))
				{
					foreach (Zone ccZone in listZone)
					{
						if (!bFirstZone)
						{
							sMsg += ",";
						}
						else
						{
							bFirstZone = false;
						}
						sMsg += "{\n";
						sMsg += string.Format("\"id\": {0},\n", ccZone.Id);
						sMsg += string.Format("\"description\": {0},\n", JsonConvert.ToString(ccZone.Description));
						sMsg += string.Format("\"zoneNumber\": {0}\n", ccZone.ZoneNumber);
						sMsg += "}\n";
					}

					sMsg += "],\n";
					sMsg += string.Format("\"panels\": [\n");
					bool bFirstPan = true;

					if (QueryPanel("RefSystem=" + ccSys.Id + " AND Id=Id ORDER BY Description", out List<Panel> listPanels))
					{
						foreach (Panel ccPanel in listPanels)
						{
							if (QueryDevice("RefPanel=" + ccPanel.Id + " AND Id=Id ORDER BY Description", out List<Device> listDevices))
							{
								PanelStatus panStatus = ccPanel.Status;
								// The panel service's live status overrides the stored one for
								// this check.
								_srvPanel.GetPanelStatus(ccPanel, ref panStatus);
								if (panStatus == PanelStatus.SoftDisabled)
								{
									continue;
								}

								if (!bFirstPan)
								{
									sMsg += ",";
								}
								else
								{
									bFirstPan = false;
								}
								sMsg += "{\n";
								sMsg += string.Format("\"id\": {0},\n", ccPanel.Id);
								sMsg += string.Format("\"description\": {0},\n", JsonConvert.ToString(ccPanel.Description));
								sMsg += string.Format("\"panelNumber\": {0},\n", ccPanel.PanelNumber);
								sMsg += string.Format("\"panType\": {0},\n", (int)ccPanel.PanType);
								sMsg += string.Format("\"devices\": [\n");
								bool bFirstDev = true;
								foreach (Device device in listDevices)
								{
									if (!bFirstDev)
									{
										sMsg += ",";
									}
									else
									{
										bFirstDev = false;
									}

									// Devices without a zone report zoneNumber 0; otherwise the
									// number comes from this system's zone list.
									int zoneNumber = 0;
									if(device.RefZone > 0)
									{
										Zone zone = listZone.FirstOrDefault(s => s.Id == device.RefZone);
										if(zone.Id > 0)
										{
											zoneNumber = zone.ZoneNumber;
										}
									}

									sMsg += "{\n";
									sMsg += string.Format("\"id\": {0},\n", device.Id);
									sMsg += string.Format("\"description\": {0},\n", JsonConvert.ToString(device.Description));
									sMsg += string.Format("\"zoneNumber\": {0},\n", zoneNumber);
									sMsg += string.Format("\"type\": {0},\n", (int)device.DevType);
									sMsg += string.Format("\"loop\": {0},\n", device.Loop);
									sMsg += string.Format("\"address\": {0}\n", device.Address);
									sMsg += "}\n";
								}
								sMsg += "]\n";
								sMsg += "}\n";
							}
						}
						sMsg += "]\n";
						sMsg += "}\n";
					}
				}
			}
			sMsg += "]\n";
			sMsg += "}";

			var msg = new MQTTMessage();
			msg.Topic = "Config";
			msg.Message = sMsg;
			// Retained, so a client that subscribes later still gets the latest configuration.
			msg.Retain = true;
			lock (_listMQTTMessages)
			{
				_listMQTTMessages.Add(msg);
			}
		}

		/// <summary>
		/// Queues status messages for every panel, device and zone of one system, or of all systems
		/// when nSystemId is 0. Panel and device statuses come from the panel service; zone
		/// statuses too, for zones not removed or soft-disabled.
		/// </summary>
		internal void NotifyOverallStatus(long nSystemId)
		{
			if (!_bMQTT)
			{
				return;
			}

			List<QUANOMEXSystem> listSys;
			if (nSystemId == 0)
			{
				// All systems, highest SystemNumber first.
				if (!QuerySystem("Id=Id ORDER BY SystemNumber DESC", out listSys))
				{
					return;
				}
			}
			else
			{
				if (!QuerySystem($"Id={nSystemId}", out listSys))
				{
					return;
				}
			}
			foreach (QUANOMEXSystem ccSys in listSys)
			{
				if (!QueryPanel("RefSystem=" + ccSys.Id + " AND Id=Id ORDER BY Description", out List<Panel> listPans))
				{
					// A failed panel or zone query ends the whole snapshot, including systems not
					// yet visited.
					return;
				}
				foreach (Panel ccPans in listPans)
				{
					NotifyPanelUpdate(ccSys.Id, ccPans.Id);

					List<DeviceExt> listDevices = new List<DeviceExt>();
					_srvPanel.GetDevicesStatus(ccPans.Id, 0, ref listDevices);
					for (int u = 0; u < listDevices.Count; u++)
					{
						DeviceExt device = listDevices[u];
						NotifyDeviceStatus(ccSys.Id, ccPans.Id, device.Device.Id, device.Device.Status);
					}
				}

				if(!QueryZone("RefSystem=" + ccSys.Id + " AND Id = Id ORDER BY Description", out List<Zone> listZone))
				{
					return;
				}
				foreach (Zone ccZone in listZone)
				{
					DeviceStatus status = DeviceStatus.Unknown;
					// Removed and soft-disabled zones are skipped; for the others the live status
					// comes from the panel service.
					if(ccZone.Status == DeviceStatus.Removed || ccZone.Status == DeviceStatus.SoftDisabled)
					{
						continue;
					}
					_srvPanel.GetZoneStatus(ccZone, ref status);
					NotifyZoneStatus(ccZone.RefSystem, ccZone.ZoneNumber, status);
				}
			}
		}

		/// <summary>
		/// Queues the panel's LED display status as JSON. Example: system number 1, panel number 2
		/// gives topic "Panel/1/2/status" below the base topic.
		/// </summary>
		internal void NotifyPanelUpdate(long nSystemId, long nPanelId)
		{
			if (!_bMQTT)
			{
				return;
			}

			// Notify status for this panel...
			QuerySystem(nSystemId, out QUANOMEXSystem sys);
			// A SystemNumber or PanelNumber of 0 is how a missing row shows up, because the by-Id
			// queries return a default object.
			if (sys.SystemNumber == 0)
			{
				return;
			}
			QueryPanel(nPanelId, out Panel panel);
			if (panel.PanelNumber == 0)
			{
				return;
			}
			if (!_srvPanel.GetPanelLedDisplayStatus(nPanelId, out PanelLedDisplayStatus panelDisplayStatus))
			{
				return;
			}
			string sJson = JsonConvert.SerializeObject(panelDisplayStatus);
			var msg = new MQTTMessage();
			// The topic uses the system and panel numbers, not their database ids.
			msg.Topic = string.Format("Panel/{0}/{1}/status", sys.SystemNumber, panel.PanelNumber);
			msg.Message = sJson;
			lock(_listMQTTMessages)
			{
				_listMQTTMessages.Add(msg);
			}
		}

		/// <summary>
		/// Queues one device status as its integer value. Example: system 1, panel 2, loop 3,
		/// address 17 gives "Device/1/2/3/17/status".
		/// </summary>
		internal void NotifyDeviceStatus(long nSystemId, long nPanelId, long nDeviceId, DeviceStatus status)
		{
			if (!_bMQTT)
			{
				return;
			}

			// Unknown statuses are never published.
			if (status == DeviceStatus.Unknown)
			{
				return;
			}

			QuerySystem(nSystemId, out QUANOMEXSystem sys);
			if (sys.SystemNumber == 0)
			{
				return;
			}
			QueryPanel(nPanelId, out Panel panel);
			if (panel.PanelNumber == 0)
			{
				return;
			}
			QueryDevice(nDeviceId, out Device dev);
			if (dev.Id == 0)
			{
				return;
			}

			var msg = new MQTTMessage();
			// Loop and address come from the stored device, not from the caller.
			msg.Topic = string.Format("Device/{0}/{1}/{2}/{3}/status", sys.SystemNumber, panel.PanelNumber, dev.Loop, dev.Address);
			msg.Message = ((int)status).ToString();
			lock (_listMQTTMessages)
			{
				_listMQTTMessages.Add(msg);
			}
		}

		/// <summary>
		/// Takes a zone number, not a zone Id, so callers pass ZoneNumber; Unknown statuses are not
		/// published.
		/// </summary>
		internal void NotifyZoneStatus(long nSystemId, long nZoneNumber, DeviceStatus status)
		{
			if (!_bMQTT)
			{
				return;
			}

			if (status == DeviceStatus.Unknown)
			{
				return;
			}

			QuerySystem(nSystemId, out QUANOMEXSystem sys);
			if (sys.SystemNumber == 0)
			{
				return;
			}

			var msg = new MQTTMessage();
			// Example: system number 1, zone number 7 gives "Zone/1/7/status" below the base
			// topic.
			msg.Topic = string.Format("Zone/{0}/{1}/status", sys.SystemNumber, nZoneNumber);
			msg.Message = ((int)status).ToString();
			lock (_listMQTTMessages)
			{
				_listMQTTMessages.Add(msg);
			}
		}


		#endregion
	}
}
