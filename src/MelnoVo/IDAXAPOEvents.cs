/*
 * Declares the COM callback interface that a sink implements to receive setting-change
 * notifications. There is one OnChange method per setting, taking the value types of the matching
 * IDAXAPO getter. A sink is handed over through IDAXAPO.RegisterCallback and released through
 * UnregisterCallback. As an IUnknown-based interface, its vtable follows declaration order, so
 * implementers and callers must agree on the exact member order. The managed-only IDAPEvents
 * declares the same members in the same order.
 */
using System.Runtime.InteropServices;

namespace MelnoVo
{
    /// <summary>
    /// COM matches this interface by the GUID taken from DAXAPO.EventsId, so changing that constant
    /// means existing native implementations no longer answer to the IID being requested.
    /// </summary>
    [Guid(DAXAPO.EventsId)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IDAXAPOEvents
    {
        void OnChangeSystemGain(int value);

        void OnChangeCalibrationBoost(int value);

        void OnChangeVolmaxBoost(int value);

        void OnChangePregain(int value);

        void OnChangePostgain(int value);

        void OnChangeVolumeModelerCalibration(int value);

        void OnChangeVolumeLevelerOutTarget(int value);

        void OnChangeVolumeLevelerInTarget(int value);

        void OnChangeVolumeModelerEnable(int value);

        void OnChangeIeqEnable(int value);

        void OnChangeVolumeLevelerEnable(int value);

        void OnChangeVolumeLevelerAmount(int value);

        void OnChangeIeqAmount(int value);

        /// <summary>
        /// Banded notifications pass the count and each array as separate arguments, mirroring the
        /// out parameters of the corresponding IDAXAPO Get method.
        /// </summary>
        void OnChangeIeqBands(uint bands, uint[] centers, int[] targets);

        void OnChangeBassEnhancerEnable(int value);

        void OnChangeBassEnhancerBoost(int value);

        void OnChangeBassEnhancerCutoffFrequency(uint value);

        void OnChangeBassEnhancerWidth(int value);

        /// <summary>
        /// All eight gain arrays share the single freq array and are delivered together in one
        /// call.
        /// </summary>
        void OnChangeAudioOptimizerBands(uint bands, uint[] freq, int[] gains0, int[] gains1, int[] gains2, int[] gains3, int[] gains4, int[] gains5, int[] gains6, int[] gains7);

        void OnChangeAudioOptimizerEnable(int value);

        void OnChangeGraphicEqualizerEnable(int value);

        void OnChangeGraphicEqualizerBands(uint bands, uint[] freq, int[] gains);

        void OnChangeRegulatorTuning(uint bands, uint[] bandCenters, int[] lowThresholds, int[] highThresholds, int[] isolatedBands);

        void OnChangeRegulatorEnable(int value);

        void OnChangeRegulatorSpeakerDistortionEnable(int value);

        void OnChangeRegulatorRelaxationAmount(int value);

        void OnChangeRegulatorTimbrePreservation(int value);

        void OnChangeRegulatorOverdrive(int value);

        void OnChangeVirtualizerHeadphoneReverbGain(int value);

        void OnChangeVirtualizerSpeakerAngle(uint value);

        void OnChangeVirtualizerSpeakerStartFreq(uint value);

        void OnChangeMi2ieqSteeringEnable(int value);

        void OnChangeMi2dvLevelerSteeringEnable(int value);

        void OnChangeMi2dialogEnhancerSteeringEnable(int value);

        void OnChangeMi2surroundCompressorSteeringEnable(int value);

        void OnChangeSurroundDecoderEnable(int value);

        void OnChangeSurroundBoost(int value);

        void OnChangeDeDucking(int value);

        void OnChangeDeAmount(int value);

        void OnChangeDeEnable(int value);

        void OnChangeVirtualizerEnable(int value);

        void OnChangeVirtualBassMode(int value);

        /// <summary>
        /// Range notifications bundle the low and high values into one call, matching
        /// GetVirtualBassSrcFreqs.
        /// </summary>
        void OnChangeVirtualBassSrcFreqs(int lowSrcFreq, int highSrcFreq);

        void OnChangeVirtualBassOverallGain(int value);

        void OnChangeVirtualBassSlopeGain(int value);

        /// <summary>
        /// size is a signed int here, unlike the uint band counts used by the other banded
        /// notifications.
        /// </summary>
        void OnChangeVirtualBassSubgains(int size, int[] subgains);

        void OnChangeVirtualBassMixFreqs(int lowMixFreq, int highMixFreq);
    }
}
