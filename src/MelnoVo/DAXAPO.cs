/*
 * Exposes a COM object that lets a client read a set of audio tuning parameters and be called back
 * when any of them changes. Initialize opens a SqlceControl store, claims a numbered global event,
 * records the device under that number and starts a thread that reloads the parameters through
 * APOControl.Update each time the event is signalled. APOControl holds one
 * DAPParametersWithCallback object, which the getters read, and passes its change calls to the
 * registered IDAXAPOEvents callback, logging each one. Store access is serialized by locking on
 * the db object, and callback swaps by a separate lock.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using System.Threading;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using GalviVia;


namespace MelnoVo
{
    /// <summary>
    /// The CLSID comes from ClassId. With ClassInterfaceType.None no class interface is generated,
    /// so COM clients reach this object only through the interfaces it implements, such as IDAXAPO.
    /// </summary>
    [ComVisible(true)]
    [Guid(ClassId)]
    [ClassInterface(ClassInterfaceType.None)]
    public class DAXAPO : IDAXAPO, IDisposable
    {
        /// <summary>
        /// Attribute arguments must be compile-time constants, so the CLSID is kept as a const
        /// string for the Guid attribute on the class.
        /// </summary>
        internal const string ClassId = "8C474588-C3C3-4BF9-A0A3-856DCB23EBC4";
        internal const string InterfaceId = "68D264E9-DAAE-4078-875E-A4332027867C";
        internal const string EventsId = "7BD4E422-266B-4949-B93A-A798F11EB42E";
        internal const string AppId = "2854582E-CA5F-479E-9560-7C9BA86A639C";

        /// <summary>
        /// Created by the first Initialize call and shared with APOControl. It is also the lock
        /// object for every store call on every thread. It is null again after Dispose.
        /// </summary>
        private SqlceControl db;
        /// <summary>
        /// The named auto-reset event this instance created in RegisterAPONotify. Another party
        /// signals it to announce changed tuning data.
        /// </summary>
        private EventWaitHandle notifyEvent;
        /// <summary>
        /// Runs NotifyThreadProc from the first Initialize call until exitEvent is set.
        /// </summary>
        private Thread notifyThread;
        /// <summary>
        /// Manual-reset, so once set it stays signalled and the notify thread sees it at every
        /// later wait.
        /// </summary>
        private ManualResetEvent exitEvent;

        private APOControl apo;
        /// <summary>
        /// The number of the claimed global event slot and the key for this instance's records in
        /// the store. It stays -1 when no slot could be created.
        /// </summary>
        private int id = -1;

        /// <summary>
        /// Passes false, which releases nothing: the objects the managed path would touch may
        /// already have been finalized.
        /// </summary>
        ~DAXAPO()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the explicit path releases anything. Each field is nulled after disposal, so a
        /// second call does no work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // free managed resources
                if (exitEvent != null)
                {
                    // stops the notify thread when Uninitialize was not called
                    exitEvent.Set();
                    // The event is set before it is disposed, so a notify thread still waiting is
                    // released with index 0 and leaves its loop.
                    exitEvent.Dispose();
                    exitEvent = null;
                }
                if (notifyEvent != null)
                {
                    notifyEvent.Dispose();
                    notifyEvent = null;
                }
                if (db != null)
                {
                    db.Dispose();
                    db = null;
                }
            }

            // Once Dispose(true) has run, the finalizer is suppressed and never runs for this
            // object.
            if (disposing) GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The first call creates the store, claims a slot and starts the notify thread. Later
        /// calls keep those and only build a new APOControl and load it. Any exception is swallowed
        /// and false is returned, and whatever was built before the throw stays in place.
        /// </summary>
        public bool Initialize(string deviceId, int formFactor, string friendlyName, string version)
        {
            bool bRet = false;

            try
            {
                if (db == null)
                {
                    db = new SqlceControl();
                    db.Initialize(false);

                    // Must follow the creation of db, because RegisterAPONotify locks on db and
                    // writes to it.
                    RegisterAPONotify(deviceId, formFactor, friendlyName, version);

                    // Must exist before the thread starts. The thread copies exitEvent into its
                    // handle array, a null entry makes WaitAny throw, and the thread's catch would
                    // then end it at once.
                    exitEvent = new ManualResetEvent(false);

                    // The thread starts before apo is assigned below, which is why
                    // NotifyThreadProc checks apo for null.
                    notifyThread = new Thread(NotifyThreadProc);
                    notifyThread.Start();
                }

                // A new APOControl starts with a new parameters object and no callback, so a
                // callback registered through an earlier instance is not carried over.
                apo = new APOControl(db, id);
                // Loads the stored values right away, so the getters return real data as soon as
                // Initialize returns true.
                apo.Update();

                bRet = true;
            }
            catch (Exception)
            {
            }

            return bRet;
        }

        /// <summary>
        /// The order matters. The thread is stopped and joined first, then the record is removed
        /// while the store is still open, and the store is released last.
        /// </summary>
        public void Uninitialize()
        {
            if (exitEvent != null) exitEvent.Set();
            // Join waits until the thread has left NotifyThreadProc, so no Update can reach db
            // after Dispose below releases it.
            if (notifyThread != null) notifyThread.Join();

            // Removes this instance's record under id, using db before Dispose sets it to null.
            UnregisterAPONotify();

            // Stops further forwarding. This needs apo, so it expects an earlier Initialize that
            // got as far as creating APOControl.
            apo.SetAPOCallback(null);

            Dispose();
            GC.Collect();
        }

        /// <summary>
        /// Writes the arrays to the store under this instance's id. The lock serializes this with
        /// Update on the notify thread. Locking a null db throws ArgumentNullException, which is
        /// what happens before Initialize or after Uninitialize.
        /// </summary>
        public void SetVisualizationData(float[] gain, float[] excitation)
        {
            // synchronize access between threads
            lock (db)
            {
                // Both arrays are passed on unchanged. Checking their lengths is left to the
                // store.
                db.SetVisualizationData(id, gain, excitation);
            }
        }

        /// <summary>
        /// Replaces any earlier callback, so only one IDAXAPOEvents receives changes at a time.
        /// </summary>
        public void RegisterCallback(IDAXAPOEvents cb)
        {
            apo.SetAPOCallback(cb);
        }

        /// <summary>
        /// Reloads now without waiting for a signal on the notify event.
        /// </summary>
        public void ForceUpdate()
        {
            apo.ForceUpdate();
        }

        /// <summary>
        /// After the swap to null returns, no change call is forwarded to the old callback.
        /// </summary>
        public void UnregisterCallback()
        {
            apo.SetAPOCallback(null);
            GC.Collect();
        }


        /// <summary>
        /// Every getter reads apo.param, the object that Update reloads on the notify thread. Two
        /// reads in a row can therefore see values from different reloads, and all getters expect
        /// apo to have been created by Initialize.
        /// </summary>
        public int SystemGain { get { return apo.param.SystemGain; } }
        public int CalibrationBoost { get { return apo.param.CalibrationBoost; } }
        public int VolmaxBoost { get { return apo.param.VolmaxBoost; } }
        public int Pregain { get { return apo.param.Pregain; } }
        public int Postgain { get { return apo.param.Postgain; } }
        public int VolumeModelerCalibration { get { return apo.param.VolumeModelerCalibration; } }
        public int VolumeLevelerOutTarget { get { return apo.param.VolumeLevelerOutTarget; } }
        public int VolumeLevelerInTarget { get { return apo.param.VolumeLevelerInTarget; } }
        public int VolumeModelerEnable { get { return apo.param.VolumeModelerEnable; } }
        public int IeqEnable { get { return apo.param.IeqEnable; } }
        public int VolumeLevelerEnable { get { return apo.param.VolumeLevelerEnable; } }
        public int VolumeLevelerAmount { get { return apo.param.VolumeLevelerAmount; } }
        public int IeqAmount { get { return apo.param.IeqAmount; } }
        /// <summary>
        /// Returns the band count and the two arrays as apo.param currently holds them.
        /// </summary>
        public void GetIeqBands(out uint bands, out uint[] centers, out int[] targets)
        {
            bands = apo.param.IeqBandsCount;
            centers = apo.param.IeqBandsCenters;
            targets = apo.param.IeqBandsTargets;
        }
        public int BassEnhancerEnable { get { return apo.param.BassEnhancerEnable; } }
        public int BassEnhancerBoost { get { return apo.param.BassEnhancerBoost; } }
        public uint BassEnhancerCutoffFrequency { get { return apo.param.BassEnhancerCutoffFrequency; } }
        public int BassEnhancerWidth { get { return apo.param.BassEnhancerWidth; } }
        /// <summary>
        /// Rows of AudioOptimizerBandsGains beyond the eighth are not returned. Rows it does not
        /// have come back as null.
        /// </summary>
        public void GetAudioOptimizerBands(
            out uint bands,
            out uint[] freq,
            out int[] gains0,
            out int[] gains1,
            out int[] gains2,
            out int[] gains3,
            out int[] gains4,
            out int[] gains5,
            out int[] gains6,
            out int[] gains7)
        {
            bands = apo.param.AudioOptimizerBandsCount;
            freq = apo.param.AudioOptimizerBandsFreq;

            var gains = apo.param.AudioOptimizerBandsGains;
            // Each output is filled only when that row exists. For example, a 3-row gains array
            // fills gains0 to gains2 and leaves gains3 to gains7 null, and a null gains array
            // makes all eight null.
            gains0 = ((gains != null) && (gains.Length > 0)) ? gains[0] : null;
            gains1 = ((gains != null) && (gains.Length > 1)) ? gains[1] : null;
            gains2 = ((gains != null) && (gains.Length > 2)) ? gains[2] : null;
            gains3 = ((gains != null) && (gains.Length > 3)) ? gains[3] : null;
            gains4 = ((gains != null) && (gains.Length > 4)) ? gains[4] : null;
            gains5 = ((gains != null) && (gains.Length > 5)) ? gains[5] : null;
            gains6 = ((gains != null) && (gains.Length > 6)) ? gains[6] : null;
            gains7 = ((gains != null) && (gains.Length > 7)) ? gains[7] : null;
        }

        public int AudioOptimizerEnable { get { return apo.param.AudioOptimizerEnable; } }
        public int GraphicEqualizerEnable { get { return apo.param.GraphicEqualizerEnable; } }
        /// <summary>
        /// Same shape as GetIeqBands: a count followed by frequency and gain arrays read from
        /// apo.param.
        /// </summary>
        public void GetGraphicEqualizerBands(out uint bands, out uint[] freq, out int[] gains)
        {
            bands = apo.param.GraphicEqualizerBandsCount;
            freq = apo.param.GraphicEqualizerBandsFreq;
            gains = apo.param.GraphicEqualizerBandsGains;
        }
        /// <summary>
        /// Five values read from apo.param in one call. They can still come from different reloads
        /// if the notify thread updates in between.
        /// </summary>
        public void GetRegulatorTuning(out uint bands, out uint[] bandCenters, out int[] lowThresholds, out int[] highThresholds, out int[] isolatedBands)
        {
            bands = apo.param.RegulatorTuningBandsCount;
            bandCenters = apo.param.RegulatorTuningBandCenters;
            lowThresholds = apo.param.RegulatorTuningLowThresholds;
            highThresholds = apo.param.RegulatorTuningHighThresholds;
            isolatedBands = apo.param.RegulatorTuningIsolatedBands;
        }

        public int RegulatorEnable { get { return apo.param.RegulatorEnable; } }
        public int RegulatorSpeakerDistortionEnable { get { return apo.param.RegulatorSpeakerDistortionEnable; } }
        public int RegulatorRelaxationAmount { get { return apo.param.RegulatorRelaxationAmount; } }
        public int RegulatorTimbrePreservation { get { return apo.param.RegulatorTimbrePreservation; } }
        public int RegulatorOverdrive { get { return apo.param.RegulatorOverdrive; } }
        public int VirtualizerHeadphoneReverbGain { get { return apo.param.VirtualizerHeadphoneReverbGain; } }
        public uint VirtualizerSpeakerAngle { get { return apo.param.VirtualizerSpeakerAngle; } }
        public uint VirtualizerSpeakerStartFreq { get { return apo.param.VirtualizerSpeakerStartFreq; } }
        public int Mi2ieqSteeringEnable { get { return apo.param.Mi2ieqSteeringEnable; } }
        public int Mi2dvLevelerSteeringEnable { get { return apo.param.Mi2dvLevelerSteeringEnable; } }
        public int Mi2dialogEnhancerSteeringEnable { get { return apo.param.Mi2dialogEnhancerSteeringEnable; } }
        public int Mi2surroundCompressorSteeringEnable { get { return apo.param.Mi2surroundCompressorSteeringEnable; } }
        public int SurroundDecoderEnable { get { return apo.param.SurroundDecoderEnable; } }
        public int SurroundBoost { get { return apo.param.SurroundBoost; } }
        public int DeDucking { get { return apo.param.DeDucking; } }
        public int DeAmount { get { return apo.param.DeAmount; } }
        public int DeEnable { get { return apo.param.DeEnable; } }
        public int VirtualizerEnable { get { return apo.param.VirtualizerEnable; } }
        public int VirtualBassMode { get { return apo.param.VirtualBassMode; } }
        /// <summary>
        /// Low and high source frequencies are stored as two separate fields and returned as a
        /// pair.
        /// </summary>
        public void GetVirtualBassSrcFreqs(out int lowSrcFreq, out int highSrcFreq)
        {
            lowSrcFreq = apo.param.VirtualBassSrcFreqsLow;
            highSrcFreq = apo.param.VirtualBassSrcFreqsHigh;
        }
        public int VirtualBassOverallGain { get { return apo.param.VirtualBassOverallGain; } }
        public int VirtualBassSlopeGain { get { return apo.param.VirtualBassSlopeGain; } }
        /// <summary>
        /// The size comes from VirtualBassSubgainsCount and is not derived from the array length.
        /// </summary>
        public void GetVirtualBassSubgains(out int size, out int[] subgains)
        {
            size = apo.param.VirtualBassSubgainsCount;
            subgains = apo.param.VirtualBassSubgains;
        }
        /// <summary>
        /// Low and high mix frequencies, read as a pair like the source frequencies.
        /// </summary>
        public void GetVirtualBassMixFreqs(out int lowMixFreq, out int highMixFreq)
        {
            lowMixFreq = apo.param.VirtualBassMixFreqsLow;
            highMixFreq = apo.param.VirtualBassMixFreqsHigh;
        }

        /// <summary>
        /// Finds the lowest free numbered global event name, creates the event, and records this
        /// device in the store under that number.
        /// </summary>
        private void RegisterAPONotify(string deviceId, int formFactor, string friendlyName, string version)
        {
            // The account is given by name. The rule grants full control to it, so processes under
            // any account can open and signal the event.
            string userAccount = "Everyone";
            EventWaitHandleSecurity eventSecurity = new EventWaitHandleSecurity();
            EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(
                userAccount, 
                EventWaitHandleRights.FullControl, 
                AccessControlType.Allow);
            eventSecurity.AddAccessRule(rule);

            // Tries the suffixes 0 to 9999 in order and stops at the first one whose event did not
            // exist yet.
            for (int i = 0; i < 10000; i++)
            {
                // The Global\ prefix puts the name in the global kernel namespace, so processes in
                // other sessions see the same event.
                string eventName = "Global\\DAX2{ACD76FCB-ABEC-4EE2-A3FC-6A8C76854713}_" + i;
                bool createdNew = false;

                try
                {
                    // createdNew is true only when this call made the event. If the name exists,
                    // the constructor opens the existing event. If it throws, createdNew stays
                    // false and notifyEvent keeps the handle from an earlier pass.
                    notifyEvent = new EventWaitHandle(false, EventResetMode.AutoReset, eventName, out createdNew, eventSecurity);
                }
                catch (Exception)
                {
                }

                // The slot is held by another instance, so the handle is closed and the next
                // number is tried.
                if (!createdNew)
                {
                    // The null check covers the first pass, where the constructor threw before
                    // notifyEvent was ever assigned.
                    if (notifyEvent != null) notifyEvent.Close();
                }
                else
                {
                    // For example, if the events ending in _0 and _1 exist and _2 does not, this
                    // instance gets id 2 and keeps the _2 event open in notifyEvent.
                    id = i;

                    // synchronize access between threads
                    lock (db)
                    {
                        // The record under this id is removed before the new one is written, so
                        // whatever was stored for this number earlier is dropped first.
                        db.UnregisterAPONotify(id);
                        db.RegisterAPONotify(id, deviceId, formFactor, friendlyName, version);
                    }

                    // Leaves the loop with notifyEvent holding the newly created event, which
                    // NotifyThreadProc waits on.
                    break;
                }
            }
        }

        /// <summary>
        /// Removes the record under id while holding the store lock. It needs db to still be
        /// non-null.
        /// </summary>
        private void UnregisterAPONotify()
        {
            // synchronize access between threads
            lock (db)
            {
                db.UnregisterAPONotify(id);
            }
        }

        /// <summary>
        /// Waits on two events until exitEvent is signalled, and reloads the parameters on each
        /// notification.
        /// </summary>
        private void NotifyThreadProc()
        {
            // Index order matters: WaitAny returns the lowest index among signalled handles, so a
            // set exitEvent wins over a pending notification.
            WaitHandle[] handles = new WaitHandle[2];
            handles[0] = exitEvent;
            handles[1] = notifyEvent;

            int eventId = 0;

            try
            {
                do
                {
                    // There is no timeout, so this blocks until one of the two events is
                    // signalled.
                    eventId = WaitHandle.WaitAny(handles);

                    switch (eventId)
                    {
                        // exit event
                        case 0:
                            // Index 0 makes the loop condition false, so the thread returns.
                            break;

                        // notification
                        case 1:
                            // The event is auto-reset, so several signals that arrive before the
                            // next wait collapse into a single Update. Before the first Initialize has
                            // made apo there is nothing to update: its own Update reads the change.
                            apo?.Update();
                            break;

                        // An infinite WaitAny over two handles returns only 0 or 1, so this branch
                        // is not taken.
                        default:
                            break;
                    }

                    // exit on terminate event
                } while (eventId != 0);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Holds one instance's parameters, reloads them from the store, and passes each
        /// per-parameter change to the current IDAXAPOEvents callback, writing a log line for each
        /// call it passes on.
        /// </summary>
        public class APOControl : IDAPEvents
        {
            /// <summary>
            /// The same store object DAXAPO created. All store calls here lock on it.
            /// </summary>
            private SqlceControl db;
            /// <summary>
            /// The slot number that GetTuningData reads by.
            /// </summary>
            private int apoId;
            private string endpointName;

            /// <summary>
            /// Lives as long as this APOControl. Its values are what the param property returns.
            /// </summary>
            private DAPParametersWithCallback localParameters = new DAPParametersWithCallback();
            private IDAXAPOEvents apoCallback = null;
            /// <summary>
            /// A lock separate from db, so a slow client callback does not block store access and
            /// store access does not block callback swaps.
            /// </summary>
            private object apoCallbackLock = new object();

            /// <summary>
            /// Wires localParameters to call back into this object, then keeps the store and slot
            /// number.
            /// </summary>
            public APOControl(SqlceControl db, int apoId)
            {
                // register internal callback
                localParameters.SetCallback(this);

                this.db = db;
                this.apoId = apoId;

                // synchronize access between threads
                lock (this.db)
                {

                }
            }

            /// <summary>
            /// Reads the stored tuning for apoId into localParameters under the store lock, then
            /// calls UpdateCache on it.
            /// </summary>
            public void Update()
            {
                DAPParameters parameters;
                
                // synchronize access between threads
                lock (db)
                {
                    // copy local client parameters
                    parameters = localParameters;

                    // read the updated DAP parameters
                    db.GetTuningData(apoId, ref parameters);
                }

                // update the latest params
                localParameters.UpdateCache();
            }

            public void ForceUpdate()
            {
                // Clears op on the shared parameters object, then takes the same path as Update.
                localParameters.op = null;
                Update();
            }

            /// <summary>
            /// Returns the live object, not a snapshot, so callers see later reloads.
            /// </summary>
            public GalviVia.DAPParameters param { get { return localParameters; } }

            /// <summary>
            /// The swap takes the same lock the OnChange methods hold while they call out. It
            /// therefore waits for a forward in progress, and after it returns the old callback is
            /// not called again.
            /// </summary>
            public void SetAPOCallback(IDAXAPOEvents cb)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    apoCallback = cb;
                }
            }

            /// <summary>
            /// Runs once per process, before the first APOControl is used. It turns logging on only
            /// when a LogConfig.txt file sits next to this assembly. Any failure leaves logging
            /// off.
            /// </summary>
            static APOControl() 
            {
                try
                {
                    string filename = null;
                    string logPath = "LogConfig.txt";

                    // CodeBase is a file URI whose path is percent-escaped. For example, a space
                    // in a folder name appears as %20 until UnescapeDataString decodes it.
                    UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                    filename = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));

                    // Without the file the log name stays null, which LogMessage treats as off.
                    if (filename != null && File.Exists(Path.Combine(filename, logPath)))
                    {
                        using (StreamReader sr = new StreamReader(Path.Combine(filename, logPath)))
                        {
                            // Only the first line is used, trimmed. For an empty file ReadLine
                            // returns null, Trim throws, and the catch leaves logging off.
                            defaultLogFileName = sr.ReadLine().Trim();
                        }
                    }
                }
                catch (Exception) { }
            }
            
            /// <summary>
            /// Shared by all instances. Null means no log is written.
            /// </summary>
            private static string defaultLogFileName;
            /// <summary>
            /// Appends one line per call. It returns at once when logging is off or eventname is
            /// null. Every I/O error is swallowed, so logging never breaks a forward.
            /// </summary>
            public void LogMessage(String eventname, String value)
            {
                try
                {
                    if (defaultLogFileName == null || eventname == null)
                        return;

                    // A null value is written as the text null rather than skipped.
                    value = value == null ? "null" : value;
                    // AppendText creates the file if needed, and a relative path resolves against
                    // the process's current directory. The file is opened and closed for each
                    // line.
                    using (StreamWriter w = File.AppendText(defaultLogFileName))
                        w.WriteLine(String.Format("{0} # {1} # {2} # {3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), endpointName, eventname, value));
                }
                catch (Exception) { } //catch silently!
            }

            /// <summary>
            /// Every OnChange method follows this pattern: forward under apoCallbackLock, then log.
            /// Nothing is logged when no callback is set. If the callback throws, the log line is
            /// skipped and the exception reaches the caller after the lock is released.
            /// </summary>
            public void OnChangeSystemGain(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeSystemGain(value);
                        // The event name comes from the method name. For example,
                        // OnChangeSystemGain becomes SystemGain.
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeCalibrationBoost(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeCalibrationBoost(value);
                        // Logged as CalibrationBoost, derived the same way as in
                        // OnChangeSystemGain.
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeVolmaxBoost(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVolmaxBoost(value);
                        // Logged as VolmaxBoost.
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangePregain(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangePregain(value);
                        // The log name comes from reflection, so renaming this method changes the
                        // event name in the log.
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangePostgain(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangePostgain(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeVolumeModelerCalibration(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVolumeModelerCalibration(value);
                        // Logged as VolumeModelerCalibration.
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeVolumeLevelerOutTarget(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVolumeLevelerOutTarget(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeVolumeLevelerInTarget(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        // Logged as VolumeLevelerInTarget.
                        apoCallback.OnChangeVolumeLevelerInTarget(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeVolumeModelerEnable(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVolumeModelerEnable(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeIeqEnable(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeIeqEnable(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeVolumeLevelerEnable(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVolumeLevelerEnable(value);
                        // Uses a fixed name, VolumeLevelerEnableLowLevel, instead of the method
                        // name, so this event is logged under a different label from its getter.
                        LogMessage("VolumeLevelerEnableLowLevel", value.ToString());
                    }
                }
            }

            public void OnChangeVolumeLevelerAmount(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVolumeLevelerAmount(value);
                        // Logged as VolumeLevelerAmount.
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeIeqAmount(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeIeqAmount(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            /// <summary>
            /// The arrays are forwarded first, then rendered for the log.
            /// </summary>
            public void OnChangeIeqBands(uint bands, uint[] centers, int[] targets)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeIeqBands(bands, centers, targets);
                        // Arrays are joined with single spaces. For example, bands 2, centers
                        // {100, 1000} and targets {3, -2} give "bands = 2 | centers = 100 1000 |
                        // targets = 3 -2".
                        var str = String.Format(
                            "bands = {0} | centers = {1} | targets = {2}",
                            bands,
                            centers == null ? "null" : String.Join(" ", centers),
                            targets == null ? "null" : String.Join(" ", targets));
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), str);
                    }
                }
            }

            public void OnChangeBassEnhancerEnable(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeBassEnhancerEnable(value);
                        // Uses a fixed name, BassEnhancerEnableLowLevel, instead of the method
                        // name.
                        LogMessage("BassEnhancerEnableLowLevel", value.ToString());
                    }
                }
            }

            public void OnChangeBassEnhancerBoost(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeBassEnhancerBoost(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeBassEnhancerCutoffFrequency(uint value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeBassEnhancerCutoffFrequency(value);
                        // The uint value is logged in decimal, the same as the int values.
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeBassEnhancerWidth(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeBassEnhancerWidth(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            /// <summary>
            /// Takes up to eight gain rows as separate arrays, matching the shape of
            /// GetAudioOptimizerBands.
            /// </summary>
            public void OnChangeAudioOptimizerBands(
                uint bands,
                uint[] freq,
                int[] gains0,
                int[] gains1,
                int[] gains2,
                int[] gains3,
                int[] gains4,
                int[] gains5,
                int[] gains6,
                int[] gains7)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeAudioOptimizerBands(bands, freq, gains0, gains1, gains2, gains3, gains4, gains5, gains6, gains7);
                        // Builds one line with each array space-joined and separated by " | ". A
                        // null row is written as null, so a short table shows as trailing gainsN =
                        // null fields.
                        StringBuilder sb = new StringBuilder("bands = " + bands + " | ");
                        sb.Append("freq = " + (freq == null ? "null" : String.Join(" ", freq)) + " | ");
                        sb.Append("gains0 = " + (gains0 == null ? "null" : String.Join(" ", gains0)) + " | ");
                        sb.Append("gains1 = " + (gains1 == null ? "null" : String.Join(" ", gains1)) + " | ");
                        sb.Append("gains2 = " + (gains2 == null ? "null" : String.Join(" ", gains2)) + " | ");
                        sb.Append("gains3 = " + (gains3 == null ? "null" : String.Join(" ", gains3)) + " | ");
                        sb.Append("gains4 = " + (gains4 == null ? "null" : String.Join(" ", gains4)) + " | ");
                        sb.Append("gains5 = " + (gains5 == null ? "null" : String.Join(" ", gains5)) + " | ");
                        sb.Append("gains6 = " + (gains6 == null ? "null" : String.Join(" ", gains6)) + " | ");
                        sb.Append("gains7 = " + (gains7 == null ? "null" : String.Join(" ", gains7)));
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), sb.ToString());
                    }
                }
            }

            public void OnChangeAudioOptimizerEnable(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        // Logged as AudioOptimizerEnable.
                        apoCallback.OnChangeAudioOptimizerEnable(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeGraphicEqualizerEnable(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeGraphicEqualizerEnable(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeGraphicEqualizerBands(uint bands, uint[] freq, int[] gains)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeGraphicEqualizerBands(bands, freq, gains);
                        // The same line layout as the audio optimizer bands, with a single gains
                        // field.
                        StringBuilder sb = new StringBuilder("bands = " + bands + " | ");
                        sb.Append("freq = " + (freq == null ? "null" : String.Join(" ", freq)) + " | ");
                        sb.Append("gains = " + (gains == null ? "null" : String.Join(" ", gains)));
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), sb.ToString());
                    }
                }
            }

            /// <summary>
            /// Forwards all five tuning values in one call and logs them as one line.
            /// </summary>
            public void OnChangeRegulatorTuning(uint bands, uint[] bandCenters, int[] lowThresholds, int[] highThresholds, int[] isolatedBands)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeRegulatorTuning(bands, bandCenters, lowThresholds, highThresholds, isolatedBands);
                        // For example, 1 band with a center of 500 gives a line that starts with
                        // "bands = 1 | bandCenters = 500".
                        StringBuilder sb = new StringBuilder("bands = " + bands + " | ");
                        sb.Append("bandCenters = " + (bandCenters == null ? "null" : String.Join(" ", bandCenters)) + " | ");
                        sb.Append("lowThresholds = " + (lowThresholds == null ? "null" : String.Join(" ", lowThresholds)) + " | ");
                        sb.Append("highThresholds = " + (highThresholds == null ? "null" : String.Join(" ", highThresholds)) + " | ");
                        sb.Append("isolatedBands = " + (isolatedBands == null ? "null" : String.Join(" ", isolatedBands)));
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), sb.ToString());
                    }
                }
            }

            public void OnChangeRegulatorEnable(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeRegulatorEnable(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeRegulatorSpeakerDistortionEnable(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeRegulatorSpeakerDistortionEnable(value);
                        // Logged as RegulatorSpeakerDistortionEnable.
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeRegulatorRelaxationAmount(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeRegulatorRelaxationAmount(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeRegulatorTimbrePreservation(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeRegulatorTimbrePreservation(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeRegulatorOverdrive(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeRegulatorOverdrive(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeVirtualizerHeadphoneReverbGain(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVirtualizerHeadphoneReverbGain(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeVirtualizerSpeakerAngle(uint value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVirtualizerSpeakerAngle(value);
                        // The unsigned angle is logged in decimal.
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeVirtualizerSpeakerStartFreq(uint value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVirtualizerSpeakerStartFreq(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeMi2ieqSteeringEnable(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeMi2ieqSteeringEnable(value);
                        // Logged as Mi2ieqSteeringEnable, with the case taken from the method
                        // name.
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeMi2dvLevelerSteeringEnable(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeMi2dvLevelerSteeringEnable(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeMi2dialogEnhancerSteeringEnable(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeMi2dialogEnhancerSteeringEnable(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeMi2surroundCompressorSteeringEnable(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeMi2surroundCompressorSteeringEnable(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeSurroundDecoderEnable(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeSurroundDecoderEnable(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeSurroundBoost(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeSurroundBoost(value);
                        // Logged as SurroundBoost.
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeDeDucking(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeDeDucking(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeDeAmount(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeDeAmount(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeDeEnable(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeDeEnable(value);
                        // Logged as DeEnable.
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeVirtualizerEnable(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVirtualizerEnable(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeVirtualBassMode(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVirtualBassMode(value);
                        // Logged as VirtualBassMode.
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeVirtualBassSrcFreqs(int lowSrcFreq, int highSrcFreq)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVirtualBassSrcFreqs(lowSrcFreq, highSrcFreq);
                        // Both numbers go into one value field. For example, 40 and 120 give
                        // "lowSrcFreq = 40 | highSrcFreq = 120".
                        StringBuilder sb = new StringBuilder("lowSrcFreq = " + lowSrcFreq + " | highSrcFreq = " + highSrcFreq);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), sb.ToString());
                    }
                }
            }

            public void OnChangeVirtualBassOverallGain(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVirtualBassOverallGain(value);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            public void OnChangeVirtualBassSlopeGain(int value)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVirtualBassSlopeGain(value);
                        // Logged as VirtualBassSlopeGain.
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), value.ToString());
                    }
                }
            }

            /// <summary>
            /// The size is passed as given and is not checked against subgains.Length.
            /// </summary>
            public void OnChangeVirtualBassSubgains(int size, int[] subgains)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVirtualBassSubgains(size, subgains);
                        // For example, size 3 with subgains {1, 2, 3} gives "size = 3 | subgains =
                        // 1 2 3".
                        StringBuilder sb = new StringBuilder("size = " + size + " | ");
                        sb.Append("subgains = " + (subgains == null ? "null" : String.Join(" ", subgains)));
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), sb.ToString());
                    }
                }
            }

            public void OnChangeVirtualBassMixFreqs(int lowMixFreq, int highMixFreq)
            {
                // synchronize access between threads
                lock (apoCallbackLock)
                {
                    if (apoCallback != null)
                    {
                        apoCallback.OnChangeVirtualBassMixFreqs(lowMixFreq, highMixFreq);
                        // The same layout as the source frequencies, for example "lowMixFreq = 40
                        // | highMixFreq = 120".
                        StringBuilder sb = new StringBuilder("lowMixFreq = " + lowMixFreq + " | highMixFreq = " + highMixFreq);
                        LogMessage(MethodBase.GetCurrentMethod().Name.Replace("OnChange", ""), sb.ToString());
                    }
                }
            }
        }
    }
}
