using System.Runtime.InteropServices;

namespace GalviVia
{
    /// <summary>
    /// Dual interface, so it can be called both through the vtable and through IDispatch.
    /// </summary>
    [ComVisible(true)]
    [Guid("07A0A475-115A-46F7-A018-C7FFBBC87E7F")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IGalviViaManager
    {
        /// Initialize
        bool Initialize(string userName);

        /// Enable / disable processing
        bool FentetiaEnable { get; set; }

        /// Set active profile index, ex 0 == movie, 3 == voice.
        int ActiveProfile { get; set; }

        /// <summary>
        /// Effect switches use 1 for on and 0 for off, as the client reads them.
        /// </summary>
        int SurroundVirtualizerEnable { get; set; }

        int DialogEnhancerEnable { get; set; }

        int VolumeLevelerEnable { get; set; }

        int BassEnhancerEnable { get; set; }

        /// <summary>
        /// Equalizer band levels, one value per band.
        /// </summary>
        int[] GEQLevels { get; set; }

        void ResetGEQ();

        /// <summary>
        /// The name and version reported by the processing engine.
        /// </summary>
        string DAPVersion { get; }

        // Return the current device mode
        int DeviceMode { get; }

        // Return count of available device modes
        int DeviceModeCount { get; }
        
        // Return name of device mode at index @index
        string GetDeviceModeName( int index);
    }
}
