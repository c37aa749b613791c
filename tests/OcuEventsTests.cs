/*
 * Checks OcuEvents end to end against an in-memory site that each test builds in its constructor
 * and drives through site.Send. xUnit creates a new class instance for each test, so each test
 * gets its own site address, log directory and monitor. Because Send delivers on the calling
 * thread, the assertions look at the queue, the camera status and the log text straight after
 * sending. The log is read back from the file the monitor writes in the given directory. Dispose
 * removes that directory afterwards.
 */
using System;
using System.IO;
using OCAdapter;
using OcuEventMonitor;
using Ocularis;
using Xunit;

namespace Tests
{
    // Each test sets up its own stand-in site (one recorder, two cameras) and log directory.
    public class OcuEventsTests : IDisposable
    {
        /// <summary>
        /// Sites are kept in a static dictionary keyed by address, and a new site with the same
        /// address replaces the old one, so each instance needs a unique address to stay isolated.
        /// </summary>
        private readonly string address = "ocularis-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// The trailing separator is needed because LogText appends the file name to this string
        /// directly.
        /// </summary>
        private readonly string logDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        private readonly OcularisSite site;
        private readonly OCCamera lobby;
        private readonly OcuEvents monitor = new OcuEvents();

        public OcuEventsTests()
        {
            Directory.CreateDirectory(logDirectory);
            site = new OcularisSite(address, "5.2.0.1", "https");
            site.Users["admin"] = "secret";
            OCNVRWrapper recorder = site.AddRecorder("nvr-1", "Recorder 1", "rtsp");
            lobby = site.AddCamera("cam-1", "Lobby", recorder, "Door", "Desk");
            // Yard has no presets, unlike Lobby's two.
            site.AddCamera("cam-2", "Yard", recorder);
        }

        public void Dispose()
        {
            // The delete is recursive so the log file goes with the directory.
            Directory.Delete(logDirectory, true);
        }

        private string LogText()
        {
            return File.ReadAllText(logDirectory + "OcuEventMonitor.log");
        }

        private void Connect(bool ignoreEvents = false)
        {
            // Asserting here makes any test whose login fails stop at the connect step.
            Assert.True(monitor.Connect(address, "admin", "secret", logDirectory, ignoreEvents));
        }

        [Fact]
        public void ConnectLogsInMapsTheCamerasAndTellsTheState()
        {
            // A monitor that has never connected is expected to report not connected.
            Assert.False(monitor.isConnected());
            Connect();
            Assert.True(monitor.isConnected());
            Assert.True(monitor.isOnline());
            Assert.Equal("5.2.0.1", monitor.GetOcuVersion());
            string log = LogText();
            Assert.Contains("Mapping camera: cam-1", log);
            Assert.Contains("Mapping camera: cam-2", log);
            Assert.Contains("SubscribeStatusUpdates", log);
            // A clean login, with every recorder online, should write no WARNING line.
            Assert.DoesNotContain("WARNING", log);

            // A second Connect on the same instance reconnects, and an event is still queued once.
            Connect();
            site.Send(new OCCameraEvent("cam-1", 101, "Motion", DateTime.UtcNow));
            monitor.GetNextEvent();
            Assert.False(monitor.HasEvent());

            // The monitor is expected to notice the site going offline on its own and to report an
            // empty version rather than the site's value.
            site.Online = false;
            Assert.False(monitor.isOnline());
            Assert.Equal("", monitor.GetOcuVersion());
        }

        [Fact]
        public void ConnectWithAWrongPasswordFails()
        {
            // Login fails here because the site's stored password for admin differs from "wrong".
            Assert.False(monitor.Connect(address, "admin", "wrong", logDirectory, false));
            Assert.False(monitor.isConnected());
            // The version is expected to be empty when no connection was made.
            Assert.Equal("", monitor.GetOcuVersion());
            Assert.Contains("Login failed", LogText());
        }

        [Fact]
        public void ALoginWithAnOfflineRecorderStillConnects()
        {
            // An offline recorder makes Login return Success_WithError, which the monitor must
            // still treat as connected.
            site.AddRecorder("nvr-2", "Recorder 2", "rtsp").Online = false;
            Connect();
            Assert.True(monitor.isConnected());
            Assert.Contains("Login SuccessWithError", LogText());
        }

        [Fact]
        public void MotionEventsAreQueuedInOrder()
        {
            Connect();
            site.Send(new OCCameraEvent("cam-1", 101, "Motion", DateTime.UtcNow));
            // The two events come from different cameras, so the device ids show the queue order.
            site.Send(new OCCameraEvent("cam-2", 101, "Motion in yard", DateTime.UtcNow));

            Assert.True(monitor.HasEvent());
            OcuEvent first = monitor.GetNextEvent();
            Assert.Equal("cam-1", first.deviceId);
            // "_motion" is the alert id expected for event code 101.
            Assert.Equal("_motion", first.alertId);
            Assert.Equal("Motion", first.alertName);
            Assert.Equal("cam-2", monitor.GetNextEvent().deviceId);
            Assert.False(monitor.HasEvent());
            // An empty queue still yields an event object, with a null alertId, instead of
            // throwing.
            Assert.Null(monitor.GetNextEvent().alertId);
        }

        [Fact]
        public void OtherCodesOldEventsAndUnknownCamerasAreNotQueued()
        {
            Connect();
            // Code 102 is not a motion code and should not be queued.
            site.Send(new OCCameraEvent("cam-1", 102, "Tamper", DateTime.UtcNow));
            // An event 20 seconds old counts as old and should be skipped with a log line.
            site.Send(new OCCameraEvent("cam-1", 101, "Motion", DateTime.UtcNow.AddSeconds(-20)));
            // cam-9 is not among the site's cameras, so the event should only be logged.
            site.Send(new OCCameraEvent("cam-9", 101, "Motion", DateTime.UtcNow));
            Assert.False(monitor.HasEvent());
            Assert.Contains("Skipping old event", LogText());
            Assert.Contains("No camera found in adapter for ID=cam-9", LogText());
        }

        [Fact]
        public void IgnoreEventsDropsCameraEventsButNotStatuses()
        {
            // With ignoreEvents set, camera events are dropped at the monitor while status updates
            // still pass.
            Connect(true);
            site.Send(new OCCameraEvent("cam-1", 101, "Motion", DateTime.UtcNow));
            Assert.False(monitor.HasEvent());
            site.Send(new OCSystemStatus("cam-1", SystemType.CAMERA, SystemState.Online));
            Assert.Equal("_enabled", monitor.GetNextEvent().alertId);
        }

        [Fact]
        public void CameraStatusChangesAreQueuedOnceAndServerStatusesOnlyLogged()
        {
            Connect();
            // A known camera reports NO_SUCH_CAMERA until its first status arrives.
            Assert.Equal(CameraStatus.NO_SUCH_CAMERA, monitor.GetCameraStatus("cam-1"));
            site.Send(new OCSystemStatus("cam-1", SystemType.CAMERA, SystemState.Online));
            // The repeated Online status should not add a second "_enabled" event.
            site.Send(new OCSystemStatus("cam-1", SystemType.CAMERA, SystemState.Online));
            site.Send(new OCSystemStatus("cam-1", SystemType.CAMERA, SystemState.Not_Connected));
            // A SERVER status should reach the log only, never the queue.
            site.Send(new OCSystemStatus("nvr-1", SystemType.SERVER, SystemState.Dissabled));

            OcuEvent enabled = monitor.GetNextEvent();
            Assert.Equal("cam-1", enabled.deviceId);
            Assert.Equal("_enabled", enabled.alertId);
            Assert.Equal("ONLINE", enabled.alertName);
            OcuEvent disabled = monitor.GetNextEvent();
            Assert.Equal("_disabled", disabled.alertId);
            Assert.Equal("OFFLINE", disabled.alertName);
            Assert.False(monitor.HasEvent());
            Assert.Equal(CameraStatus.OFFLINE, monitor.GetCameraStatus("cam-1"));
            // cam-2 never received a status, so it still reports NO_SUCH_CAMERA.
            Assert.Equal(CameraStatus.NO_SUCH_CAMERA, monitor.GetCameraStatus("cam-2"));
            Assert.Contains("serverID='nvr-1'", LogText());
        }

        [Fact]
        public void PresetsAreListedAndSelectedOnKnownCamerasOnly()
        {
            Connect();
            Assert.Equal(2, monitor.GetNumPresets("cam-1"));
            Assert.Equal("Desk", monitor.GetPresetName("cam-1", 1));
            Assert.True(monitor.SelectPreset("cam-1", 1));
            Assert.Equal(1, lobby.CurrentPreset);

            Assert.Equal(0, monitor.GetNumPresets("cam-9"));
            Assert.Equal("", monitor.GetPresetName("cam-9", 0));
            Assert.False(monitor.SelectPreset("cam-9", 0));
            // Index 2 is past Door and Desk, so the camera's list indexer and InvokePreset would
            // throw, yet the monitor is expected to return "" and false.
            Assert.Equal("", monitor.GetPresetName("cam-1", 2));
            Assert.False(monitor.SelectPreset("cam-1", 2));
            // The failed selection must leave the camera at the preset it reached before.
            Assert.Equal(1, lobby.CurrentPreset);
        }

        [Fact]
        public void TheLogRestartsPast500000Bytes()
        {
            Connect();
            // This pads the log past the 500000-byte limit; 500001 ASCII characters take one byte
            // each in UTF-8.
            File.AppendAllText(logDirectory + "OcuEventMonitor.log", new string('x', 500001));
            // A server status is used only because it makes the monitor write a log line, which
            // triggers the size check.
            site.Send(new OCSystemStatus("nvr-1", SystemType.SERVER, SystemState.Online));
            string log = LogText();
            Assert.StartsWith("Log overflow, starting new log", log);
            // The restarted log holds just the overflow notice and the new line, not the padding.
            Assert.True(log.Length < 1000);
        }
    }
}
