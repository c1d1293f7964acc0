using System.Runtime.InteropServices;

namespace GalviVia
{
    /// <summary>
    /// Implemented by the client and called by the service. The method order must match the
    /// service's vtable exactly.
    /// </summary>
    [ComVisible(true)]
    [Guid("A2408C8E-3EF2-4D51-B09B-4E8FAD3CC6BA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGalviViaEvent
    {
        // Fentetia Enable/ Disable changed
        void OnFentetiaEnableChanged(bool newValue);

        // Active profile changed, new profile in newValue
        void OnActiveProfileChanged(int newValue);

        /// State of various PostProcessing effects, changed new state in newValue
        void OnSurroundVirtualizerEnableChanged(int newValue);
        /// <summary>
        /// These use the same 1/0 encoding as the matching manager properties.
        /// </summary>
        void OnDialogEnhancerEnableChanged(int newValue);
        void OnVolumeLevelerEnableChanged(int newValue);
        void OnBassEnhancerEnableChanged(int newValue);

        /// Notification for change to bands levels for Graphical Equalizer
        void OnGEQLevelsChanged(int[] newValue);

        // Notification for change in a list of processed endpoints
        // index - index of affected endpoint notification, index == -1 clears all processed endpoints
        // add -  flag indicating the endpoint was added/removed from processing 
        void OnActiveEndpointChanged(int endpointIndex, bool add);

        // Notification for change in the default device (sink) selected by a passthrough/loopback
        void OnDefaultEndpointChanged(int endpointIndex);

        // Notification for change in the Device (Headphone vs Speaker) selected by a passthrough/loopback
        void OnDeviceModeChanged(int newValue);
    }
}
