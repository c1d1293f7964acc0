/*
 * Defines the COM interface for controlling and reading an audio processing object. Initialize
 * takes a device id, a form factor as an int, a friendly name and a version, and returns a bool.
 * RegisterCallback and UnregisterCallback attach and detach an IDAXAPOEvents sink. Each setting is
 * exposed either as a read-only property or as a Get method with out parameters, and each has a
 * matching OnChange notification on IDAXAPOEvents with the same value types.
 */
using System.Runtime.InteropServices;

namespace MelnoVo
{
    /// <summary>
    /// InterfaceIsIUnknown gives an early-bound vtable in declaration order, with each property
    /// getter taking a slot where it is declared, so inserting or reordering members shifts every
    /// later slot seen by native callers.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    [Guid(DAXAPO.InterfaceId)]
    public interface IDAXAPO
    {
        /// <summary>
        /// formFactor is a plain int, so no enum type limits the values that can be passed.
        /// </summary>
        bool Initialize(string deviceId, int formFactor, string friendlyName, string version);

        void Uninitialize();

        void SetVisualizationData(float[] gain, float[] excitation);

        void RegisterCallback(IDAXAPOEvents callback);

        void UnregisterCallback();

        void ForceUpdate();

        int SystemGain { get; }

        int CalibrationBoost { get; }

        int VolmaxBoost { get; }

        int Pregain { get; }

        int Postgain { get; }

        int VolumeModelerCalibration { get; }

        int VolumeLevelerOutTarget { get; }

        int VolumeLevelerInTarget { get; }

        int VolumeModelerEnable { get; }

        int IeqEnable { get; }

        int VolumeLevelerEnable { get; }

        int VolumeLevelerAmount { get; }

        int IeqAmount { get; }

        /// <summary>
        /// Banded settings use a Get method with out parameters instead of a property, because the
        /// count and its arrays have to be returned together.
        /// </summary>
        void GetIeqBands(out uint bands, out uint[] centers, out int[] targets);

        int BassEnhancerEnable { get; }

        int BassEnhancerBoost { get; }

        uint BassEnhancerCutoffFrequency { get; }

        int BassEnhancerWidth { get; }

        void GetAudioOptimizerBands(out uint bands, out uint[] freq, out int[] gains0, out int[] gains1, out int[] gains2, out int[] gains3, out int[] gains4, out int[] gains5, out int[] gains6, out int[] gains7);

        int AudioOptimizerEnable { get; }

        int GraphicEqualizerEnable { get; }

        void GetGraphicEqualizerBands(out uint bands, out uint[] freq, out int[] gains);

        void GetRegulatorTuning(out uint bands, out uint[] bandCenters, out int[] lowThresholds, out int[] highThresholds, out int[] isolatedBands);

        int RegulatorEnable { get; }

        int RegulatorSpeakerDistortionEnable { get; }

        int RegulatorRelaxationAmount { get; }

        int RegulatorTimbrePreservation { get; }

        int RegulatorOverdrive { get; }

        int VirtualizerHeadphoneReverbGain { get; }

        uint VirtualizerSpeakerAngle { get; }

        uint VirtualizerSpeakerStartFreq { get; }

        int Mi2ieqSteeringEnable { get; }

        int Mi2dvLevelerSteeringEnable { get; }

        int Mi2dialogEnhancerSteeringEnable { get; }

        int Mi2surroundCompressorSteeringEnable { get; }

        int SurroundDecoderEnable { get; }

        int SurroundBoost { get; }

        int DeDucking { get; }

        int DeAmount { get; }

        int DeEnable { get; }

        int VirtualizerEnable { get; }

        int VirtualBassMode { get; }

        void GetVirtualBassSrcFreqs(out int lowSrcFreq, out int highSrcFreq);

        int VirtualBassOverallGain { get; }

        int VirtualBassSlopeGain { get; }

        /// <summary>
        /// size is a signed int here, matching the parameter of OnChangeVirtualBassSubgains.
        /// </summary>
        void GetVirtualBassSubgains(out int size, out int[] subgains);

        void GetVirtualBassMixFreqs(out int lowMixFreq, out int highMixFreq);
    }
}
