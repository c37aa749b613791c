// Stand-in for the Ocularis SDK (namespace OCAdapter of OCAdapter.dll) and its server, which no
// registry serves. Only the members that OcuEventMonitor calls; every answer is computed from an
// in-memory OcularisSite (OcularisSite.cs) that a test or the example sets up. See README.md.
using System;
using System.Collections.Generic;
using Ocularis;

namespace OCAdapter
{
    public class OCAdapter
    {
        private OcularisSite site;
        private readonly OCNVRWrapper recorder;
        private bool eventsSubscribed = false;
        private bool statusSubscribed = false;

        public event Action<object> OnOcularisUpdate;

        public OCAdapter()
        {
        }

        internal OCAdapter(OcularisSite site, OCNVRWrapper recorder)
        {
            this.site = site;
            this.recorder = recorder;
        }

        public LoginResult Login(string address, string user, string password, Authentication authentication, TimeSpan timeout)
        {
            OcularisSite found = OcularisSite.Find(address);
            string expected;
            if (found == null || !found.Online || !found.Users.TryGetValue(user, out expected) || expected != password)
                return LoginResult.Failure;
            site = found;
            if (site.Recorders.Exists(r => !r.Online))
                return LoginResult.Success_WithError;
            return LoginResult.Success;
        }

        public string GetServerVersionString()
        {
            if (site == null || !site.Online)
                return "1.0.0.0";
            return site.Version;
        }

        public string Protocol()
        {
            if (recorder != null)
                return recorder.Protocol;
            return site == null ? "" : site.Protocol;
        }

        public List<OCNVRWrapper> NVRs
        {
            get { return site == null ? new List<OCNVRWrapper>() : site.Recorders; }
        }

        public IEnumerable<ICamera> Cameras()
        {
            return site == null ? new List<OCCamera>() : site.Cameras;
        }

        public ICamera GetCameraById(string id)
        {
            return site == null ? null : site.Cameras.Find(c => c.GetID() == id);
        }

        public string GetServerByDeviceId(string deviceId)
        {
            if (site == null)
                return null;
            OCNVRWrapper nvr = site.Recorders.Find(r => r.ID == deviceId);
            if (nvr != null)
                return nvr.ID;
            OCCamera cam = (OCCamera)GetCameraById(deviceId);
            return cam == null ? null : cam.AdapterDriver.ID;
        }

        public void SubscribeOcularisEvents()
        {
            eventsSubscribed = true;
            site.Subscribe(this);
        }

        public void SubscribeStatusUpdates()
        {
            statusSubscribed = true;
            site.Subscribe(this);
        }

        internal void Deliver(object update)
        {
            bool wanted = (update is OCCameraEvent && eventsSubscribed) || (update is OCSystemStatus && statusSubscribed);
            Action<object> handler = OnOcularisUpdate;
            if (wanted && handler != null)
                handler(update);
        }
    }

    public class OCNVRWrapper
    {
        private readonly OcularisSite site;

        internal OCNVRWrapper(OcularisSite site, string id, string label, string protocol)
        {
            this.site = site;
            ID = id;
            Label = label;
            Protocol = protocol;
            Online = true;
        }

        public string ID { get; private set; }
        public string Label { get; private set; }
        public string Protocol { get; private set; }
        public bool Online { get; set; }

        public OCAdapter Adapter
        {
            get { return new OCAdapter(site, this); }
        }
    }

    public class OCCamera : ICamera, IDynamicURLProvider
    {
        private readonly OcularisSite site;
        private readonly string id;
        private readonly string displayName;
        private readonly List<string> presets;

        internal OCCamera(OcularisSite site, string id, string displayName, OCNVRWrapper recorder, string[] presetNames)
        {
            this.site = site;
            this.id = id;
            this.displayName = displayName;
            AdapterDriver = recorder;
            presets = new List<string>(presetNames);
            CurrentPreset = -1;
        }

        public OCNVRWrapper AdapterDriver { get; private set; }

        // The preset index the camera last moved to, -1 before any move.
        public int CurrentPreset { get; private set; }

        public string GetID()
        {
            return id;
        }

        public string GetDisplayName()
        {
            return displayName;
        }

        public int GetPTZPresetCount()
        {
            return presets.Count;
        }

        public string GetPTZPresetName(int index)
        {
            return presets[index];
        }

        public void InvokePreset(int index)
        {
            if (index < 0 || index >= presets.Count)
                throw new ArgumentOutOfRangeException("index");
            CurrentPreset = index;
        }

        public string GetDynamicLiveURL()
        {
            if (!AdapterDriver.Online)
                return "";
            return "http://" + site.Address + "/live/" + AdapterDriver.ID + "/" + id;
        }
    }

    public class OCCameraEvent
    {
        private readonly int eventCode;
        private readonly string name;

        public OCCameraEvent(string cameraId, int eventCode, string name, DateTime occurredTime)
        {
            CameraID = cameraId;
            this.eventCode = eventCode;
            this.name = name;
            OccurredTime = occurredTime.ToUniversalTime();
        }

        public string CameraID { get; private set; }
        public DateTime OccurredTime { get; private set; }

        public int GetEventCode()
        {
            return eventCode;
        }

        public string GetName()
        {
            return name;
        }
    }

    public class OCSystemStatus
    {
        private readonly string systemGuid;
        private readonly SystemType systemType;
        private readonly SystemState status;

        public OCSystemStatus(string systemGuid, SystemType systemType, SystemState status)
        {
            this.systemGuid = systemGuid;
            this.systemType = systemType;
            this.status = status;
        }

        public SystemState GetStatus()
        {
            return status;
        }

        public string GetSystemGUID()
        {
            return systemGuid;
        }

        public SystemType GetSystemType()
        {
            return systemType;
        }
    }
}
