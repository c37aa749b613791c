// Stand-in for an Ocularis server, which no registry serves: a small in-memory site that a test
// or the example sets up, and that OCAdapter.Login finds by its address. See README.md.
using System.Collections.Generic;

namespace OCAdapter
{
    public class OcularisSite
    {
        private static readonly Dictionary<string, OcularisSite> sites = new Dictionary<string, OcularisSite>();
        private readonly List<OCAdapter> subscribers = new List<OCAdapter>();

        public OcularisSite(string address, string version, string protocol)
        {
            Address = address;
            Version = version;
            Protocol = protocol;
            Online = true;
            Users = new Dictionary<string, string>();
            Recorders = new List<OCNVRWrapper>();
            Cameras = new List<OCCamera>();
            lock (sites)
            {
                sites[address] = this;
            }
        }

        public string Address { get; private set; }
        public string Version { get; set; }
        public string Protocol { get; set; }
        public bool Online { get; set; }

        // User name to password.
        public Dictionary<string, string> Users { get; private set; }
        public List<OCNVRWrapper> Recorders { get; private set; }
        public List<OCCamera> Cameras { get; private set; }

        public OCNVRWrapper AddRecorder(string id, string label, string protocol)
        {
            OCNVRWrapper recorder = new OCNVRWrapper(this, id, label, protocol);
            Recorders.Add(recorder);
            return recorder;
        }

        public OCCamera AddCamera(string id, string displayName, OCNVRWrapper recorder, params string[] presetNames)
        {
            OCCamera camera = new OCCamera(this, id, displayName, recorder, presetNames);
            Cameras.Add(camera);
            return camera;
        }

        // Sends an OCCameraEvent or OCSystemStatus to every adapter that subscribed to its kind.
        public void Send(object update)
        {
            List<OCAdapter> targets;
            lock (subscribers)
            {
                targets = new List<OCAdapter>(subscribers);
            }
            foreach (OCAdapter adapter in targets)
                adapter.Deliver(update);
        }

        internal void Subscribe(OCAdapter adapter)
        {
            lock (subscribers)
            {
                if (!subscribers.Contains(adapter))
                    subscribers.Add(adapter);
            }
        }

        internal static OcularisSite Find(string address)
        {
            lock (sites)
            {
                OcularisSite site;
                return sites.TryGetValue(address, out site) ? site : null;
            }
        }
    }
}
