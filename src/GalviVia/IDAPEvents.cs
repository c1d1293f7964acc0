/*
 * Declares change notifications, one per audio-processing setting, each taking the new value.
 * Scalar settings pass a single int or uint, frequency ranges pass a low and high pair, and banded
 * settings pass a count followed by arrays. Its members match those of the COM-visible
 * IDAXAPOEvents one for one in name, order and signature. This interface is kept out of COM
 * exports, so it is meant to be implemented and called from managed code.
 */
using System.Runtime.InteropServices;

namespace GalviVia
{
    /// <summary>
    /// Unlike its MelnoVo twin, this interface carries no GUID and no interface type, and
    /// ComVisible(false) keeps it out of COM registration and type library export.
    /// </summary>
    [ComVisible(false)]
    public interface IDAPEvents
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
        /// The band count arrives in bands as its own argument, next to the centers and targets
        /// arrays, instead of being read from an array length.
        /// </summary>
        void OnChangeIeqBands(uint bands, uint[] centers, int[] targets);

        void OnChangeBassEnhancerEnable(int value);

        void OnChangeBassEnhancerBoost(int value);

        void OnChangeBassEnhancerCutoffFrequency(uint value);

        void OnChangeBassEnhancerWidth(int value);

        /// <summary>
        /// A single freq array travels with eight gain arrays, gains0 through gains7, so a handler
        /// receives all eight sets together in one call.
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
        /// The low and high limits of the range come in one call as two ints, rather than as two
        /// separate notifications.
        /// </summary>
        void OnChangeVirtualBassSrcFreqs(int lowSrcFreq, int highSrcFreq);

        void OnChangeVirtualBassOverallGain(int value);

        void OnChangeVirtualBassSlopeGain(int value);

        /// <summary>
        /// Here the count is a signed int named size, whereas the other banded notifications use a
        /// uint named bands.
        /// </summary>
        void OnChangeVirtualBassSubgains(int size, int[] subgains);

        void OnChangeVirtualBassMixFreqs(int lowMixFreq, int highMixFreq);
    }
}
