/*
 * Wraps an Ocularis adapter as a COM-visible object that a host polls for camera alerts and status
 * changes and uses to run PTZ presets. Connect logs in and builds a map from each recorder to its
 * cameras. It then asks the first camera of each recorder for a live URL and waits up to about 15
 * seconds for those URLs to appear. Only after that does it subscribe to updates and attach
 * OnUpdateReceived. That handler runs on the adapter's side and turns motion events and camera
 * status changes into OcuEvent values on a shared queue, which the host drains with HasEvent and
 * GetNextEvent. Each public method catches its exceptions, writes them to a size-capped log and
 * returns a fallback value.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Ocularis;
using OCAdapter;

namespace OcuEventMonitor
{
    /// <summary>
    /// One queued notification. In this file both isAdapterNotCamera and isStatusNotEvent are
    /// always set to false. alertId is one of "_motion", "_enabled" or "_disabled".
    /// </summary>
    public struct OcuEvent
    {
        public bool isAdapterNotCamera;
        public string deviceId;
        public bool isStatusNotEvent;
        public AdapterStatus adapterStatus;
        public CameraStatus cameraStatus;
        public string alertId;
        public string alertName;
    }

    public enum AdapterStatus
    {
        UNKNOWN = 0,
        CONNECTED,
        DISCONNECTED,
        FAILED_TEMP,
        FAILED_PERM,
        IN_PROGRESS
    }

    public enum CameraStatus
    {
        UNKNOWN = 0,
        ONLINE,
        OFFLINE,
        ENABLED,
        DISABLED,
        NOT_RESPONDING,
        RESPONDING,
        /// <summary>
        /// GetCameraStatus returns this for any id with no recorded status. The update handler also
        /// uses it for system states it does not map.
        /// </summary>
        NO_SUCH_CAMERA = 999
    }

    /// <summary>
    /// Connect has to succeed before the other members can reach the adapter. HasEvent and
    /// GetNextEvent form a polling pair over one queue.
    /// </summary>
    public interface IOcuEvents
    {
        bool isConnected();
        bool Connect(string ipAddress, string userName, string password, string logDirectory, bool ignoreEvents);  
        bool isOnline();
        string GetOcuVersion();
        bool HasEvent();
        OcuEvent GetNextEvent();
        CameraStatus GetCameraStatus(string cameraUuid);

        int GetNumPresets(string cameraUuid);
        string GetPresetName(string cameraUuid, int presetIndex);
        bool SelectPreset(string cameraUuid, int presetIndex);
    }

    /// <summary>
    /// These fixed Guid and ProgId values are how COM clients find and create this class, so
    /// changing them breaks existing registrations.
    /// </summary>
    [ComVisible(true)]
    [Guid("0F6A99FE-34CC-3EA2-8C59-E2381DB5D920")]
    [ProgId("OcuEventMonitor.OcuEvents.1")]
    
    public class OcuEvents : IOcuEvents
    {
        /// <summary>
        /// Size limit in bytes. Once the log file grows past it, Log deletes the file and starts a
        /// new one.
        /// </summary>
        private const long MAX_LOG_SIZE = 500000;

        /// <summary>
        /// Null until Connect runs and set back to null after a failed login. Otherwise it is kept
        /// and reused by later Connect calls.
        /// </summary>
        OCAdapter.OCAdapter _adapter = null;

        /// <summary>
        /// The adapter's callback fills this queue while the host's calls drain it. Each access
        /// goes through Queue.Synchronized, whose wrappers all lock the same underlying SyncRoot,
        /// so separately created wrappers still exclude each other.
        /// </summary>
        Queue eventsQueue = new Queue();

        /// <summary>
        /// Last status seen per camera id. Only the camera-status branch of OnUpdateReceived writes
        /// it, both to suppress repeats and to answer GetCameraStatus.
        /// </summary>
        ConcurrentDictionary<string, CameraStatus> cameraStatus = new ConcurrentDictionary<string, CameraStatus>();

        /// <summary>
        /// Recorder id mapped to the ids of its cameras. Connect fills it and only reads the first
        /// id of each list.
        /// </summary>
        Dictionary<string, List<string>> nvrsToCameras = new Dictionary<string, List<string>>();

        private bool connected = false;
        private bool ignoreEvents = false;

        /// <summary>
        /// Returns the result of the last login only. It does not ask the server; isOnline does
        /// that.
        /// </summary>
        public bool isConnected()
        {
            try
            {
                return connected;
            }
            catch (Exception e)
            {
                Log("isConnected Exception:" + e.Message + " - " + e.StackTrace);
                return false;
            }
        }

        public bool isOnline()
        {
            try
            {
                if (_adapter == null)
                    return false;
                if (_adapter.GetServerVersionString().Trim() == "1.0.0.0")
                    return false;
                return true;
            }
            catch (Exception e)
            {
                Log("isOnline Exception:" + e.Message + " - " + e.StackTrace);
                return false;
            }
        }

        public string GetOcuVersion()
        {
            try
            {
                // Before Connect, _adapter is null, so this line throws and the method returns an
                // empty string.
                string serverVersion = _adapter.GetServerVersionString().Trim();
                if (serverVersion == "1.0.0.0")
                    return "";
                return serverVersion;
            }
            catch (Exception e)
            {
                Log("GetOcuVersion Exception:" + e.Message + " - " + e.StackTrace);
                return "";
            }
        }

        public bool Connect(string ipAddress, string userName, string password, string logDirectory, bool ignoreEvents)
        {
            try
            {
                // The directory is joined with no separator, so it needs a trailing slash. For
                // example, "logs/" gives "logs/OcuEventMonitor.log".
                logFileName = logDirectory + "OcuEventMonitor.log";
                Log("EVENT THREAD LOGON --------------------");
                this.ignoreEvents = ignoreEvents;
                // A reused adapter keeps its earlier subscriptions, which is why the delegate is
                // removed before it is attached again below.
                if (_adapter == null)
                {
                    Log("Loading OCAdapter");
                    _adapter = new OCAdapter.OCAdapter();
                }
                Log("OCAdapter Login");
                // Basic authentication with a 30-second timeout. Success_WithError is still
                // treated as connected.
                var res = _adapter.Login(ipAddress, userName, password, Authentication.Basic_Authentication, TimeSpan.FromSeconds(30));
                if (res == Ocularis.LoginResult.Failure)
                {
                    Log("Login failed");
                    // Dropping the adapter makes the next Connect build a fresh one.
                    _adapter = null;
                    connected = false;
                    return false;
                }
                else if (res == LoginResult.Success_WithError)
                {
                    Log("Login SuccessWithError");
                    connected = true;
                }
                else
                {
                    Log("Logged in");
                    connected = true;
                }

                // Initialize adapter map
                var basicprotocol = _adapter.Protocol();
                Log("Base protocol: '" + basicprotocol + "'");
                // For each recorder, every camera is scanned and matched on the ID of its adapter
                // driver, so the work grows as recorders times cameras.
                foreach (OCAdapter.OCNVRWrapper wrapper in _adapter.NVRs)
                {
                    Log(string.Format("Found NVR: {0} - {1}", wrapper.Label, wrapper.ID));
                    var nvrAdapter = wrapper.Adapter;
                    var nvrprotocol = nvrAdapter.Protocol();
                    Log("NVR protocol: '" + nvrprotocol + "'");
                    List<string> camIds = new List<string>();
                    foreach (ICamera camera in _adapter.Cameras())
                    {
                        // The cast assumes each camera is an OCCamera. Any other type throws, and
                        // Connect then returns false.
                        OCAdapter.OCCamera occam = (OCAdapter.OCCamera)camera;
                        if (wrapper.ID == occam.AdapterDriver.ID)
                        {
                            Log("Mapping camera: " + occam.GetID());
                            camIds.Add(occam.GetID());
                        }
                    }
                    // A second Connect on the same instance replaces the recorder's earlier mapping.
                    nvrsToCameras[wrapper.ID] = camIds;
                }

                // Must establish NVR connections before sending PTZ commands else they'll fail
                Log("Initiating NVR connections");
                // Counts only recorders whose first camera supports IDynamicURLProvider. Recorders
                // with no cameras, or whose first camera lacks that interface, are neither started
                // nor waited for.
                int nvrsBeingHandledCount = 0;
                foreach (var kvp in nvrsToCameras)
                {
                    if (kvp.Value.Count > 0)
                    {
                        var camId = kvp.Value[0];
                        var cam = _adapter.GetCameraById(camId);
                        if (cam is IDynamicURLProvider)
                        {
                            nvrsBeingHandledCount++;
                            var urlProvider = cam as IDynamicURLProvider;
                            // The URL is discarded here. The call is made only to start the
                            // recorder's connection.
                            urlProvider.GetDynamicLiveURL();
                        }
                    }
                }

                Log("Waiting for NVR connections...");
                int nvrsConnected = 0;
                int waitPasses = 0;
                // Polls every 250 ms for at most 60 passes, about 15 seconds plus call time. If no
                // recorders are counted, the loop never runs.
                while (nvrsConnected < nvrsBeingHandledCount && waitPasses < 60)
                {
                    waitPasses++; // about 15 seconds max
                    Thread.Sleep(250);
                    // Reset on each pass because the count is rebuilt from scratch. A recorder
                    // counts once its first camera returns a non-empty live URL.
                    nvrsConnected = 0;
                    foreach (var kvp in nvrsToCameras)
                    {
                        if (kvp.Value.Count > 0)
                        {
                            var camId = kvp.Value[0];
                            var cam = _adapter.GetCameraById(camId);
                            if (cam is IDynamicURLProvider)
                            {
                                var urlProvider = cam as IDynamicURLProvider;
                                var liveUrl = urlProvider.GetDynamicLiveURL();
                                if (! String.IsNullOrEmpty(liveUrl))
                                    nvrsConnected++;
                            }
                        }
                    }
                }

                // A timeout only logs a warning. Connect still goes on and can return true.
                if (nvrsConnected < nvrsBeingHandledCount)
                {
                    Log("WARNING: Not all NVRs connected. Some PTZ functions may fail.");
                }

                // Subscribe to events & statuses
                if (!ignoreEvents)
                {
                    Log("SubscribeOcularisEvents");
                    _adapter.SubscribeOcularisEvents();
                }
                Log("SubscribeStatusUpdates");
                _adapter.SubscribeStatusUpdates();

                // Attach delegate for recipt of new events
                Log("Attach delegate");
                // Attached after the subscriptions. Removed first, so a second successful Connect
                // on the kept adapter does not attach it twice.
                _adapter.OnOcularisUpdate -= OnUpdateReceived;
                _adapter.OnOcularisUpdate += OnUpdateReceived;
                return true;
            }
            catch (Exception e)
            {
                Log("Connect Exception:" + e.Message + " - " + e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Called by the adapter for each update. Only OCCameraEvent and OCSystemStatus payloads
        /// are handled; anything else is ignored. Exceptions are logged and swallowed so they do
        /// not propagate into the adapter.
        /// </summary>
        void OnUpdateReceived(object obj)
        {
            //  Receive the event(s) and insert into the queue
            try
            {
                Log("OnOcularisUpdate received");

                if (obj is OCAdapter.OCCameraEvent)
                {
                    OCAdapter.OCCameraEvent evtArgs = obj as OCAdapter.OCCameraEvent;
                    // Events for cameras the adapter cannot resolve are dropped without being
                    // queued.
                    ICamera cam = this._adapter.GetCameraById(evtArgs.CameraID);
                    if (cam == null)
                    {
                        Log("No camera found in adapter for ID=" + evtArgs.CameraID);
                        return;
                    }

                    Log(string.Format("OnOcularisUpdate Event: camera='{0}' eventCode={1} eventName='{2}' eventTime='{3}'",
                               cam.GetDisplayName(),
                               evtArgs.GetEventCode(),
                               evtArgs.GetName(),
                               evtArgs.OccurredTime.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss")));

                    // Ignore old events (system time skew, likely)
                    var oldestEventTime = DateTime.Now.Subtract(TimeSpan.FromSeconds(15));
                    // Anything more than 15 seconds older than local now is dropped. An alert
                    // stamped 14:00:00 is queued at 14:00:14 and skipped at 14:00:16.
                    if (evtArgs.OccurredTime.ToLocalTime() < oldestEventTime)
                    {
                        Log("Skipping old event");
                        return;
                    }

                    // New camera event
                    OcuEvent ocuevt = default(OcuEvent);
                    ocuevt.isAdapterNotCamera = false;
                    ocuevt.isStatusNotEvent = false;
                    // Only event code 101 is queued, as "_motion", with the event's own name.
                    // Other codes are logged above and discarded.
                    if (evtArgs.GetEventCode() == 101)
                    {
                        ocuevt.deviceId = evtArgs.CameraID;
                        ocuevt.alertId = "_motion";
                        ocuevt.alertName = evtArgs.GetName();
                        Log(string.Format("Posting event: alertId={1} alertName='{2}' deviceId={0}", ocuevt.deviceId, ocuevt.alertId, ocuevt.alertName));
                        var queue = Queue.Synchronized(eventsQueue);
                        queue.Enqueue(ocuevt);
                    }
                }
                else if (obj is OCAdapter.OCSystemStatus)
                {
                    OCAdapter.OCSystemStatus systemStatus = obj as OCAdapter.OCSystemStatus;
                    // Disabled, in-progress and not-connected states all become OFFLINE. Online
                    // becomes ONLINE, Unknown becomes UNKNOWN, and any other state becomes
                    // NO_SUCH_CAMERA.
                    CameraStatus status = CameraStatus.NO_SUCH_CAMERA;
                    var st = systemStatus.GetStatus();
                    if(st == SystemState.Dissabled)
                        status = CameraStatus.OFFLINE;
                    else if(st == SystemState.In_progress)
                        status = CameraStatus.OFFLINE;
                    else if(st == SystemState.Not_Connected)
                        status = CameraStatus.OFFLINE;
                    else if(st == SystemState.Online)
                        status = CameraStatus.ONLINE;
                    else if(st == SystemState.Unknown)
                        status = CameraStatus.UNKNOWN;
                    else
                        status = CameraStatus.NO_SUCH_CAMERA;
                    var systemGUID = systemStatus.GetSystemGUID();
                    // Server statuses are only logged. Only camera statuses update the cache and
                    // the queue.
                    if(systemStatus.GetSystemType() == SystemType.SERVER)
                    {
                        var serverId = _adapter.GetServerByDeviceId(systemGUID);
                        Log(string.Format("OnOcularisUpdate Status: {0} for systemGUID='{1}' serverID='{2}'", systemStatus.GetStatus().ToString(), systemGUID, serverId));
                    }
                    else if(systemStatus.GetSystemType() == SystemType.CAMERA)
                    {
                        Log(string.Format("OnOcularisUpdate Status: {0} for camera={1}: ", systemStatus.GetStatus().ToString(), systemGUID));

                        ICamera camera = this._adapter.GetCameraById(systemGUID);
                        if (camera == null)
                        {
                            Log("No camera found in adapter for ID=" + systemGUID);
                            return;
                        }

                        // Avoid inserting duplicate status events into Queue
                        CameraStatus knownStatus;
                        var exists = cameraStatus.TryGetValue(camera.GetID(), out knownStatus);
                        // A camera's first status is always queued. After that, only changes are
                        // queued. For example, ONLINE, ONLINE, OFFLINE gives two events.
                        if (!exists || knownStatus != status)
                        {
                            cameraStatus[camera.GetID()] = status;

                            OcuEvent ocuevt = default(OcuEvent);
                            ocuevt.isAdapterNotCamera = false;
                            ocuevt.isStatusNotEvent = false;
                            ocuevt.deviceId = systemGUID;
                            // Every status other than ONLINE, including UNKNOWN and
                            // NO_SUCH_CAMERA, is reported as "_disabled". alertName carries the
                            // status name, such as "OFFLINE".
                            if (status == CameraStatus.ONLINE)
                            {
                                ocuevt.alertId = "_enabled";
                            }
                            else
                            {
                                ocuevt.alertId = "_disabled";
                            }
                            ocuevt.alertName = status.ToString();
                            Log(string.Format("Posting event: alertId={1} alertName={2} deviceId={0}", ocuevt.deviceId, ocuevt.alertId, ocuevt.alertName));
                            var queue = Queue.Synchronized(eventsQueue);
                            queue.Enqueue(ocuevt);
                        }
                        else
                        {
                            Log("Camera status already correct");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log("OnUpdateReceived Exception:" + e.Message + " - " + e.StackTrace);
            }
        }

        // Is there an event in the Queue?
        public bool HasEvent()
        {
            try
            {
                var queue = Queue.Synchronized(eventsQueue);
                return queue.Count > 0;
            }
            catch (Exception e)
            {
                Log("HasEvent Exception:" + e.Message + " - " + e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// An empty queue or an error returns default(OcuEvent), whose strings are null. Callers
        /// should check HasEvent first rather than test the result.
        /// </summary>
        public OcuEvent GetNextEvent()
        {
            try
            {
                var queue = Queue.Synchronized(eventsQueue);
                if (queue.Count > 0)
                {
                    return (OcuEvent)queue.Dequeue();
                }
                return default(OcuEvent);
            }
            catch (Exception e)
            {
                Log("GetNextEvent Exception:" + e.Message + " - " + e.StackTrace);
                return default(OcuEvent);
            }
        }

        /// <summary>
        /// Returns 0 when the camera id is unknown, when _adapter is still null, or when the lookup
        /// throws.
        /// </summary>
        public int GetNumPresets(string cameraUuid)
        {
            try
            {
                ICamera cam = _adapter.GetCameraById(cameraUuid);
                if (cam == null)
                    return 0;

                return cam.GetPTZPresetCount();
            }
            catch (Exception e)
            {
                Log("GetNumPresets Exception:" + e.Message + " - " + e.StackTrace);
                return 0;
            }
        }

        public string GetPresetName(string cameraUuid, int presetIndex)
        {
            try
            {
                ICamera cam = _adapter.GetCameraById(cameraUuid);
                if (cam == null)
                    return "";

                // Preset indexes run from 0 to count minus 1. With 3 presets, index 3 returns an
                // empty string.
                if (presetIndex < cam.GetPTZPresetCount())
                    return cam.GetPTZPresetName(presetIndex);
                return "";
            }
            catch (Exception e)
            {
                Log("GetPresetName Exception:" + e.Message + " - " + e.StackTrace);
                return "";
            }
        }

        public bool SelectPreset(string cameraUuid, int presetIndex)
        {
            try
            {
                ICamera cam = _adapter.GetCameraById(cameraUuid);
                if (cam == null)
                    return false;

                // True means InvokePreset returned without throwing. It does not confirm the
                // camera moved. Connect's wait for recorder connections is what lets these
                // commands get through.
                if (presetIndex < cam.GetPTZPresetCount())
                {
                    cam.InvokePreset(presetIndex);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Log("SelectPreset Exception:" + e.Message + " - " + e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Answers from the cache fed by status updates, not from the adapter. A camera that has
        /// not yet reported any status returns NO_SUCH_CAMERA.
        /// </summary>
        public CameraStatus GetCameraStatus(string cameraUuid)
        {
            try
            {
                CameraStatus status = CameraStatus.NO_SUCH_CAMERA;
                if (cameraStatus.TryGetValue(cameraUuid, out status))
                {
                    return status;
                }
                else
                {
                    return CameraStatus.NO_SUCH_CAMERA;
                }
            }
            catch (Exception e)
            {
                Log("GetCameraStatus Exception:" + e.Message + " - " + e.StackTrace);
                return CameraStatus.NO_SUCH_CAMERA;
            }
        }

        /// <summary>
        /// Called from both the host's threads and the adapter callback, so the size check, the
        /// delete and the append all happen under one lock. Any I/O error is swallowed so that
        /// logging can never make a caller fail.
        /// </summary>
        private void Log(string lines)
        {
            // Critical section because multiple threads can attempt logging at same time
            try
            {
                lock (logLock)
                {
                    // Check if it is time to recycle old log (overflow)
                    bool isNewLog = false;
                    if (File.Exists(logFileName))
                    {
                        FileInfo logInfo = new FileInfo(logFileName);
                        // For example, a file of 500001 bytes is deleted, and the new file begins
                        // with the overflow notice before this message.
                        if (logInfo.Length > MAX_LOG_SIZE)
                        {
                            logInfo.Delete();
                            isNewLog = true;
                        }
                    }
                    // Write the log message
                    using (StreamWriter sw = new StreamWriter(logFileName, true))
                    {
                        if (isNewLog)
                            sw.WriteLine("Log overflow, starting new log");
                        sw.WriteLine(lines);
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Set only by Connect. Log calls made before Connect use this value.
        /// </summary>
        string logFileName = "";
        /// <summary>
        /// Guards the whole rotate-and-write sequence in Log.
        /// </summary>
        private object logLock = new object();  // used for synchronized block for Log
    }
}
