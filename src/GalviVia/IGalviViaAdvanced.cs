using System.Runtime.InteropServices;

namespace GalviVia
{
    /// <summary>
    /// IUnknown-only interface, so it works with early binding only. The method order must match
    /// the service's vtable.
    /// </summary>
    [ComVisible(true)]
    [Guid("F8087644-3078-4BD0-877A-FBDAF19F6560")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGalviViaAdvanced
    {
        /// Register app callback
        void RegisterCallback(IGalviViaEvent callback);

        /// Unregister App callback
        void UnregisterCallback();

        /// Gets metadata from the realtime engine
        void GetVisualizationData(out float[] gain, out float[] excitation);

        /// Register for realtime visualization data
        void RegisterVisualizationCallback(IGalviViaVisualizationEvent callback);

        /// Unregister Realtime visualization data
        void UnregisterVisualizationCallback();

        /// Support feature for app determining if the COM is on a different process / session than it and inform it on which client is currently in use.
        // API process id
        int GetAPIProcessID();

        // Set client process
        void SetClientActive(int clientProcessID);
    }
}
