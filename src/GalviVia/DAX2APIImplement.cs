/*
 * Runs a single shared service object that lets logged-in clients read and change audio processing
 * settings kept in a local database, one endpoint at a time. Login hands each client a numeric id,
 * and every later call passes it back. Setters validate the input, refuse non-demo clients while a
 * demo session holds the lock, write the database, signal the processing components through
 * NotifyDAPs and then pass the change to other clients through FireCallback. Render endpoints are
 * tracked in activeEndpoints, which is filled at construction and kept current by the endpoint
 * notification callbacks; endpoints backed by a DSP module get a HiFiControl that pushes tuning to
 * the module. A background thread sends visualization data at 20 Hz and logs out idle demo
 * clients, and a WMI event watcher reports device posture changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Management;
using System.Security.Principal;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics;

namespace GalviVia
{
	/// <summary>
	/// Also receives audio endpoint notifications from deviceEnumeration, which is why it
	/// implements INotificationClient. It is reached only through GetInstance, because the
	/// constructor is private.
	/// </summary>
	class DAX2APIImplement : IDisposable, INotificationClient
	{

		/// <summary>
		/// Source of audio endpoint enumeration, device lookup and change notifications; the
		/// constructor and the endpoint handlers query it.
		/// </summary>
		private IDeviceEnumeration deviceEnumeration = new DeviceEnumeration() as IDeviceEnumeration;

		/// <summary>
		/// A login name compared by exact string match. It marks the demo session that takes the
		/// demo lock and is logged out when idle or when its process exits.
		/// </summary>
		public const string STR_FENTETIA_USER_DEMO = "FentetiaSalesDemo";
        /// <summary>
        /// Integer division gives 1000 / 20 = 50 ms, the wait between background thread ticks.
        /// </summary>
        private const int cVisualizerNotifyInterval = 1000 / 20/*Hz*/; // unit in ms
        private static DAX2APIImplement singleObj = null;
        private static readonly object singleObjLock = new object();
		/// <summary>
		/// Starts at 1 so that 0 stays free to mean a rejected login. Ids only increase, so a
		/// removed id is not handed out again.
		/// </summary>
		private uint nextClientId = 1;
		/// <summary>
		/// Logged-in clients keyed by id. Every read or write locks the dictionary itself, and
		/// callbacks are fired while holding that lock.
		/// </summary>
		private Dictionary<uint, ClientInfo> clientList = new Dictionary<uint, ClientInfo>();
		/// <summary>
		/// Settings store shared by all clients. Each call is made inside lock (db), so database
		/// access is serialized.
		/// </summary>
		private SqlceControl db = new SqlceControl();
		private ManagementEventWatcher _modeChangeWatcher;
		/// <summary>
		/// Tick counter for the background thread; the one-second housekeeping runs when it reaches
		/// a multiple of 20.
		/// </summary>
		private int taskInterval_1_sec = 1;
		private Thread backgroundThread;
		private ManualResetEvent exitEvent;
		/// <summary>
		/// Static, so it applies to the whole process. While it is true, AssertDemoLockOff rejects
		/// setters from every client except the demo login.
		/// </summary>
		private static bool _isDemoLockOn = false;

		/// <summary>
		/// Render endpoints currently known and configured, in the order the index-based API
		/// exposes them. Guarded by lock (activeEndpoints).
		/// </summary>
		private List<ActiveEndpoint> activeEndpoints = new List<ActiveEndpoint>();

        /// <summary>
        /// The order of these steps matters. The database must be initialized before endpoints are
        /// enumerated, because RegisterActiveEndpoint calls db.CheckEndpoint. Notifications are
        /// registered before enumeration so that no state change is lost in between.
        /// </summary>
        private DAX2APIImplement()
		{
			db.Initialize(false); //for client driver
			initDeviceDetect();

			EnumerateActiveEndpoints();
			// Starts the WMI watcher first; RefreshDeviceMode then stores the current mode so the
			// database is correct before any event arrives.
			StartModeDetection();
			RefreshDeviceMode();

			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				// Builds an access rule that grants authenticated users ReadPermissions and
				// Synchronize.
				SecurityIdentifier identity = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null); 
				MutexAccessRule accessRule = new MutexAccessRule(identity, MutexRights.ReadPermissions | MutexRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow); 
				// Wraps the current process handle in a Mutex so the MutexSecurity API can read
				// that handle's security descriptor, add the rule and write it back.
				var w = new SafeWaitHandle(Process.GetCurrentProcess().Handle, true);
				Mutex securiy = new Mutex();
				securiy.SafeWaitHandle = w;
				MutexSecurity mutexSecurity = securiy.GetAccessControl(); 
				mutexSecurity.AddAccessRule(accessRule); 
				securiy.SetAccessControl(mutexSecurity);
			}

			// The event must exist before the thread starts, because BackgroundThreadProc returns
			// at once if exitEvent is null.
			exitEvent = new ManualResetEvent(false);
			backgroundThread = new Thread(BackgroundThreadProc);
			backgroundThread.Name = "backgroundThread";
			backgroundThread.Start();
			// Passing -1 signals every APO event listed by the database and pushes tuning to every
			// DSP endpoint.
			NotifyDAPs(-1);
		}
		/// <summary>
		/// On finalization, signals the background thread, waits for it to finish and closes the
		/// event before the shared cleanup with disposing set to false.
		/// </summary>
		~DAX2APIImplement() 
		{
			if (exitEvent != null)
			{
				exitEvent.Set();
				backgroundThread.Join();
				exitEvent.Close();
			}
			Dispose(false);
		}

		/// <summary>
		/// The managed cleanup (thread, event, database) runs only when disposing is true. Endpoint
		/// notification unregistration and stopping the WMI watcher run on both paths.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Setting the event ends the WaitOne loop in BackgroundThreadProc, so the Join
				// that follows can return.
				if (exitEvent != null)
					exitEvent.Set();
				if (backgroundThread != null)
				{
					backgroundThread.Join();
					backgroundThread = null;
				}
				if (exitEvent != null)
				{
					exitEvent.Dispose();
					exitEvent = null;
				}
				if (db != null)
				{
					db.Dispose();
					db = null;
				}
			}
			deinitDeviceDetect();
			StopModeDetection();

            if (disposing)
            {
                // Take yourself off the Finalization queue
                // to prevent finalization code for this object
                // from executing a second time.
                GC.SuppressFinalize(this);
            }
		}
		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Creates the object on the first call and returns that same object afterwards; the lock
		/// keeps two threads from each building one.
		/// </summary>
		public static DAX2APIImplement GetInstance()
		{
			lock (singleObjLock)
				if (singleObj == null)
				{
					singleObj = new DAX2APIImplement();
				}
			return singleObj;
		}


		/// <summary>
		/// Returns the new client id, or 0 when the database gives access level -1 for this name.
		/// Example: the first accepted login returns 1 and the next returns 2.
		/// </summary>
		public uint Login(string authCode)
		{
			if (authCode == STR_FENTETIA_USER_DEMO)
			{
				// Only one demo session may exist. The earlier one is removed here, and Logout
				// takes the same lock again, which Monitor allows on the same thread.
				lock (clientList)
				{
					// Logout the existing demo instance
					var demoUser = clientList.Values.FirstOrDefault(t => t.loginName == STR_FENTETIA_USER_DEMO);
                    if(demoUser != null)
					    Logout(demoUser.id);
				}
				// The lock is set even if the database then rejects the demo login.
				_isDemoLockOn = true;
			}

			ClientInfo client = new ClientInfo();
			client.loginName = authCode;
			client.id = 0;
			client.endpoint = -1;
			client.callback = null;
			client.callbackVisualization = null;

			lock(db)
			{
				// The access level and the CanTurnFentetiaOff rule are read once at login and
				// cached in ClientInfo; later changes in the database do not reach a client that
				// is already logged in.
				client.accessLevel = db.GetAcessLevel(client.loginName);
				client.turnFentetiaOff = db.GetAccessRuleAllowed(client.accessLevel, "CanTurnFentetiaOff");
			}

			if (client.accessLevel != -1)
			{
				lock (clientList)
				{
					client.id = nextClientId++;
					clientList.Add(client.id, client);
				}
			}
			return client.id;
		}
		/// <summary>
		/// Removing an unknown id does nothing. Logging out the demo client clears the demo lock.
		/// </summary>
		public void Logout(uint id)
		{
			lock (clientList)
			{
				ClientInfo client = null;
				if (clientList.TryGetValue(id, out client) && client.loginName == STR_FENTETIA_USER_DEMO)
				{
					_isDemoLockOn = false;
				}				
				clientList.Remove(id);
			}
		}

		/// <summary>
		/// The getter pattern used below: the dictionary indexer throws KeyNotFoundException for an
		/// id that is not logged in. The value comes from the client's selected endpoint, which is
		/// -1 until SetSelectedEndpoint is called.
		/// </summary>
		public bool GetFentetiaEnable(uint id)
		{
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];
			lock (db)
				return db.GetFentetiaEnabled(client.endpoint);
		}
		/// <summary>
		/// The setter pattern used below: look up the client, check the demo lock, write the
		/// database, signal the processing components, then notify every other client. The caller's
		/// own id is passed as sender so it gets no echo of its own change.
		/// </summary>
		public void SetFentetiaEnable(uint id, bool value)
		{
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];

            AssertDemoLockOff(client);

			// Any client may enable processing, but disabling it needs the CanTurnFentetiaOff
			// access rule.
			if (!value && !client.turnFentetiaOff)
				throw new System.UnauthorizedAccessException("Access Denied");

			lock (db)
				db.SetFentetiaEnabled(client.endpoint, value);
			NotifyDAPs(client.endpoint);

			FireCallback(client.endpoint, id, (e) => e.OnFentetiaEnableChanged(value));
		}
		/// <summary>
		/// Returns the stored profile number for the client's endpoint.
		/// </summary>
		public int GetActiveProfile(uint id)
		{
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];
			lock (db)
				return db.GetActiveProfile(client.endpoint);
		}
		/// <summary>
		/// Accepts profiles 0 through 5 only. The range check comes before the client lookup, so an
		/// out-of-range value throws even for an unknown id.
		/// </summary>
		public void SetActiveProfile(uint id, int value)
		{
            if (value < 0 || value > 5) throw new System.ArgumentOutOfRangeException("ActiveProfile", "Valid range [0, 5]");
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];

            AssertDemoLockOff(client);

			lock (db)
				db.SetActiveProfile(client.endpoint, value);
			NotifyDAPs(client.endpoint);

			FireCallback(client.endpoint, id, (e) => e.OnActiveProfileChanged(value));
		}
		/// <summary>
		/// Returns the stored partial_virtualizer_enable tuning value for the client's endpoint.
		/// </summary>
		public int GetSurroundVirtualizerEnable(uint id)
		{
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];
			lock (db)
				return db.GetCurrentTuningInt(client.endpoint, "partial_virtualizer_enable").Value;
		}
		/// <summary>
		/// Accepts only 0 or 1 and stores it as partial_virtualizer_enable for the client's
		/// endpoint.
		/// </summary>
		public void SetSurroundVirtualizerEnable(uint id, int value)
		{
            if (value != 0 && value != 1)
                throw new ArgumentException("Only 0 and 1 are allowed");
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];

            AssertDemoLockOff(client);

			lock (db)
				db.SetCurrentTuningInt(client.endpoint, "partial_virtualizer_enable", value);
			NotifyDAPs(client.endpoint);

			FireCallback(client.endpoint, id, (e) => e.OnSurroundVirtualizerEnableChanged(value));
		}
		/// <summary>
		/// Returns the stored dialog_enhancer_enable tuning value for the client's endpoint.
		/// </summary>
		public int GetDialogEnhancerEnable(uint id)
		{
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];
			lock (db)
				return db.GetCurrentTuningInt(client.endpoint, "dialog_enhancer_enable").Value;
		}
		/// <summary>
		/// Accepts only 0 or 1 and stores it as dialog_enhancer_enable for the client's endpoint.
		/// </summary>
		public void SetDialogEnhancerEnable(uint id, int value)
		{
            if (value != 0 && value != 1)
                throw new ArgumentException("Only 0 and 1 are allowed");
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];

            AssertDemoLockOff(client);

			lock (db)
				db.SetCurrentTuningInt(client.endpoint, "dialog_enhancer_enable", value);
			NotifyDAPs(client.endpoint);

			FireCallback(client.endpoint, id, (e) => e.OnDialogEnhancerEnableChanged(value));
		}
		/// <summary>
		/// Returns the stored volume_leveler_enable tuning value for the client's endpoint.
		/// </summary>
		public int GetVolumeLevelerEnable(uint id)
		{
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];
			lock (db)
				return db.GetCurrentTuningInt(client.endpoint, "volume_leveler_enable").Value;
		}
		/// <summary>
		/// Accepts only 0 or 1 and stores it as volume_leveler_enable for the client's endpoint.
		/// </summary>
		public void SetVolumeLevelerEnable(uint id, int value)
		{
            if (value != 0 && value != 1)
                throw new ArgumentException("Only 0 and 1 are allowed");
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];

            AssertDemoLockOff(client);

			lock (db)
				db.SetCurrentTuningInt(client.endpoint, "volume_leveler_enable", value);
			NotifyDAPs(client.endpoint);

			FireCallback(client.endpoint, id, (e) => e.OnVolumeLevelerEnableChanged(value));
		}
		/// <summary>
		/// Reads only bass_enhancer_enable, although the setter writes two keys.
		/// </summary>
		public int GetBassEnhancerEnable(uint id)
		{
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];
			lock (db)
				return db.GetCurrentTuningInt(client.endpoint, "bass_enhancer_enable").Value;
		}
		/// <summary>
		/// Writes the same 0 or 1 value to both bass_enhancer_enable and
		/// partial_virtual_bass_enable, each under its own database lock, before notifying.
		/// </summary>
		public void SetBassEnhancerEnable(uint id, int value)
		{
            if (value != 0 && value != 1)
                throw new ArgumentException("Only 0 and 1 are allowed");
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];

            AssertDemoLockOff(client);

			lock (db)
				db.SetCurrentTuningInt(client.endpoint, "bass_enhancer_enable", value);
			// A separate lock block, so another thread can reach the database between the two
			// writes.
			lock (db)
				db.SetCurrentTuningInt(client.endpoint, "partial_virtual_bass_enable", value);
			NotifyDAPs(client.endpoint);

			FireCallback(client.endpoint, id, (e) => e.OnBassEnhancerEnableChanged(value));
		}
		/// <summary>
		/// Returns the graphic equalizer levels stored for the client's endpoint.
		/// </summary>
		public int[] GetGEQLevels(uint id)
		{
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];
			lock (db)
				return db.GetGEQLevels<int>(client.endpoint);
		}
		/// <summary>
		/// Accepted only while profile 4 is active; GetActiveProfile also checks the login. The
		/// array must hold exactly 20 gains, each within -576..576, so for example a 21-element
		/// array or a gain of 600 is rejected before anything is written.
		/// </summary>
		public void SetGEQLevels(uint id, int[] value)
		{
            if (GetActiveProfile(id) != 4)
                throw new Exception("Switch to Advance profile before set GEQLevels");

			if (value.Count() != 20)
                throw new ArgumentException("Only 20 band gains accepted");
            foreach (var lev in value)
                if (lev < -576 || lev > 576)
                    throw new ArgumentOutOfRangeException("GEQLevels", "Gains range [-576, 576]");

			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];

            AssertDemoLockOff(client);

			lock (db)
				db.SetGEQLevels<int>(client.endpoint, value);
			NotifyDAPs(client.endpoint);

			FireCallback(client.endpoint, id, (e) => e.OnGEQLevelsChanged(value));
		}
		/// <summary>
		/// Writes 20 zero gains, the default value of a new int array. Unlike SetGEQLevels, it does
		/// not check the active profile.
		/// </summary>
		public void ResetGEQ(uint id)  //reset GEQLevels' value to be flat (all zeros)
		{
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];

            AssertDemoLockOff(client);

            int[] levels = new int[20];
			lock (db)
				db.SetGEQLevels<int>(client.endpoint, levels);
			NotifyDAPs(client.endpoint);

			FireCallback(client.endpoint, id, (e) => e.OnGEQLevelsChanged(levels));
		}

        // return DAP version string
		public string GetDAPVersion(uint id)
		{
			lock (clientList)
				clientList[id].ToString();  // just to check if the Login is valid.

			lock (db)
				return db.getDapVer();
		}

		/// <summary>
		/// Writes one version string for the whole database, not per endpoint, and sends no
		/// notification.
		/// </summary>
		public void SetDAPVersion(uint id, string dapVersion)
		{
			lock (clientList)
				clientList[id].ToString();  // just to check if the Login is valid.

			lock (db)
				db.setDapVer(dapVersion);
		}
		/// <summary>
		/// Reads the usage mode through a WMI method call and maps codes 1 to 4 onto DeviceMode
		/// values. Any other code, or any failure such as a missing WMI class, gives INVALID. The
		/// id is not checked, which lets RefreshDeviceMode pass uint.MaxValue.
		/// </summary>
		public int GetDeviceMode(uint id)
		{
			int mode = (int)DeviceMode.INVALID;
			try
			{

				ManagementObject m = new ManagementObject("root\\WMI", "EVRITRA_GSENSOR_DATA.InstanceName='ACPI\\PNP0C14\\1_0'", null);
				ManagementBaseObject outParams = m.InvokeMethod("GetUsageMode", null, null);
				switch (Convert.ToInt32(outParams["Data"].ToString()))
				{
					case 0x1: mode = (int)DeviceMode.TABLET; break;
					case 0x2: mode = (int)DeviceMode.LAPTOP; break;
					case 0x3: mode = (int)DeviceMode.FLAT; break;
					case 0x4: mode = (int)DeviceMode.VERTICAL; break;
					default: mode = (int)DeviceMode.INVALID; break;
				}
			}
			catch (Exception)
			{
			}

			return mode;

		}
		/// <summary>
		/// Neither mode query checks the id. Both only read the mode list kept in the database.
		/// </summary>
		public int GetDeviceModeCount(uint id)
		{
			lock (db)
				return db.GetModeList().Count();
		}
		public string GetDeviceModeName(uint id, int index)
		{
			lock (db)
			{
				var mode_list = db.GetModeList();
				return mode_list[index];
			}
		}
        #region Visualization

		/// <summary>
		/// Public entry point: resolves the client's endpoint, then uses the endpoint-based
		/// overload that the background thread also calls.
		/// </summary>
		public void GetVisualizationData(uint id, out float[] gain, out float[] excitation)
		{
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];

			GetVisualizationData(client.endpoint, out gain, out excitation);
		}

		/// <summary>
		/// The database returns data keyed by endpoint. If the endpoint has no entry, including
		/// endpoint -1, both outputs are null and callbacks receive nulls.
		/// </summary>
		private void GetVisualizationData(int endpoint, out float[] gain, out float[] excitation)
		{
			Dictionary<int, VisualizationInfo> visuData = null;
			lock (db)
				visuData = db.GetVisualizationData(endpoint);

			VisualizationInfo data = null;
			if (visuData.TryGetValue(endpoint, out data))
			{
				gain = data.gain;
				excitation = data.excitation;
			}
			else
            {
				gain = null;
				excitation = null;
            }
		}

		#endregion

        #region Notification

        /// <summary>
        /// Registering for an unknown id does nothing. A second registration replaces the first, so
        /// each client has at most one callback of each kind.
        /// </summary>
        public void RegisterCallback(uint id, IGalviViaEvent callback)
		{
			lock (clientList)
			{
				ClientInfo client = null;
				if (clientList.TryGetValue(id, out client))
					client.callback = callback;
			}
		}
		public void UnregisterCallback(uint id)
		{
            lock (clientList)
			{
				ClientInfo client = null;
				if (clientList.TryGetValue(id, out client))
					client.callback = null;
			}
		}
        public void RegisterVisualizationCallback(uint id, IGalviViaVisualizationEvent callback)
        {
			lock (clientList)
			{
				ClientInfo client = null;
				if (clientList.TryGetValue(id, out client))
					client.callbackVisualization = callback;
			}
        }
        public void UnregisterVisualizationCallback(uint id)
        {
            lock (clientList)
			{
				ClientInfo client = null;
				if (clientList.TryGetValue(id, out client))
					client.callbackVisualization = null;
			}
        }

        #endregion

        public int GetAPIProcessID(uint id)
		{
			return Process.GetCurrentProcess().Id;
		}

		/// <summary>
		/// Records the client's process id and time of last activity; the background thread logs
		/// out a demo client that has been inactive for more than 5 s.
		/// </summary>
		public void SetClientActive(uint id, int clientPID)
		{
			lock (clientList)
			{
				ClientInfo client = null;
				if (clientList.TryGetValue(id, out client))
				{
					// When the demo client reports a new process id, an asynchronous delegate
					// waits for that process to exit and then logs the client out, clearing the
					// demo lock.
					if (client.loginName == STR_FENTETIA_USER_DEMO && client.processID != clientPID)
					{
						Action logout = delegate
						{
							Process p = Process.GetProcessById(clientPID);
							if (p != null)
							{
								p.WaitForExit();
								Logout(id);
                                _isDemoLockOn = false;
								System.GC.Collect();
							}
						};
						// BeginInvoke runs the delegate on another thread, so this call returns
						// without waiting for the process to exit.
						logout.BeginInvoke(null, null);
					}
					client.processID = clientPID;
					client.lastActiveTime = DateTime.Now;
				}
			}
		}

        #region ActiveEndpoint

		/// <summary>
		/// Each active render device goes through RegisterActiveEndpoint, which skips devices that
		/// have no APO or DSP module. Defaults are marked only afterwards, because
		/// MarkDefaultDevice changes entries that are already in the list.
		/// </summary>
		private void EnumerateActiveEndpoints()
		{
			IMMDeviceCollection devices;
			Marshal.ThrowExceptionForHR(deviceEnumeration.EnumAudioEndpoints(DataFlow.eRender, DeviceState.DEVICE_STATE_ACTIVE, out devices));

			int count = 0;
			Marshal.ThrowExceptionForHR(devices.GetCount(out count));
			for (int i = 0; i < count; i++)
			{
				IMMDevice device;
				Marshal.ThrowExceptionForHR(devices.Item(i, out device));

				RegisterActiveEndpoint(device);
			}

			CheckDefaultDevice(Role.eConsole);
			CheckDefaultDevice(Role.eMultimedia);
			CheckDefaultDevice(Role.eCommunications);
		}

		/// <summary>
		/// Counts only configured endpoints, so this can be smaller than the number of active
		/// devices.
		/// </summary>
		public int GetEndpointCount(uint id)
		{

			lock (activeEndpoints)
				return activeEndpoints.Count();

		}
		/// <summary>
		/// Offloaded means a DSP module handles the endpoint. defaultDevice is true if the endpoint
		/// is the default for any of the three roles.
		/// </summary>
		public void GetEndpointInfo(uint id, int index, out int endpointId, out string friendlyName, out uint formFactor, out bool offloaded, out bool defaultDevice)
		{
			friendlyName = null;
			formFactor = 0;
			endpointId = -1;
			offloaded = false;
			defaultDevice = false;

			lock (activeEndpoints)
			{
				// An index outside the list throws ArgumentOutOfRangeException.
				ActiveEndpoint ae = activeEndpoints[index];
				endpointId = ae.endpointId;
				friendlyName = ae.friendlyName;
				formFactor = ae.formFactor;
				offloaded = ae.dspControl != null;
				defaultDevice = ae.defaultConsole || ae.defaultMultimedia || ae.defaultCommunications;
			}
		}

        /// <summary>
        /// An index outside the list gives endpoint -1. With -1 the client gets every endpoint's
        /// callbacks, and its settings calls use endpoint -1. The database change is recorded only
        /// when the index resolves to a device id.
        /// </summary>
        public void SetSelectedEndpoint(uint id, int index)
		{
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];

			client.endpoint = GetEndpointIdFromIndex(index);
			lock (db)
			{
				string deviceId = GetEndpointDeviceIdFromIndex(index);
				if (deviceId != null)
					db.setNewChange(deviceId, -1, -1);
			}
		}
		/// <summary>
		/// Returns the client's endpoint as its current position in the list, or -1 if it is not
		/// selected or has since been removed. Positions move when earlier endpoints are removed.
		/// </summary>
		public int GetSelectedEndpoint(uint id)
		{
			ClientInfo client = null;
			lock (clientList)
				client = clientList[id];

			lock (activeEndpoints)
				for (int i = 0; i < activeEndpoints.Count(); i++)
					if (activeEndpoints[i].endpointId == client.endpoint)
						return i;

			return -1;
		}
        #endregion

		#region Peripheral

		/// <summary>
		/// Peripherals are addressed by their position in the database id list. Every index-based
		/// method below converts through GetPeripheralIdFromIndex.
		/// </summary>
		public int GetPeripheralCount(uint id)
		{
			lock (db)
				return db.GetPeripheralCount();
		}
		/// <summary>
		/// Out-of-range indexes give -1. Example: with ids [7, 9], index 1 gives 9 and index 2
		/// gives -1.
		/// </summary>
		private int GetPeripheralIdFromIndex(int index)
		{
			List<int> ids = null;
			lock (db)
				ids = db.GetPeripheralIds();
			return index >= 0 && index < ids.Count ? ids[index] : -1;
		}
		/// <summary>
		/// Throws when the database has no peripheral for the resolved id, which includes an
		/// out-of-range index that became -1.
		/// </summary>
		public void GetPeripheralData(uint id, int index, out int peripheralId, out string brand, out string model, out byte[] deviceBitmap)
		{
			PeripheralData peripheral = null;
			peripheralId = GetPeripheralIdFromIndex(index);
			lock (db)
				peripheral = db.GetPeripheralData(peripheralId);
			if (peripheral != null)
			{
				brand = peripheral.brand;
				model = peripheral.model;
				deviceBitmap = peripheral.deviceBitmap;
			}
			else
			{
				throw new Exception("Peripheral not found");
			}
		}
		/// <summary>
		/// Both indexes are converted to database ids before the lock; an invalid index is passed
		/// on as -1.
		/// </summary>
		public void SelectPeripheral(uint id, int endpointIndex, int periferalIndex)
		{
			int endpointId = GetEndpointIdFromIndex(endpointIndex);
			int peripheraDbId = GetPeripheralIdFromIndex(periferalIndex);
			lock (db)
			{
				db.SelectPeripheral(endpointId, peripheraDbId);
			}
		}
		/// <summary>
		/// Returns the position of the selected peripheral in the id list, or -1 from IndexOf when
		/// it is not in the list.
		/// </summary>
		public int GetSelectedPeripheral(uint id, int endpointIndex)
		{
			int endpointId = GetEndpointIdFromIndex(endpointIndex);
			lock (db)
				return db.GetPeripheralIds().IndexOf(db.GetSelectedPeripheral(endpointId));
		}
		/// <summary>
		/// Same as the three-argument overload, but uses the client's selected endpoint instead of
		/// an endpoint index.
		/// </summary>
		public void SelectPeripheral(uint id, int periferalIndex)
		{
            ClientInfo client = null;
			lock (clientList)
				client = clientList[id];

			int peripheraDbId = GetPeripheralIdFromIndex(periferalIndex);
			lock (db)
			{
				db.SelectPeripheral(client.endpoint, peripheraDbId);
			}
		}
		#endregion

		/// <summary>
		/// Converts a list position to the database endpoint id, or -1 when the position is outside
		/// the list.
		/// </summary>
		private int GetEndpointIdFromIndex(int index)
		{
			int endpointId = -1;
			lock(activeEndpoints)
				if (index >= 0 && index < activeEndpoints.Count())
				{
					endpointId = activeEndpoints[index].endpointId;
				}
			return endpointId;
		}
		private string GetEndpointDeviceIdFromIndex(int index)
		{
			string deviceId = null;
			lock (activeEndpoints)
				if (index >= 0 && index < activeEndpoints.Count())
				{
					deviceId = activeEndpoints[index].deviceId;
				}
			return deviceId;
		}
 		#region INotificationClient

		/// <summary>
		/// Called for endpoint state changes. It looks up the device's GUID and removes its entries
		/// when the new state is not active, or registers it when it becomes active and is not yet
		/// listed. Clients are told the affected index and whether it was added or removed.
		/// </summary>
		public void OnDeviceStateChanged([MarshalAs(UnmanagedType.LPWStr)] string pDeviceId, [MarshalAs(UnmanagedType.I4)] DeviceState pNewState)
		{
			bool found = false;
			int endpointId = -1;
			int changedEndpointIndex = -1;
			bool addToActiveList = pNewState == DeviceState.DEVICE_STATE_ACTIVE;
			string deviceId = null;

			IMMDevice device;
			Marshal.ThrowExceptionForHR(deviceEnumeration.GetDevice(pDeviceId, out device));
			device.OpenPropertyStore(0, out IPropertyStore pProps);

			PropVariant pv;
			Marshal.ThrowExceptionForHR(pProps.GetValue(ref PropertyKeys.PKEY_AudioEndpoint_GUID, out pv));
			// Upper-cased so it compares equal to the deviceId values stored by
			// RegisterActiveEndpoint.
			deviceId = ((string)pv.unionValue).ToUpper();

			lock (activeEndpoints)
			{
				for (int i = 0; i < activeEndpoints.Count(); i++)
				{
					if (activeEndpoints[i].deviceId == deviceId)
					{
						found = true;
						if (!addToActiveList)
						{
							endpointId = activeEndpoints[i].endpointId;
							changedEndpointIndex = i;
							activeEndpoints.RemoveAt(i);
							// Steps back after RemoveAt so that the entry that moved into slot i
							// is checked too.
							i--;
						}
					}
				}
			}

			// A newly registered endpoint is appended, so its index is the last one. If
			// RegisterActiveEndpoint returns -1 (not configured), no callback is sent.
			if (addToActiveList && !found)
			{
				endpointId = RegisterActiveEndpoint(device);
				lock (activeEndpoints)
					changedEndpointIndex = activeEndpoints.Count() - 1;
			}

			// sender uint.MaxValue excludes no client, because ids start at 1 and never reach it
			// in practice.
			if (endpointId != -1)
				FireCallback(endpointId, uint.MaxValue, (e) => e.OnActiveEndpointChanged(changedEndpointIndex, addToActiveList));
		}
		public void OnDeviceAdded(string pDeviceId)
		{
		}
		public void OnDeviceRemoved(string pDeviceId)
		{
		}
		/// <summary>
		/// Only render flow is handled. Registering the new default ensures it is in the list
		/// before its index is looked up. A null device id means no default for the role, which
		/// clears that role's flag on every entry and sends index -1 to all clients.
		/// </summary>
		public void OnDefaultDeviceChanged(DataFlow pFlow, Role pRole, [MarshalAs(UnmanagedType.LPWStr)] string pDeviceId)
		{
			if (pFlow == DataFlow.eRender)
			{
				int endpointId = -1;
				int endpointIndex = -1;
				string deviceId = null;
				if (pDeviceId != null)
				{
					IMMDevice device;
					Marshal.ThrowExceptionForHR(deviceEnumeration.GetDevice(pDeviceId, out device));
					endpointId = RegisterActiveEndpoint(device);

					lock (activeEndpoints)
						for (int i = 0; i < activeEndpoints.Count(); i++)
							if (activeEndpoints[i].endpointId == endpointId)
							{
								endpointIndex = i;
								deviceId = activeEndpoints[i].deviceId;
							}
				}

				MarkDefaultDevice(pRole, deviceId);
				FireCallback(endpointId, uint.MaxValue, (e) => e.OnDefaultEndpointChanged(endpointIndex));
			}
		}
		public void OnPropertyValueChanged([MarshalAs(UnmanagedType.LPWStr)] string pDeviceId, PropertyKey key)
		{
		}

		/// <summary>
		/// Subscribes this object to endpoint notifications; Dispose unsubscribes it on both paths.
		/// </summary>
		public void initDeviceDetect()
		{
			deviceEnumeration.RegisterEndpointNotificationCallback(this);
		}
		public void deinitDeviceDetect()
		{
			deviceEnumeration.UnregisterEndpointNotificationCallback(this);
		}

		/// <summary>
		/// Subscribes to a WMI event in root\WMI and calls ModeChangeEventHandler for each event.
		/// Any failure is swallowed, so the service runs without mode events.
		/// </summary>
		private void StartModeDetection()
		{
			try
			{
				_modeChangeWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM EVRITRA_GSENSOR_EVENT"));
				ManagementScope scope = new ManagementScope("root\\WMI");
				scope.Connect();
				_modeChangeWatcher.Scope = scope;
				_modeChangeWatcher.EventArrived += new EventArrivedEventHandler(ModeChangeEventHandler);
				_modeChangeWatcher.Start();
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Exceptions are swallowed, including the one thrown when StartModeDetection never created
		/// the watcher.
		/// </summary>
		private void StopModeDetection()
		{
			try
			{
				_modeChangeWatcher.Stop();
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Stores the new mode and then tells every client, using endpoint -1 and the uint.MaxValue
		/// sender.
		/// </summary>
		private void ModeChangeEventHandler(object sender, EventArrivedEventArgs args)
		{
			int mode = RefreshDeviceMode();
			FireCallback(-1, uint.MaxValue, (e) => e.OnDeviceModeChanged(mode));
		}
		/// <summary>
		/// INVALID is stored as null, so the database holds no mode rather than the INVALID code.
		/// NotifyDAPs(-1) then signals every listener.
		/// </summary>
		private int RefreshDeviceMode()
		{
			int mode = GetDeviceMode(uint.MaxValue);
			lock (db)
				db.SetDeviceMode(mode != (int)DeviceMode.INVALID ? mode : (int?)null);
			NotifyDAPs(-1);
			return mode;
		}

		/// <summary>
		/// Throws a COMException with a dedicated error code, so callers across COM can recognize
		/// the demo lock.
		/// </summary>
		private void AssertDemoLockOff(ClientInfo client)
		{
			if (_isDemoLockOn && client.loginName != STR_FENTETIA_USER_DEMO)
				throw new COMException("The interface not valid when the Fentetia demo is running.", Constant.FentetiaDemoLockedExceptionCode);
		}

		/// <summary>
		/// Reads the device's GUID, form factor, friendly name, format and jack subtype from its
		/// property store. It returns the database endpoint id, or -1 when the device has neither
		/// an APO version string nor a matching DSP module. The endpoint is added to the list only
		/// once per endpoint id.
		/// </summary>
		private int RegisterActiveEndpoint(IMMDevice device)
		{
			HiFiControl control = null;

			device.OpenPropertyStore(0, out IPropertyStore pProps);

			PropVariant pv;
			Marshal.ThrowExceptionForHR(pProps.GetValue(ref PropertyKeys.PKEY_AudioEndpoint_GUID, out pv));
			string deviceId = ((string)pv.unionValue).ToUpper();

			Marshal.ThrowExceptionForHR(pProps.GetValue(ref PropertyKeys.PKEY_AudioEndpoint_FormFactor, out pv));
			uint formFactor = (uint)pv.unionValue;

			Marshal.ThrowExceptionForHR(pProps.GetValue(ref PropertyKeys.PKEY_Device_FriendlyName, out pv));
			string friendlyName = (string)pv.unionValue;

			Marshal.ThrowExceptionForHR(pProps.GetValue(ref PropertyKeys.PKEY_AudioEngine_DeviceFormat, out pv));
			// Defaults to 2 channels when the device reports no format blob.
			WaveFormatEx deviceFormat = new WaveFormatEx();
			deviceFormat.nChannels = 2;
			if (pv.unionValue != null)
				deviceFormat = WaveFormatEx.FromBlob((Blob)pv.unionValue);

			Marshal.ThrowExceptionForHR(pProps.GetValue(ref PropertyKeys.PKEY_AudioEndpoint_JackSubType, out pv));
			string JackSubtype = (string)pv.unionValue;
			int pin = getPinFromJack(JackSubtype);

			string apoEndpointId = null;

			// The HRESULT is ignored; an empty variant means no APO is configured for this
			// endpoint.
			pProps.GetValue(ref PropertyKeys.PKEY_DAX2_EP_DAPV2_Version_String, out pv); // result ignored
            if (pv.vt != VARENUM.VT_EMPTY)
                apoEndpointId = (string)pv.unionValue;

			// A matching DSP module takes precedence: the APO id becomes "dsp" and the control
			// gets the real channel count and form factor, which OnChangeVirtualizerEnable uses to
			// pick an output mode.
			control = GetHiFiControl(deviceId);
			if (control != null)
			{
				apoEndpointId = "dsp";

                // After validating the hifi control, fill in its channel number and form factor
                control.ChannelNumber = deviceFormat.nChannels;
                control.FormFactor = formFactor;
			}

			if (string.IsNullOrEmpty(apoEndpointId))
			{
				//If APO endpoint has not been configured
				return -1;
			}

			var endpointId = -1;
			lock (db)
				endpointId = db.CheckEndpoint(deviceId, (int)formFactor, friendlyName, apoEndpointId);

			if (endpointId != -1)
			{
				//Add to active list if not already in
				lock (activeEndpoints)
				{
					if (activeEndpoints.Where(n => n.endpointId == endpointId).Count() == 0)
					{
						ActiveEndpoint ae = new ActiveEndpoint();
						ae.endpointId = endpointId;
						ae.dspControl = control;
						ae.deviceId = deviceId;
						ae.friendlyName = friendlyName;
						ae.formFactor = formFactor;
						activeEndpoints.Add(ae);
					}
				}
			}
			return endpointId;
		}

        /// <summary>
        /// Returns 0 for every jack subtype.
        /// </summary>
        private int getPinFromJack(string EndpointJackType)
        {
            return 0;
        }

		/// <summary>
		/// A failed HRESULT, for example when no default exists for the role, leaves deviceId null,
		/// so the role's flag is cleared on every entry.
		/// </summary>
		private void CheckDefaultDevice(Role role)
		{
			string deviceId = null;

			IMMDevice device = null;
			int hr = deviceEnumeration.GetDefaultAudioEndpoint(DataFlow.eRender, role, out device);
			if (hr == 0)
			{
				device.OpenPropertyStore(0, out IPropertyStore pProps);

				PropVariant pv;
				Marshal.ThrowExceptionForHR(pProps.GetValue(ref PropertyKeys.PKEY_AudioEndpoint_GUID, out pv));
				deviceId = ((string)pv.unionValue).ToUpper();
			}

			MarkDefaultDevice(role, deviceId);
		}
		/// <summary>
		/// Sets the role's flag on the entry whose deviceId matches and clears it on all others.
		/// The flags of the other two roles are left as they are.
		/// </summary>
		private void MarkDefaultDevice(Role role, string deviceId)
		{
			lock (activeEndpoints)
			{
				foreach (ActiveEndpoint ae in activeEndpoints)
				{
					if (role == Role.eConsole)
						ae.defaultConsole = (ae.deviceId == deviceId);
					else if (role == Role.eMultimedia)
						ae.defaultMultimedia = (ae.deviceId == deviceId);
					else if (role == Role.eCommunications)
						ae.defaultCommunications = (ae.deviceId == deviceId);
				}
			}
		}

		/// <summary>
		/// Creates a module API object and searches its modules for one whose GUID, formatted with
		/// braces and upper-cased, equals the endpoint's device id. It selects that module and
		/// wraps it. Returns null when there is no match or on any error.
		/// </summary>
		private HiFiControl GetHiFiControl(string endpointId)
		{
			try
			{
				HiFiDAX2APILib.IHiFiDAX2API api = new HiFiDAX2APILib.HiFiDAX2API();
				int count = api.GetModuleCount();
				for (int moduleId = 0; moduleId < count; moduleId++)
				{
					Guid moduleGuid;
					uint Type;
					string DeviceId;
					uint RequestedMIPS;
					api.GetModuleInfo((uint)moduleId, out moduleGuid, out Type, out DeviceId, out RequestedMIPS);
					// APO Endpoint Id's are always in upper case.
					if (moduleGuid.ToString("B").ToUpper() == endpointId)
					{
						api.SelectModule(moduleId);
						return new HiFiControl(api);
					}
				}
			}
			catch (Exception)
			{
			}
			return null;
		}


        #endregion

        #region Date updates

        /// <summary>
        /// Every 50 ms it sends visualization data to each registered client. When the counter
        /// check passes, it also logs out demo clients that have been inactive for more than 5 s.
        /// </summary>
        private void BackgroundThreadProc()
		{
			if (exitEvent == null)
				return;

			// WaitOne returns true once exitEvent is set, which ends the loop; a timeout returns
			// false and runs one tick.
			while (!exitEvent.WaitOne(cVisualizerNotifyInterval))
			{
				FireVisualizationCallback((endpoint, callback) =>
				{
					float[] gain, excitation;
					GetVisualizationData(endpoint, out gain, out excitation);
					callback.OnVisualizationChanged(gain, excitation);
				});

				// This is a one second loop
				if (taskInterval_1_sec % 20 == 0)
				{
					// Resetting to 1 and then incrementing leaves 2, so later checks come every 19
					// ticks (about 950 ms) and the first comes after 20 ticks.
					taskInterval_1_sec = 1;
					lock (clientList)
					{
						// The demo user will be forced logged out if no query within 5 sec
						var demoList = clientList.Values.Where(t => t.loginName == STR_FENTETIA_USER_DEMO
                            && (DateTime.Now - t.lastActiveTime).TotalSeconds > 5).ToList();
						foreach (var demoUser in demoList)
							Logout(demoUser.id);
					}
				}
				++taskInterval_1_sec;
			}
		}

        /// <summary>
        /// endpoint -1 reaches every client with a callback. A client whose endpoint is -1 receives
        /// changes for every endpoint. The client whose id equals sender is skipped. Each call runs
        /// asynchronously through BeginInvoke, so a slow client does not block the others.
        /// </summary>
        private void FireCallback(int endpoint, uint sender, Action<IGalviViaEvent> action)
        {
            lock (clientList)
            {
                foreach (ClientInfo client in clientList.Values)
                {
                    try
                    {
                        if (client.callback != null && sender != client.id)
                        {
                            //For current client only, if endpoint is specified by the client
                            if (endpoint == -1 || client.endpoint == -1 || endpoint == client.endpoint)
                                action.BeginInvoke(client.callback, null, null);
                        }
                    }
                    catch (Exception)
                    {
                        //Ignore callback error
                    }
                }
            }
        }

        /// <summary>
        /// Each registered client gets data for its own selected endpoint, computed inside the
        /// asynchronously invoked action.
        /// </summary>
        private void FireVisualizationCallback(Action<int, IGalviViaVisualizationEvent> action)
        {
            lock (clientList)
            {
                foreach (ClientInfo client in clientList.Values)
                {
                    try
                    {
                        if (client.callbackVisualization != null)
                        {
							action.BeginInvoke(client.endpoint, client.callbackVisualization, null, null);
                        }
                    }
                    catch (Exception)
                    {
                        //Ignore callback error
                    }
                }
            }
        }

        /// <summary>
        /// First sets the named event of each APO the database lists for the endpoint, or for all
        /// endpoints when it is -1; names that cannot be opened are skipped. Then it reloads the
        /// tuning for matching DSP-backed endpoints and passes it to their controls.
        /// </summary>
        private void NotifyDAPs(int endpoint)
        {
            APOInfo[] eventNames = null;
            lock (db)
                eventNames = db.GetAPOEventNameList(endpoint);
            foreach (APOInfo apo in eventNames)
            {
                EventWaitHandle handle = null;
                try
                {
                    handle = EventWaitHandle.OpenExisting(apo.notifyEventName, System.Security.AccessControl.EventWaitHandleRights.Modify);
                }
                catch (Exception)
                {
                    //Ignore name error
                }
                if (handle != null)
                {
                    handle.Set();
                    handle.Close();
                }
            }

            // Endpoints processed by a DSP module get the current tuning pushed to the module.
            List<ActiveEndpoint> offloaded;
            lock (activeEndpoints)
                offloaded = activeEndpoints.Where(ae => ae.dspControl != null && (endpoint == -1 || ae.endpointId == endpoint)).ToList();
            foreach (ActiveEndpoint ae in offloaded)
            {
                DAPParameters param = new DAPParameters();
                lock (db)
                    db.GetTuningData(ae.endpointId, ref param);
                // Locking the control keeps concurrent NotifyDAPs calls for the same endpoint from
                // updating one module at the same time.
                lock (ae.dspControl)
                    ae.dspControl.Update(param);
            }
        }

		/// <summary>
		/// Per-login state. endpoint -1 means no endpoint selected. processID and lastActiveTime
		/// are set by SetClientActive for the demo timeout checks.
		/// </summary>
		private class ClientInfo
		{
			public string loginName;
			public uint id;
			public int endpoint;
			public int accessLevel;
			public bool turnFentetiaOff;
			public bool overwriteDefault;
			public IGalviViaEvent callback;
			public IGalviViaVisualizationEvent callbackVisualization;
			public int processID;
			public DateTime lastActiveTime;
		}

		/// <summary>
		/// One configured render endpoint. dspControl is non-null only for DSP-backed endpoints,
		/// and deviceId holds the upper-cased endpoint GUID.
		/// </summary>
		private class ActiveEndpoint
		{
			public HiFiControl dspControl;
			public bool defaultConsole;
			public bool defaultMultimedia;
			public bool defaultCommunications;
			public int endpointId = -1;
			public string deviceId = "";
			public string friendlyName;
			public uint formFactor;
		}

		// HiFi DAP Control class
		private class HiFiControl : IDAPEvents
		{
			/// <summary>
			/// Module handle selected in GetHiFiControl; every OnChange handler checks it for null
			/// before use.
			/// </summary>
			HiFiDAX2APILib.IHiFiDAX2API api;
            DAPParametersWithCallback parameters = new DAPParametersWithCallback();

            /// <summary>
            /// Registers itself with parameters as its IDAPEvents callback and then loads the
            /// module's current values, so the cache starts from what the module already holds.
            /// </summary>
            public HiFiControl(HiFiDAX2APILib.IHiFiDAX2API api)
            {
                // These are defaults, stereo speakers, until RegisterActiveEndpoint fills in the
                // real values.
                FormFactor = (uint)EndpointFormFactor.Speakers;
                ChannelNumber = 2;
                this.api = api;
                parameters.SetCallback(this);
                QueryCurrentParameters();
            }

            /// <summary>
            /// Reads every tuning value from the module into a new set of parameters. Output modes
            /// 6 to 10 are reported as VirtualizerEnable 1, the modes OnChangeVirtualizerEnable
            /// sets when enabling; any other mode gives 0. Any API error stores null instead.
            /// </summary>
            private void QueryCurrentParameters()
            {
                if (api == null)
                    return;
                DAPParameters par = new DAPParameters();
				try
				{
					api.GetSystemGain(out par.SystemGain);
					api.GetCalibrationBoost(out par.CalibrationBoost);
					api.GetVolmaxBoost(out par.VolmaxBoost);
					api.GetPregain(out par.Pregain);
					api.GetPostgain(out par.Postgain);
					api.GetVolumeModelerCalibration(out par.VolumeModelerCalibration);
					api.GetVolumeLevelerOutTarget(out par.VolumeLevelerOutTarget);
					api.GetVolumeLevelerInTarget(out par.VolumeLevelerInTarget);
					api.GetVolumeModelerEnable(out par.VolumeModelerEnable);
					api.GetIeqEnable(out par.IeqEnable);
					api.GetVolumeLevelerEnable(out par.VolumeLevelerEnable);
					api.GetVolumeLevelerAmount(out par.VolumeLevelerAmount);
					api.GetIeqAmount(out par.IeqAmount);
					api.GetIeqBands(
						out par.IeqBandsCount,
						out par.IeqBandsCenters,
						out par.IeqBandsTargets);
					api.GetBassEnhancerEnable(out par.BassEnhancerEnable);
					api.GetBassEnhancerBoost(out par.BassEnhancerBoost);
					api.GetBassEnhancerCutoffFrequency(out par.BassEnhancerCutoffFrequency);
					api.GetBassEnhancerWidth(out par.BassEnhancerWidth);
					api.GetAudioOptimizerBands(
						out par.AudioOptimizerBandsCount,
						out par.AudioOptimizerBandsFreq,
						out par.AudioOptimizerBandsGains[0],
						out par.AudioOptimizerBandsGains[1],
						out par.AudioOptimizerBandsGains[2],
						out par.AudioOptimizerBandsGains[3],
						out par.AudioOptimizerBandsGains[4],
						out par.AudioOptimizerBandsGains[5],
						out par.AudioOptimizerBandsGains[6],
						out par.AudioOptimizerBandsGains[7]);
					api.GetAudioOptimizerEnable(out par.AudioOptimizerEnable);
					api.GetGraphicEqualizerEnable(out par.GraphicEqualizerEnable);
					api.GetGraphicEqualizerBands(
						out par.GraphicEqualizerBandsCount,
						out par.GraphicEqualizerBandsFreq,
						out par.GraphicEqualizerBandsGains);
					api.GetRegulatorTuning(
						out par.RegulatorTuningBandsCount,
						out par.RegulatorTuningBandCenters,
						out par.RegulatorTuningLowThresholds,
						out par.RegulatorTuningHighThresholds,
						out par.RegulatorTuningIsolatedBands);
					api.GetRegulatorEnable(out par.RegulatorEnable);
					api.GetRegulatorSpeakerDistortionEnable(out par.RegulatorSpeakerDistortionEnable);
					api.GetRegulatorRelaxationAmount(out par.RegulatorRelaxationAmount);
					api.GetRegulatorTimbrePreservation(out par.RegulatorTimbrePreservation);
					api.GetRegulatorOverdrive(out par.RegulatorOverdrive);
					api.GetVirtualizerHeadphoneReverbGain(out par.VirtualizerHeadphoneReverbGain);
					api.GetVirtualizerSpeakerAngle(out par.VirtualizerSpeakerAngle);
					api.GetVirtualizerSpeakerStartFreq(out par.VirtualizerSpeakerStartFreq);
					api.GetSurroundDecoderEnable(out par.SurroundDecoderEnable);
					api.GetSurroundBoost(out par.SurroundBoost);
					int outputMode = 1;
					api.GetOutputMode(out outputMode);
					if ((outputMode == 6) ||
						(outputMode == 7) ||
						(outputMode == 8) ||
						(outputMode == 9) ||
						(outputMode == 10))
					{
						par.VirtualizerEnable = 1;
					}
					else
					{
						par.VirtualizerEnable = 0;
					}
				}
				catch (Exception)
				{
					//Ignore API error
                    par = null;
				}

                parameters.op = par;
            }

            // to convert the current state of this class to the parameter structure
            public static explicit operator DAPParameters(HiFiControl control)
            {
                // Returns the cached parameter object itself, not a copy.
                return control.parameters;
            }

            public void Update()
            {
                parameters.UpdateCache();
            }


            /// <summary>
            /// Stores the database tuning in the cached parameters and then calls UpdateCache, the
            /// path NotifyDAPs uses to push settings to the module.
            /// </summary>
            public void Update(DAPParameters param)
            {
                parameters.SetValue(param);
                parameters.UpdateCache();
            }


#region Update APO with changes via DAPControl interface using HiFiControl interface

			/// <summary>
			/// Set by RegisterActiveEndpoint from the device format and used only in
			/// OnChangeVirtualizerEnable; both default to stereo speakers.
			/// </summary>
			public uint ChannelNumber { get; set; }
			public uint FormFactor { get; set; }

            // Delegate events
            public void OnChangeSystemGain(int value)
			{
				if (null != api)
				{
					api.SetSystemGain(value);
				}
			}
			public void OnChangeCalibrationBoost(int value)
			{
				if (null != api)
				{
					api.SetCalibrationBoost(value);
				}
			}
			public void OnChangeVolmaxBoost(int value)
			{
				if (null != api)
				{
					api.SetVolmaxBoost(value);
				}
			}
			public void OnChangePregain(int value)
			{
				if (null != api)
				{
					api.SetPregain(value);
				}
			}
			public void OnChangePostgain(int value)
			{
				if (null != api)
				{
					api.SetPostgain(value);
				}
			}
			public void OnChangeVolumeModelerCalibration(int value)
			{
				if (null != api)
				{
					api.SetVolumeModelerCalibration(value);
				}
			}
			public void OnChangeVolumeLevelerOutTarget(int value)
			{
				if (null != api)
				{
					api.SetVolumeLevelerOutTarget(value);
				}
			}
			public void OnChangeVolumeLevelerInTarget(int value)
			{
				if (null != api)
				{
					api.SetVolumeLevelerInTarget(value);
				}
			}
			public void OnChangeVolumeModelerEnable(int value)
			{
				if (null != api)
				{
					api.SetVolumeModelerEnable(value);
				}
			}
			public void OnChangeIeqEnable(int value)
			{
				if (null != api)
				{
					api.SetIeqEnable(value);
				}
			}
			public void OnChangeVolumeLevelerEnable(int value)
			{
				if (null != api)
				{
					api.SetVolumeLevelerEnable(value);
				}
			}
			public void OnChangeVolumeLevelerAmount(int value)
			{
				if (null != api)
				{
					api.SetVolumeLevelerAmount(value);
				}
			}
			public void OnChangeIeqAmount(int value)
			{
				if (null != api)
				{
					api.SetIeqAmount(value);
				}
			}
			public void OnChangeIeqBands(uint bands, uint[] centers, int[] targets)
			{
				if (null != api)
				{
					api.SetIeqBands(bands, centers, targets);
				}
			}
			public void OnChangeBassEnhancerEnable(int value)
			{
				if (null != api)
				{
					api.SetBassEnhancerEnable(value);
				}
			}
			public void OnChangeBassEnhancerBoost(int value)
			{
				if (null != api)
				{
					api.SetBassEnhancerBoost(value);
				}
			}
			public void OnChangeBassEnhancerCutoffFrequency(uint value)
			{
				if (null != api)
				{
					api.SetBassEnhancerCutoffFrequency(value);
				}
			}
			public void OnChangeBassEnhancerWidth(int value)
			{
				if (null != api)
				{
					api.SetBassEnhancerWidth(value);
				}
			}
			public void OnChangeAudioOptimizerBands(uint bands, uint[] freq,
				int[] gains0,
				int[] gains1,
				int[] gains2,
				int[] gains3,
				int[] gains4,
				int[] gains5,
				int[] gains6,
				int[] gains7)
			{
				if (null != api)
				{
					api.SetAudioOptimizerBands(bands, freq,
						gains0,
						gains1,
						gains2,
						gains3,
						gains4,
						gains5,
						gains6,
						gains7);
				}
			}
			public void OnChangeAudioOptimizerEnable(int value)
			{
				if (null != api)
				{
					api.SetAudioOptimizerEnable(value);
				}
			}
			public void OnChangeGraphicEqualizerEnable(int value)
			{
				if (null != api)
				{
					api.SetGraphicEqualizerEnable(value);
				}
			}
			public void OnChangeGraphicEqualizerBands(uint bands, uint[] freq, int[] gains)
			{
				if (null != api)
				{
					api.SetGraphicEqualizerBands(bands, freq, gains);
				}
			}
			public void OnChangeRegulatorTuning(uint bands, uint[] bandCenters, int[] lowThresholds, int[] highThresholds, int[] isolatedBands)
			{
				if (null != api)
				{
					api.SetRegulatorTuning(bands, bandCenters, lowThresholds, highThresholds, isolatedBands);
				}
			}
			public void OnChangeRegulatorEnable(int value)
			{
				if (null != api)
				{
					api.SetRegulatorEnable(value);
				}
			}
			public void OnChangeRegulatorSpeakerDistortionEnable(int value)
			{
				if (null != api)
				{
					api.SetRegulatorSpeakerDistortionEnable(value);
				}
			}
			public void OnChangeRegulatorRelaxationAmount(int value)
			{
				if (null != api)
				{
					api.SetRegulatorRelaxationAmount(value);
				}
			}
			public void OnChangeRegulatorTimbrePreservation(int value)
			{
				if (null != api)
				{
					api.SetRegulatorTimbrePreservation(value);
				}
			}
			public void OnChangeRegulatorOverdrive(int value)
			{
				if (null != api)
				{
					api.SetRegulatorOverdrive(value);
				}
			}
			public void OnChangeVirtualizerHeadphoneReverbGain(int value)
			{
				if (null != api)
				{
					api.SetVirtualizerHeadphoneReverbGain(value);
				}
			}
			public void OnChangeVirtualizerSpeakerAngle(uint value)
			{
				if (null != api)
				{
					api.SetVirtualizerSpeakerAngle(value);
				}
			}
			public void OnChangeVirtualizerSpeakerStartFreq(uint value)
			{
				if (null != api)
				{
					api.SetVirtualizerSpeakerStartFreq(value);
				}
			}
			public void OnChangeMi2ieqSteeringEnable(int value)
            {
			}
			public void OnChangeMi2dvLevelerSteeringEnable(int value)
            {
            }
			public void OnChangeMi2dialogEnhancerSteeringEnable(int value)
            {
            }
			public void OnChangeMi2surroundCompressorSteeringEnable(int value)
            {
			}
            public void OnChangeSurroundDecoderEnable(int value)
            {
				if (null != api)
				{
					api.SetSurroundDecoderEnable(value);
				}
			}
			public void OnChangeSurroundBoost(int value)
			{
				if (null != api)
				{
					api.SetSurroundBoost(value);
				}
			}
			public void OnChangeDeDucking(int value)
			{
			}
			public void OnChangeDeAmount(int value)
			{
			}
			public void OnChangeDeEnable(int value)
			{
			}
			/// <summary>
			/// Picks the module output mode from ChannelNumber, FormFactor and the enable value.
			/// Example: 2 channels on speakers gives 1 when disabled and 7 when enabled; headphones
			/// give 6 when enabled for channel counts 1 through 5. With 6 or 8 channels on speakers
			/// the mode stays 3 or 5 whatever the value. Any other channel count leaves the module
			/// unchanged.
			/// </summary>
			public void OnChangeVirtualizerEnable(int value)
			{
				if (null != api)
				{
					int outputMode;
					switch (ChannelNumber)
					{
						case 1:
							if (value == 0)
							{
								outputMode = 0;
							}
							else
							{
								if (FormFactor == (int)EndpointFormFactor.Headphones)
                                    outputMode = 6;
								else
                                    outputMode = 7;
							}
							break;
						case 2:
							if (value == 0)
							{
								outputMode = 1;
							}
							else
							{
								if (FormFactor == (int)EndpointFormFactor.Headphones)
                                    outputMode = 6;
								else
                                    outputMode = 7;
							}
							break;
						case 3:
							if (value == 0)
							{
								outputMode = 1;
							}
							else
							{
								if (FormFactor == (int)EndpointFormFactor.Headphones)
                                    outputMode = 6;
								else
                                    outputMode = 8;
							}
							break;
						case 4:
							if (value == 0)
							{
								outputMode = 11;
							}
							else
							{
								if (FormFactor == (int)EndpointFormFactor.Headphones)
                                    outputMode = 6;
								else
                                    outputMode = 9;
							}
							break;
						case 5:
							if (value == 0)
							{
								outputMode = 11;
							}
							else
							{
								if (FormFactor == (int)EndpointFormFactor.Headphones)
                                    outputMode = 6;
								else
                                    outputMode = 10;
							}
							break;
						case 6:
							if (value == 0)
							{
								if (FormFactor == (int)EndpointFormFactor.Headphones)
                                    outputMode = 1;
								else
                                    outputMode = 3;
							}
							else
							{
								if (FormFactor == (int)EndpointFormFactor.Headphones)
                                    outputMode = 6;
								else
                                    outputMode = 3;
							}
							break;
						case 8:
							if (value == 0)
							{
								if (FormFactor == (int)EndpointFormFactor.Headphones)
                                    outputMode = 1;
								else
                                    outputMode = 5;
							}
							else
							{
								if (FormFactor == (int)EndpointFormFactor.Headphones)
                                    outputMode = 6;
								else
                                    outputMode = 5;
							}
							break;
						default:
                            outputMode = -1;
							break;
					}
					if (outputMode != -1)
					{
						api.SetOutputMode(outputMode);
					}
				}
			}
			public void OnChangeVirtualBassMode(int value)
			{
			}
			public void OnChangeVirtualBassSrcFreqs(int lowSrcFreq, int highSrcFreq)
			{
			}
			public void OnChangeVirtualBassOverallGain(int value)
			{
			}
			public void OnChangeVirtualBassSlopeGain(int value)
			{
			}
			public void OnChangeVirtualBassSubgains(int size, int[] subgains)
			{
			}
			public void OnChangeVirtualBassMixFreqs(int lowMixFreq, int highMixFreq)
			{
			}
#endregion
        }

		#endregion

	}
}
