/*
 * Builds an in-memory Ocularis site with one recorder and two cameras, then runs the monitor
 * against it from start to finish. It first saves the user and password through RegistryUtil,
 * storing the password encrypted, and reads both back before connecting with them. It then lists
 * every camera's presets and moves the Lobby camera to its second preset. Next it pushes a motion
 * event and a camera status through the site and drains whatever the monitor queued. The exit code
 * is 2 for a wrong argument count, 1 for a failed login and 0 otherwise.
 */
using System;
using OCAdapter;
using OcuEventMonitor;
using Ocularis;
using PRISALIN.Utilities;

namespace Example
{
    // Plays the dispatcher's part of both libraries against a stand-in Ocularis site (stubs/).
    // Usage: mono Example.exe USER PASSWORD LOGDIRECTORY/ (the site's user is admin, password secret)
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The user, the password and the log directory are all required, so any other count
            // stops before the site is built.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: mono Example.exe USER PASSWORD LOGDIRECTORY/");
                return 2;
            }

            // The constructor registers the site under "localhost" in a static table, which is
            // where OCAdapter.Login looks it up when Connect is given site.Address.
            OcularisSite site = new OcularisSite("localhost", "5.2.0.1", "https");
            // This is the only account the site knows, so arguments other than admin and secret
            // reach the exit code 1 path.
            site.Users["admin"] = "secret";
            OCNVRWrapper recorder = site.AddRecorder("nvr-1", "Main recorder", "rtsp");
            OCCamera lobby = site.AddCamera("cam-1", "Lobby", recorder, "Door", "Desk");
            site.AddCamera("cam-2", "Yard", recorder, "Gate");

            RegistryUtil registry = new RegistryUtil();
            registry.Write(RegistryConstants.OCULARIS_PATH, RegistryConstants.NETC_USER, args[0]);
            // The password goes in encrypted and is decrypted on the way out, so the monitor
            // receives the credentials exactly as read back from the registry.
            registry.Write(RegistryConstants.OCULARIS_PATH, RegistryConstants.NETC_PASS, registry.Encrypt(args[1]));
            string user = registry.Read(RegistryConstants.OCULARIS_PATH, RegistryConstants.NETC_USER);
            string password = registry.Decrypt(registry.Read(RegistryConstants.OCULARIS_PATH, RegistryConstants.NETC_PASS));

            OcuEvents monitor = new OcuEvents();
            // The final false is the flag the tests pass as ignoreEvents, so camera events are
            // kept.
            if (!monitor.Connect(site.Address, user, password, args[2], false))
            {
                Console.WriteLine("Login failed for user " + user);
                return 1;
            }
            Console.WriteLine("Connected: " + monitor.isConnected() + ", online: " + monitor.isOnline() + ", version " + monitor.GetOcuVersion());
            foreach (OCCamera camera in site.Cameras)
            {
                // With these presets, Lobby prints indexes 0 and 1 (Door, Desk) and Yard prints
                // index 0 (Gate).
                for (int i = 0; i < monitor.GetNumPresets(camera.GetID()); i++)
                    Console.WriteLine(camera.GetDisplayName() + " preset " + i + ": " + monitor.GetPresetName(camera.GetID(), i));
            }
            // Index 1 is Desk, and CurrentPreset shows whether the camera object really moved
            // there.
            Console.WriteLine("Select Lobby preset 1: " + monitor.SelectPreset("cam-1", 1) + ", camera now at preset " + lobby.CurrentPreset);

            // Code 101 with the current UTC time matches what the tests queue as "_motion"; the
            // tests show that a 20-second-old event is skipped.
            site.Send(new OCCameraEvent("cam-1", 101, "Motion detected", DateTime.UtcNow));
            // Send calls each subscribed adapter's handler on this thread, so anything the monitor
            // queues is already waiting when the loop below starts.
            site.Send(new OCSystemStatus("cam-2", SystemType.CAMERA, SystemState.Not_Connected));
            // The loop drains the queue until HasEvent reports nothing left, printing each event's
            // alert and device.
            while (monitor.HasEvent())
            {
                OcuEvent ocuEvent = monitor.GetNextEvent();
                Console.WriteLine("Event " + ocuEvent.alertId + " '" + ocuEvent.alertName + "' on " + ocuEvent.deviceId);
            }
            Console.WriteLine("Yard status: " + monitor.GetCameraStatus("cam-2"));
            return 0;
        }
    }
}
