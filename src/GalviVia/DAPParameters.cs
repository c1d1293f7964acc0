/*
 * Holds one endpoint's processing parameters as plain fields and turns changes in them into
 * IDAPEvents calls. DAPParametersWithCallback keeps two sets of values: its own inherited fields,
 * which SetValue overwrites from another DAPParameters, and op, a deep copy of what was last sent.
 * UpdateCache walks the fields in a fixed order and calls the listener once for each value or band
 * group that differs from op, or for all of them when op is null. It then replaces op with a fresh
 * copy. SetCallback has to run before the first UpdateCache, because the listener is called
 * without a null check.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace GalviVia
{
    /// <summary>
    /// The processing parameters of one endpoint, as read from the tuning tables or from a DSP
    /// module. Fields, since callers pass them as out arguments.
    /// </summary>
    [ComVisible(false)]
    public class DAPParameters
    {
        public int SystemGain;
        public int CalibrationBoost;
        public int VolmaxBoost;
        public int Pregain;
        public int Postgain;
        public int VolumeModelerCalibration;
        public int VolumeLevelerOutTarget;
        public int VolumeLevelerInTarget;
        public int VolumeModelerEnable;
        public int IeqEnable;
        public int VolumeLevelerEnable;
        public int VolumeLevelerAmount;
        public int IeqAmount;
        /// <summary>
        /// Each band count travels with its arrays in one callback, and UpdateCache compares the
        /// count and the array contents separately, so either one changing resends the whole group.
        /// </summary>
        public uint IeqBandsCount;
        public uint[] IeqBandsCenters;
        public int[] IeqBandsTargets;
        public int BassEnhancerEnable;
        public int BassEnhancerBoost;
        public uint BassEnhancerCutoffFrequency;
        public int BassEnhancerWidth;
        public uint AudioOptimizerBandsCount;
        public uint[] AudioOptimizerBandsFreq;
        /// <summary>
        /// Starts with 8 rows, each null. UpdateCache reads rows 0 to 7 of both this object and op
        /// and passes each row as its own argument, so the outer array must keep at least 8 entries
        /// in both. A row may stay null.
        /// </summary>
        public int[][] AudioOptimizerBandsGains = new int[8][];
        public int AudioOptimizerEnable;
        public int GraphicEqualizerEnable;
        public uint GraphicEqualizerBandsCount;
        public uint[] GraphicEqualizerBandsFreq;
        public int[] GraphicEqualizerBandsGains;
        public uint RegulatorTuningBandsCount;
        public uint[] RegulatorTuningBandCenters;
        public int[] RegulatorTuningLowThresholds;
        public int[] RegulatorTuningHighThresholds;
        public int[] RegulatorTuningIsolatedBands;
        public int RegulatorEnable;
        public int RegulatorSpeakerDistortionEnable;
        public int RegulatorRelaxationAmount;
        public int RegulatorTimbrePreservation;
        public int RegulatorOverdrive;
        public int VirtualizerHeadphoneReverbGain;
        public uint VirtualizerSpeakerAngle;
        public uint VirtualizerSpeakerStartFreq;
        public int Mi2ieqSteeringEnable;
        public int Mi2dvLevelerSteeringEnable;
        public int Mi2dialogEnhancerSteeringEnable;
        public int Mi2surroundCompressorSteeringEnable;
        public int SurroundDecoderEnable;
        public int SurroundBoost;
        public int DeDucking;
        public int DeAmount;
        public int DeEnable;
        public int VirtualizerEnable;
        public int VirtualBassMode;
        public int VirtualBassSrcFreqsLow;
        public int VirtualBassSrcFreqsHigh;
        public int VirtualBassOverallGain;
        public int VirtualBassSlopeGain;
        public int VirtualBassSubgainsCount;
        /// <summary>
        /// Starts with room for 3 values. VirtualBassSubgainsCount is stored and compared on its
        /// own, so a change in either the count or the contents resends both.
        /// </summary>
        public int[] VirtualBassSubgains = new int[3];
        public int VirtualBassMixFreqsLow;
        public int VirtualBassMixFreqsHigh;
    }

    /// <summary>
    /// Parameters that tell an IDAPEvents listener what changed since the values last sent (op).
    /// </summary>
    [ComVisible(false)]
    public class DAPParametersWithCallback : DAPParameters
    {
        /// <summary>
        /// Set only through SetCallback. UpdateCache calls it unguarded.
        /// </summary>
        private IDAPEvents callback;

        /// <summary>
        /// The values last sent to the listener; null sends every value on the next UpdateCache.
        /// </summary>
        public DAPParameters op;

        /// <summary>
        /// Replacing the listener leaves op as it is. A new listener therefore hears only the
        /// values that changed since the last send, not the full set; clearing op sends it
        /// everything.
        /// </summary>
        public void SetCallback(IDAPEvents callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Copies field by field, array references included, so this object and param share arrays
        /// afterwards. op is not touched, so the next UpdateCache reports how param differs from
        /// what was last sent.
        /// </summary>
        public void SetValue(DAPParameters param)
        {
            CopyValues(param, this);
        }

        /// <summary>
        /// Example: with op null, every OnChange method fires once. If only IeqBandsTargets[2]
        /// later goes from 10 to 12, only OnChangeIeqBands fires, with the unchanged count and
        /// centers and the new targets. Calls come in the order of the checks below.
        /// </summary>
        public void UpdateCache()
        {
            DAPParameters o = op;
            // The null test comes first, so op's fields are read only when there is an op.
            if (o == null || o.SystemGain != SystemGain) callback.OnChangeSystemGain(SystemGain);
            if (o == null || o.CalibrationBoost != CalibrationBoost) callback.OnChangeCalibrationBoost(CalibrationBoost);
            if (o == null || o.VolmaxBoost != VolmaxBoost) callback.OnChangeVolmaxBoost(VolmaxBoost);
            if (o == null || o.Pregain != Pregain) callback.OnChangePregain(Pregain);
            if (o == null || o.Postgain != Postgain) callback.OnChangePostgain(Postgain);
            if (o == null || o.VolumeModelerCalibration != VolumeModelerCalibration) callback.OnChangeVolumeModelerCalibration(VolumeModelerCalibration);
            if (o == null || o.VolumeLevelerOutTarget != VolumeLevelerOutTarget) callback.OnChangeVolumeLevelerOutTarget(VolumeLevelerOutTarget);
            if (o == null || o.VolumeLevelerInTarget != VolumeLevelerInTarget) callback.OnChangeVolumeLevelerInTarget(VolumeLevelerInTarget);
            if (o == null || o.VolumeModelerEnable != VolumeModelerEnable) callback.OnChangeVolumeModelerEnable(VolumeModelerEnable);
            if (o == null || o.IeqEnable != IeqEnable) callback.OnChangeIeqEnable(IeqEnable);
            if (o == null || o.VolumeLevelerEnable != VolumeLevelerEnable) callback.OnChangeVolumeLevelerEnable(VolumeLevelerEnable);
            if (o == null || o.VolumeLevelerAmount != VolumeLevelerAmount) callback.OnChangeVolumeLevelerAmount(VolumeLevelerAmount);
            if (o == null || o.IeqAmount != IeqAmount) callback.OnChangeIeqAmount(IeqAmount);
            // Arrays are compared by contents, not by reference. An array changed in place is
            // still seen, because op holds its own clones.
            if (o == null || o.IeqBandsCount != IeqBandsCount || !Same(o.IeqBandsCenters, IeqBandsCenters) || !Same(o.IeqBandsTargets, IeqBandsTargets))
                callback.OnChangeIeqBands(IeqBandsCount, IeqBandsCenters, IeqBandsTargets);
            if (o == null || o.BassEnhancerEnable != BassEnhancerEnable) callback.OnChangeBassEnhancerEnable(BassEnhancerEnable);
            if (o == null || o.BassEnhancerBoost != BassEnhancerBoost) callback.OnChangeBassEnhancerBoost(BassEnhancerBoost);
            if (o == null || o.BassEnhancerCutoffFrequency != BassEnhancerCutoffFrequency) callback.OnChangeBassEnhancerCutoffFrequency(BassEnhancerCutoffFrequency);
            if (o == null || o.BassEnhancerWidth != BassEnhancerWidth) callback.OnChangeBassEnhancerWidth(BassEnhancerWidth);
            // Each gain row is compared on its own, and a change in any one of the 8 resends the
            // count, the frequencies and all 8 rows.
            if (o == null || o.AudioOptimizerBandsCount != AudioOptimizerBandsCount || !Same(o.AudioOptimizerBandsFreq, AudioOptimizerBandsFreq)
                || Enumerable.Range(0, 8).Any(i => !Same(o.AudioOptimizerBandsGains[i], AudioOptimizerBandsGains[i])))
                callback.OnChangeAudioOptimizerBands(AudioOptimizerBandsCount, AudioOptimizerBandsFreq,
                    AudioOptimizerBandsGains[0], AudioOptimizerBandsGains[1], AudioOptimizerBandsGains[2], AudioOptimizerBandsGains[3],
                    AudioOptimizerBandsGains[4], AudioOptimizerBandsGains[5], AudioOptimizerBandsGains[6], AudioOptimizerBandsGains[7]);
            if (o == null || o.AudioOptimizerEnable != AudioOptimizerEnable) callback.OnChangeAudioOptimizerEnable(AudioOptimizerEnable);
            if (o == null || o.GraphicEqualizerEnable != GraphicEqualizerEnable) callback.OnChangeGraphicEqualizerEnable(GraphicEqualizerEnable);
            if (o == null || o.GraphicEqualizerBandsCount != GraphicEqualizerBandsCount || !Same(o.GraphicEqualizerBandsFreq, GraphicEqualizerBandsFreq)
                || !Same(o.GraphicEqualizerBandsGains, GraphicEqualizerBandsGains))
                callback.OnChangeGraphicEqualizerBands(GraphicEqualizerBandsCount, GraphicEqualizerBandsFreq, GraphicEqualizerBandsGains);
            if (o == null || o.RegulatorTuningBandsCount != RegulatorTuningBandsCount || !Same(o.RegulatorTuningBandCenters, RegulatorTuningBandCenters)
                || !Same(o.RegulatorTuningLowThresholds, RegulatorTuningLowThresholds) || !Same(o.RegulatorTuningHighThresholds, RegulatorTuningHighThresholds)
                || !Same(o.RegulatorTuningIsolatedBands, RegulatorTuningIsolatedBands))
                callback.OnChangeRegulatorTuning(RegulatorTuningBandsCount, RegulatorTuningBandCenters, RegulatorTuningLowThresholds,
                    RegulatorTuningHighThresholds, RegulatorTuningIsolatedBands);
            if (o == null || o.RegulatorEnable != RegulatorEnable) callback.OnChangeRegulatorEnable(RegulatorEnable);
            if (o == null || o.RegulatorSpeakerDistortionEnable != RegulatorSpeakerDistortionEnable) callback.OnChangeRegulatorSpeakerDistortionEnable(RegulatorSpeakerDistortionEnable);
            if (o == null || o.RegulatorRelaxationAmount != RegulatorRelaxationAmount) callback.OnChangeRegulatorRelaxationAmount(RegulatorRelaxationAmount);
            if (o == null || o.RegulatorTimbrePreservation != RegulatorTimbrePreservation) callback.OnChangeRegulatorTimbrePreservation(RegulatorTimbrePreservation);
            if (o == null || o.RegulatorOverdrive != RegulatorOverdrive) callback.OnChangeRegulatorOverdrive(RegulatorOverdrive);
            if (o == null || o.VirtualizerHeadphoneReverbGain != VirtualizerHeadphoneReverbGain) callback.OnChangeVirtualizerHeadphoneReverbGain(VirtualizerHeadphoneReverbGain);
            if (o == null || o.VirtualizerSpeakerAngle != VirtualizerSpeakerAngle) callback.OnChangeVirtualizerSpeakerAngle(VirtualizerSpeakerAngle);
            if (o == null || o.VirtualizerSpeakerStartFreq != VirtualizerSpeakerStartFreq) callback.OnChangeVirtualizerSpeakerStartFreq(VirtualizerSpeakerStartFreq);
            if (o == null || o.Mi2ieqSteeringEnable != Mi2ieqSteeringEnable) callback.OnChangeMi2ieqSteeringEnable(Mi2ieqSteeringEnable);
            if (o == null || o.Mi2dvLevelerSteeringEnable != Mi2dvLevelerSteeringEnable) callback.OnChangeMi2dvLevelerSteeringEnable(Mi2dvLevelerSteeringEnable);
            if (o == null || o.Mi2dialogEnhancerSteeringEnable != Mi2dialogEnhancerSteeringEnable) callback.OnChangeMi2dialogEnhancerSteeringEnable(Mi2dialogEnhancerSteeringEnable);
            if (o == null || o.Mi2surroundCompressorSteeringEnable != Mi2surroundCompressorSteeringEnable) callback.OnChangeMi2surroundCompressorSteeringEnable(Mi2surroundCompressorSteeringEnable);
            if (o == null || o.SurroundDecoderEnable != SurroundDecoderEnable) callback.OnChangeSurroundDecoderEnable(SurroundDecoderEnable);
            if (o == null || o.SurroundBoost != SurroundBoost) callback.OnChangeSurroundBoost(SurroundBoost);
            if (o == null || o.DeDucking != DeDucking) callback.OnChangeDeDucking(DeDucking);
            if (o == null || o.DeAmount != DeAmount) callback.OnChangeDeAmount(DeAmount);
            if (o == null || o.DeEnable != DeEnable) callback.OnChangeDeEnable(DeEnable);
            if (o == null || o.VirtualizerEnable != VirtualizerEnable) callback.OnChangeVirtualizerEnable(VirtualizerEnable);
            if (o == null || o.VirtualBassMode != VirtualBassMode) callback.OnChangeVirtualBassMode(VirtualBassMode);
            // Low and high go out together in one call, even when only one of them changed. The
            // mix frequency pair below works the same way.
            if (o == null || o.VirtualBassSrcFreqsLow != VirtualBassSrcFreqsLow || o.VirtualBassSrcFreqsHigh != VirtualBassSrcFreqsHigh)
                callback.OnChangeVirtualBassSrcFreqs(VirtualBassSrcFreqsLow, VirtualBassSrcFreqsHigh);
            if (o == null || o.VirtualBassOverallGain != VirtualBassOverallGain) callback.OnChangeVirtualBassOverallGain(VirtualBassOverallGain);
            if (o == null || o.VirtualBassSlopeGain != VirtualBassSlopeGain) callback.OnChangeVirtualBassSlopeGain(VirtualBassSlopeGain);
            if (o == null || o.VirtualBassSubgainsCount != VirtualBassSubgainsCount || !Same(o.VirtualBassSubgains, VirtualBassSubgains))
                callback.OnChangeVirtualBassSubgains(VirtualBassSubgainsCount, VirtualBassSubgains);
            if (o == null || o.VirtualBassMixFreqsLow != VirtualBassMixFreqsLow || o.VirtualBassMixFreqsHigh != VirtualBassMixFreqsHigh)
                callback.OnChangeVirtualBassMixFreqs(VirtualBassMixFreqsLow, VirtualBassMixFreqsHigh);

            // The arrays are copied, so that later changes to this object's arrays don't reach op.
            DAPParameters sent = new DAPParameters();
            CopyValues(this, sent);
            // Array.Clone is shallow. For the jagged AudioOptimizerBandsGains this loop copies
            // only the outer array, so its rows would still be shared without the loop below.
            foreach (FieldInfo field in typeof(DAPParameters).GetFields())
            {
                // Integer fields and null arrays give null here and keep the values CopyValues put
                // in.
                System.Array values = field.GetValue(sent) as System.Array;
                if (values != null)
                    field.SetValue(sent, values.Clone());
            }
            // Clones each gain row so that op owns its rows. A null row stays null through ?.
            for (int i = 0; i < sent.AudioOptimizerBandsGains.Length; i++)
                sent.AudioOptimizerBandsGains[i] = (int[])sent.AudioOptimizerBandsGains[i]?.Clone();
            // op changes only after every callback has returned. If a callback throws, op keeps
            // the older snapshot, and the next UpdateCache repeats the calls that had already been
            // made.
            op = sent;
        }

        /// <summary>
        /// Reflects over DAPParameters, not the runtime type, so op and callback on
        /// DAPParametersWithCallback are never copied.
        /// </summary>
        private static void CopyValues(DAPParameters from, DAPParameters to)
        {
            foreach (FieldInfo field in typeof(DAPParameters).GetFields())
                field.SetValue(to, field.GetValue(from));
        }

        /// <summary>
        /// Null matches only null; otherwise the arrays match element by element. So {1,2} vs {1,2}
        /// matches, {1,2} vs {1,2,0} does not, and null vs an empty array does not.
        /// </summary>
        private static bool Same<T>(T[] a, T[] b)
        {
            return a == null ? b == null : b != null && a.SequenceEqual(b);
        }
    }

    /// <summary>
    /// The device's intermediate tuning flags that GetTuningData combines with the profile's.
    /// </summary>
    [ComVisible(false)]
    public class intermediate_resolver
    {
        public int audio_optimizer_enable;
        public int bass_enhancer_enable;
        public int bass_extraction_enable;
        public int regulator_enable;
        public int regulator_speaker_dist_enable;
        public int surround_decoder_enable;
        public int volume_modeler_enable;
        public int partial_output_mode_channels;
        public int partial_output_mode_mixmatrix;
        public int partial_virtual_bass_enable;
        public int partial_virtual_bass_mode;
        public int partial_virtualizer_enable;
    }
}
