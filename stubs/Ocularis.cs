// Stand-in for the Ocularis SDK (namespace Ocularis of OCAdapter.dll), which no registry serves.
// It holds only the types that OcuEventMonitor calls; see README.md.
namespace Ocularis
{
    public enum LoginResult
    {
        Success,
        Success_WithError,
        Failure
    }

    public enum Authentication
    {
        Basic_Authentication
    }

    public enum SystemState
    {
        Online,
        Unknown,
        Not_Connected,
        In_progress,
        Dissabled
    }

    public enum SystemType
    {
        SERVER,
        CAMERA
    }

    public interface ICamera
    {
        string GetID();
        string GetDisplayName();
        int GetPTZPresetCount();
        string GetPTZPresetName(int index);
        void InvokePreset(int index);
    }

    public interface IDynamicURLProvider
    {
        string GetDynamicLiveURL();
    }
}
