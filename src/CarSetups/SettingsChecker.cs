/*
 * Turns the readings in a ChannelSettings into weighted scores. SettingsKey holds the weights,
 * thresholds and ranges. Balance checks each channel the key turns on, makes a score for each one
 * that passes, and writes their sum, capped to 0..100, to Channel8 of a new ChannelSettings,
 * without touching its input. ToPercentByte is the shared step that clamps each score to 0..100
 * and rounds it.
 */
using App.Telemetry;

namespace CarSetups
{
    public static class SettingsChecker
    {
        #region Assist Calculations
        /// <summary>
        /// protobuf-net contract: each ProtoMember number is that field's tag in serialized data,
        /// so renumbering or reusing a tag breaks reading data that was written earlier.
        /// </summary>
        [ProtoBuf.ProtoContract]
        public class SettingsKey
        {
            [ProtoBuf.ProtoMember(1)]
            public byte IdealLineWeight;
            [ProtoBuf.ProtoMember(2)]
            public byte StabilityControlWeight;
            [ProtoBuf.ProtoMember(3)]
            public byte TractionControlLow;
            [ProtoBuf.ProtoMember(4)]
            public byte TractionControlHigh;
            [ProtoBuf.ProtoMember(5)]
            public byte AbsLow;
            [ProtoBuf.ProtoMember(6)]
            public byte AbsHigh;
            [ProtoBuf.ProtoMember(7)]
            public byte DamageWeight;
            [ProtoBuf.ProtoMember(8)]
            public byte TyreTempWeight;
            [ProtoBuf.ProtoMember(9)]
            public byte StabilityControlMax;
            [ProtoBuf.ProtoMember(10)]
            public byte DamageMax;
            [ProtoBuf.ProtoMember(11)]
            public byte DamageMin;
            [ProtoBuf.ProtoMember(12)]
            public byte TyreTempMin;
            [ProtoBuf.ProtoMember(13)]
            public byte TyreTempMax;
            [ProtoBuf.ProtoMember(14)]
            public byte TyreTempTolerance;
            [ProtoBuf.ProtoMember(15)]
            public byte Weight15;
            [ProtoBuf.ProtoMember(16)]
            public byte Weight16;
            [ProtoBuf.ProtoMember(17)]
            public byte Weight17;
            [ProtoBuf.ProtoMember(18)]
            public bool Flag18;
            [ProtoBuf.ProtoMember(19)]
            public bool Flag19;
            [ProtoBuf.ProtoMember(20)]
            public bool Flag20;
            [ProtoBuf.ProtoMember(21)]
            public bool Flag21;
            [ProtoBuf.ProtoMember(22)]
            public bool Flag22;
            [ProtoBuf.ProtoMember(23)]
            public bool Flag23;
            [ProtoBuf.ProtoMember(24)]
            public bool Flag24;
            [ProtoBuf.ProtoMember(25)]
            public bool Flag25;
            [ProtoBuf.ProtoMember(26)]
            public bool Flag26;
            [ProtoBuf.ProtoMember(27)]
            public bool Flag27;
            [ProtoBuf.ProtoMember(28)]
            public bool Flag28;
            [ProtoBuf.ProtoMember(29)]
            public bool Flag29;
            [ProtoBuf.ProtoMember(30)]
            public byte Level30;
            [ProtoBuf.ProtoMember(31)]
            public byte Level31;

            /// <summary>
            /// Gives protobuf-net a parameterless constructor to create instances with.
            /// </summary>
            public SettingsKey() { }

            /// <summary>
            /// Copies the fields through JsonStore.CopyFieldsAndProperties. A null orig is logged
            /// and leaves every byte at 0 and every flag false.
            /// </summary>
            public SettingsKey(SettingsChecker.SettingsKey orig)
            {
                if (orig == null)
                {
                    Log.Error(null);
                    return;
                }

                JsonStore.CopyFieldsAndProperties(this, orig);
            }

            /// <summary>
            /// Prints the weights, limits and ranges, but not Weight15 to Weight17 or the flag and
            /// level fields.
            /// </summary>
            public override string ToString()
            {
                return string.Format("IL: {0}, ", IdealLineWeight) +
                    string.Format("SC: {0} ({1}, ", StabilityControlWeight, StabilityControlMax) +
                    string.Format("TR: [ {0}, {1} ], ", TractionControlLow, TractionControlHigh) +
                    string.Format("AB: [ {0}, {1} ], ", AbsLow, AbsHigh) +
                    string.Format("DM: {0} ({1}, {2}), ", DamageWeight, DamageMax, DamageMin) +
                    string.Format("TT: {0} ({1}c, {2}c, {3}c) ]", TyreTempWeight, TyreTempMin, TyreTempMax, TyreTempTolerance);
            }
        }

        /// <summary>
        /// A null argument is logged as critical and returns null. Otherwise a channel scores only
        /// when its weight is positive and its reading meets that channel's test; a channel that
        /// does not score keeps the value a new ChannelSettings starts with.
        /// </summary>
        public static Protocol.ChannelSettings Balance(SettingsKey asList, Protocol.ChannelSettings toChange)
        {
            if (asList == null || toChange == null)
            {
                Log.Critical(null);
                return null;
            }

            Protocol.ChannelSettings ret = new Protocol.ChannelSettings();

            // Uses the raw weight and is the only score that skips ToPercentByte.
            if (asList.IdealLineWeight > 0 && toChange.Channel1 > 0)
                ret.Channel1 = (byte)asList.IdealLineWeight;

            if (asList.StabilityControlWeight > 0 && toChange.Channel2 > 0)
            {
                // Any InverseLerp result above 1 is capped, so the score never exceeds the weight;
                // a negative product is raised to 0 by ToPercentByte.
                float sc = MathHelper.InverseLerp(0, asList.StabilityControlMax, toChange.Channel2);
                if (sc > 1.0f)
                    sc = 1.0f;

                ret.Channel2 = ToPercentByte(sc * asList.StabilityControlWeight);
            }

            // High wins when it is set and the reading is 2 or more. Otherwise Low applies to any
            // reading of 1 or more, which includes a reading of 2 when High is 0: for example,
            // reading 3 with High 0 and Low 5 scores 5.
            if (asList.TractionControlHigh > 0 && toChange.Channel3 >= 2)
                ret.Channel3 = ToPercentByte(asList.TractionControlHigh);
            else if (asList.TractionControlLow > 0 && toChange.Channel3 >= 1)
                ret.Channel3 = ToPercentByte(asList.TractionControlLow);

            // Uses the same two-step rule as Channel3.
            if (asList.AbsHigh > 0 && toChange.Channel4 >= 2)
                ret.Channel4 = ToPercentByte(asList.AbsHigh);
            else if (asList.AbsLow > 0 && toChange.Channel4 >= 1)
                ret.Channel4 = ToPercentByte(asList.AbsLow);

            // Scores only when the reading is below DamageMin; the InverseLerp fraction is capped
            // at 1 and then multiplied by the weight.
            if (asList.DamageWeight > 0 && toChange.Channel5 < asList.DamageMin)
            {
                float dm = MathHelper.InverseLerp(asList.DamageMin, asList.DamageMax, toChange.Channel5);

                if (dm > 1.0f)
                    dm = 1.0f;

                ret.Channel5 = ToPercentByte(dm * asList.DamageWeight);
            }

            if (asList.TyreTempWeight > 0)
            {
                // Scores only outside the TyreTempMin..TyreTempMax range. The distance outside is
                // divided by TyreTempTolerance when that is above 1, capped at 1, then multiplied
                // by the weight. For example, with min 70, max 100, tolerance 10 and reading 65: 5
                // / 10 = 0.5, and with weight 20 the score is 10.
                if (toChange.Channel6 < asList.TyreTempMin || toChange.Channel6 > asList.TyreTempMax)
                {
                    float tt;

                    if (toChange.Channel6 < asList.TyreTempMin)
                        tt = asList.TyreTempMin - toChange.Channel6;
                    else tt = toChange.Channel6 - asList.TyreTempMax;

                    if (asList.TyreTempTolerance > 1)
                        tt /= asList.TyreTempTolerance;

                    if (tt > 1.0f)
                        tt = 1.0f;

                    ret.Channel6 = ToPercentByte(tt * asList.TyreTempWeight);
                }
            }

            // These channels are always 0 but are still added to the total.
            ret.Channel7 = ToPercentByte(0f);
            ret.Channel9 = ToPercentByte(0f);
            ret.Channel10 = ToPercentByte(0f);

            // Channel8 is left out because it receives the total. The sum is an int, so it cannot
            // overflow, and it is clamped to 0..100 before the byte cast.
            int total = ret.Channel1 + ret.Channel2 + ret.Channel3 + ret.Channel4 + ret.Channel5 + ret.Channel6 + ret.Channel7 + ret.Channel9 + ret.Channel10;

            if (total < 0)
            {
                Log.Warning("Bad total value: " + total);
                total = 0;
            }

            if (total > 100)
            {
                Log.Warning("Bad total value: " + total);
                total = 100;
            }

            ret.Channel8 = (byte)total;

            return ret;
        }

        /// <summary>
        /// Clamps to 0..100, logging a warning at either limit, then rounds with MathHelper.Round;
        /// for example, 150 becomes 100 and -3 becomes 0.
        /// </summary>
        private static byte ToPercentByte(float f)
        {
            if (f > 100)
            {
                Log.Warning("Value too high: " + f);
                f = 100;
            }

            if (f < 0)
            {
                Log.Warning("Value too low: " + f);
                f = 0;
            }

            return (byte)MathHelper.Round(f);
        }
        #endregion
    }
}
