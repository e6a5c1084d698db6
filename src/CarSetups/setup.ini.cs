using System;
using System.Collections.Generic;
using App.Telemetry;
using ProtoBuf;

namespace CarSetups {
    public static class CarSetupFile {
        /// <summary>
        /// One nullable int per setup key. Null means the key was absent from the file, and
        /// SaveFile omits it. The ProtoMember numbers identify fields in the serialized form, so
        /// existing numbers must not be reused or renumbered.
        /// </summary>
        [ProtoContract]
        public class CarSetup {
            [ProtoMember(1)] public int? ARB_FRONT;
            [ProtoMember(2)] public int? ARB_REAR;
            [ProtoMember(3)] public int? ARB_FRONT_NMM;
            [ProtoMember(4)] public int? ARB_REAR_NMM;
            [ProtoMember(5)] public int? WING_0;
            [ProtoMember(6)] public int? WING_1;
            [ProtoMember(7)] public int? DIFF_POWER;
            [ProtoMember(8)] public int? DIFF_COAST;
            [ProtoMember(9)] public int? DIFF_PRELOAD;
            [ProtoMember(10)] public int? PRESSURE_LF;
            [ProtoMember(11)] public int? PRESSURE_RF;
            [ProtoMember(12)] public int? PRESSURE_LR;
            [ProtoMember(13)] public int? PRESSURE_RR;
            [ProtoMember(14)] public int? BRAKE_POWER_MULT;
            [ProtoMember(15)] public int? FRONT_BIAS;
            [ProtoMember(16)] public int? DAMP_FAST_BUMP_LF;
            [ProtoMember(17)] public int? DAMP_BUMP_LF;
            [ProtoMember(18)] public int? DAMP_FAST_REBOUND_LF;
            [ProtoMember(19)] public int? DAMP_REBOUND_LF;
            [ProtoMember(20)] public int? BUMP_STOP_RATE_LF;
            [ProtoMember(21)] public int? SPRING_RATE_LF;
            [ProtoMember(22)] public int? PROGRESSIVE_SPRING_RATE_LF;
            [ProtoMember(23)] public int? ROD_LENGTH_LF;
            [ProtoMember(24)] public int? CAMBER_LF;
            [ProtoMember(25)] public int? TOE_OUT_LF;
            [ProtoMember(26)] public int? PACKER_RANGE_LF;
            [ProtoMember(27)] public int? DAMP_FAST_BUMP_RF;
            [ProtoMember(28)] public int? DAMP_BUMP_RF;
            [ProtoMember(29)] public int? DAMP_FAST_REBOUND_RF;
            [ProtoMember(30)] public int? DAMP_REBOUND_RF;
            [ProtoMember(31)] public int? BUMP_STOP_RATE_RF;
            [ProtoMember(32)] public int? SPRING_RATE_RF;
            [ProtoMember(33)] public int? PROGRESSIVE_SPRING_RATE_RF;
            [ProtoMember(34)] public int? ROD_LENGTH_RF;
            [ProtoMember(35)] public int? CAMBER_RF;
            [ProtoMember(36)] public int? TOE_OUT_RF;
            [ProtoMember(37)] public int? PACKER_RANGE_RF;
            [ProtoMember(38)] public int? DAMP_FAST_BUMP_LR;
            [ProtoMember(39)] public int? DAMP_BUMP_LR;
            [ProtoMember(40)] public int? DAMP_FAST_REBOUND_LR;
            [ProtoMember(41)] public int? DAMP_REBOUND_LR;
            [ProtoMember(42)] public int? BUMP_STOP_RATE_LR;
            [ProtoMember(43)] public int? SPRING_RATE_LR;
            [ProtoMember(44)] public int? PROGRESSIVE_SPRING_RATE_LR;
            [ProtoMember(45)] public int? ROD_LENGTH_LR;
            [ProtoMember(46)] public int? CAMBER_LR;
            [ProtoMember(47)] public int? TOE_OUT_LR;
            [ProtoMember(48)] public int? PACKER_RANGE_LR;
            [ProtoMember(49)] public int? DAMP_FAST_BUMP_RR;
            [ProtoMember(50)] public int? DAMP_BUMP_RR;
            [ProtoMember(51)] public int? DAMP_FAST_REBOUND_RR;
            [ProtoMember(52)] public int? DAMP_REBOUND_RR;
            [ProtoMember(53)] public int? BUMP_STOP_RATE_RR;
            [ProtoMember(54)] public int? SPRING_RATE_RR;
            [ProtoMember(55)] public int? PROGRESSIVE_SPRING_RATE_RR;
            [ProtoMember(56)] public int? ROD_LENGTH_RR;
            [ProtoMember(57)] public int? CAMBER_RR;
            [ProtoMember(58)] public int? TOE_OUT_RR;
            [ProtoMember(59)] public int? PACKER_RANGE_RR;
            [ProtoMember(60)] public int? INTERNAL_GEAR_0;
            [ProtoMember(61)] public int? INTERNAL_GEAR_1;
            [ProtoMember(62)] public int? INTERNAL_GEAR_2;
            [ProtoMember(63)] public int? INTERNAL_GEAR_3;
            [ProtoMember(64)] public int? INTERNAL_GEAR_4;
            [ProtoMember(65)] public int? INTERNAL_GEAR_5;
            [ProtoMember(66)] public int? INTERNAL_GEAR_6;
            [ProtoMember(67)] public int? INTERNAL_GEAR_7;
            [ProtoMember(68)] public int? INTERNAL_GEAR_8;
            [ProtoMember(69)] public int? FINAL_RATIO;
            [ProtoMember(70)] public int? ENGINE_LIMITER;
            [ProtoMember(71)] public int? COAST_TORQUE_MULT;
            [ProtoMember(72)] public int? FUEL;
            [ProtoMember(73)] public int? WING_2;
            [ProtoMember(74)] public int? WING_3;
            [ProtoMember(75)] public int? WING_4;
            [ProtoMember(76)] public int? WING_5;
            [ProtoMember(77)] public int? WING_6;
            [ProtoMember(78)] public int? WING_7;
            [ProtoMember(79)] public int? WING_8;
            [ProtoMember(80)] public int? WING_9;
            [ProtoMember(81)] public int? BUMP_STOP_RATE_HF;
            [ProtoMember(82)] public int? DAMP_BUMP_HF;
            [ProtoMember(83)] public int? DAMP_FAST_BUMP_HF;
            [ProtoMember(84)] public int? DAMP_FAST_REBOUND_HF;
            [ProtoMember(85)] public int? DAMP_REBOUND_HF;
            [ProtoMember(86)] public int? PROGRESSIVE_SPRING_RATE_HF;
            [ProtoMember(87)] public int? ROD_LENGTH_HF;
            [ProtoMember(88)] public int? SPRING_RATE_HF;
            [ProtoMember(89)] public int? ABS;
            [ProtoMember(90)] public int? TRACTION_CONTROL;
            [ProtoMember(91)] public int? TYRES;
            [ProtoMember(92)] public int? CENTER_DIFF_PRELOAD;
            [ProtoMember(93)] public int? REAR_DIFF_PRELOAD;
            [ProtoMember(94)] public int? DAMP_BUMP_HR;
            [ProtoMember(95)] public int? DAMP_FAST_BUMP_HR;
            [ProtoMember(96)] public int? DAMP_FAST_REBOUND_HR;
            [ProtoMember(97)] public int? DAMP_REBOUND_HR;
            [ProtoMember(98)] public int? GEARSET;
            [ProtoMember(99)] public int? TURBO;
            [ProtoMember(100)] public int? WING_10;
            [ProtoMember(101)] public int? MGUK_DELIVERY;
            [ProtoMember(102)] public int? MGUK_RECOVERY;
            [ProtoMember(103)] public int? MGUH_MODE;
            [ProtoMember(104)] public int? PACKER_RANGE_HF;
            [ProtoMember(105)] public int? PACKER_RANGE_HR;
            [ProtoMember(106)] public int? SPRING_RATE_HR;
            [ProtoMember(107)] public int? STEER_ASSIST;
            [ProtoMember(108)] public int? BRAKE_ENGINE;
            [ProtoMember(109)] public int? RULES;
            [ProtoMember(110)] public int? MIN_HEIGHT;
            [ProtoMember(111)] public int? CENTER_DIFF_POWER;
            [ProtoMember(112)] public int? CENTER_DIFF_COAST;
            [ProtoMember(113)] public int? AWD_FRONT_TORQUE_DISTRIBUTION;
            [ProtoMember(114)] public int? PROGRESSIVE_SPRING_RATE_HR;
            [ProtoMember(115)] public int? BUMP_STOP_RATE_HR;
            [ProtoMember(116)] public int? ENGINE_MAPS;
            [ProtoMember(117)] public int? FRONT_DIFF_COAST;
            [ProtoMember(118)] public int? FRONT_DIFF_POWER;
            [ProtoMember(119)] public int? FRONT_DIFF_PRELOAD;
            [ProtoMember(120)] public int? REAR_DIFF_COAST;
            [ProtoMember(121)] public int? REAR_DIFF_POWER;
            [ProtoMember(122)] public int? WING_11;
            [ProtoMember(123)] public int? WING_12;
            [ProtoMember(124)] public int? AEROMAP;
            [ProtoMember(125)] public int? BRAKE_DUCT_F;
            [ProtoMember(126)] public int? BUMPSTOP_NUM_HF;
            [ProtoMember(127)] public int? BUMPSTOP_NUM_HR;
            [ProtoMember(128)] public int? DAMPER_BUMP_LF;
            [ProtoMember(129)] public int? DAMPER_BUMP_RF;
            [ProtoMember(130)] public int? DAMPER_BUMP_LR;
            [ProtoMember(131)] public int? DAMPER_BUMP_RR;
            [ProtoMember(132)] public int? DAMPER_FAST_BUMP_LF;
            [ProtoMember(133)] public int? DAMPER_FAST_BUMP_RF;
            [ProtoMember(134)] public int? DAMPER_FAST_BUMP_LR;
            [ProtoMember(135)] public int? DAMPER_FAST_BUMP_RR;
            [ProtoMember(136)] public int? DAMPER_FAST_REBOUND_LF;
            [ProtoMember(137)] public int? DAMPER_FAST_REBOUND_RF;
            [ProtoMember(138)] public int? DAMPER_FAST_REBOUND_LR;
            [ProtoMember(139)] public int? DAMPER_FAST_REBOUND_RR;
            [ProtoMember(140)] public int? DAMPER_REBOUND_LF;
            [ProtoMember(141)] public int? DAMPER_REBOUND_LR;
            [ProtoMember(142)] public int? DAMPER_REBOUND_RF;
            [ProtoMember(143)] public int? DAMPER_REBOUND_RR;
        }

        /// <summary>
        /// Reads the file and parses it. The result is null on any malformed content, as described
        /// in ParseLines.
        /// </summary>
        public static CarSetup ParseText(string iniFilename) {
            return ParseLines(FileSystem.ReadAllLines(iniFilename));
        }

        /// <summary>
        /// Null or empty input gives null. The parse is all-or-nothing: any bad line gives null
        /// rather than a partially filled setup.
        /// </summary>
        public static CarSetup ParseLines(string[] lines) {
            if (ArrayHelper.IsEmpty(lines, false)) {
                Log.Unexpected(null);
                return null;
            }

            var result = new CarSetup();
            var key = "";

            // Deserialize takes i by ref, but it never moves it. The loop feeds each line in turn.
            for (var i = 0; i < lines.Length; i++) {
                if (!Deserialize(result, lines, ref i, ref key)) {
                    return null;
                }
            }

            // A header at the end of the file with no VALUE line still leaves key set. For
            // example, a file ending in "[FUEL]" fails as a whole rather than yielding a partial
            // setup.
            if (StringHelper.IsNotEmpty(key)) {
                Log.Warning("Did not get final value.");
                return null;
            }

            return result;
        }

        /// <summary>
        /// Consumes one line per call and keeps the parser state in key. An empty key means a
        /// "[NAME]" header is expected next, and a non-empty key means its value line is expected.
        /// Returning false stops the parse, and ParseLines then returns null.
        /// </summary>
        private static bool Deserialize(CarSetup parsed, string[] lines, ref int i, ref string key) {
            if (parsed == null || ArrayHelper.IsEmpty(lines, false) || i >= lines.Length) {
                Log.Unexpected(null);
                return false;
            }

            // Blank lines are skipped in every state, including between a header and its VALUE
            // line.
            if (StringHelper.IsEmpty(lines[i])) return true;

            if (StringHelper.IsEmpty(key)) {
                // A header must be the whole line in brackets. Surrounding whitespace is not
                // trimmed, so " [FUEL]" is rejected as a bad key.
                if (lines[i].StartsWith("[") && lines[i].EndsWith("]")) {
                    key = lines[i].Substring(1, lines[i].Length - 2);
                    if (StringHelper.IsEmpty(key)) {
                        Log.Warning("Empty key: " + lines[i]);
                        return false;
                    }
                } else {
                    Log.Warning("Bad key: " + lines[i]);
                    return false;
                }
            } else {
                // A new header while a value is still pending means the previous section had no
                // value. This is treated as malformed input.
                if (lines[i].StartsWith("[")) {
                    Log.Warning("Got a key: " + lines[i]);
                    return false;
                }

                if (lines[i].StartsWith("VALUE=")) {
                    int value;
                    // The text after "VALUE=" must parse as a whole int. A fractional value such
                    // as "VALUE=1.5" fails the entire file.
                    if (!int.TryParse(lines[i].Substring(6), out value)) {
                        Log.Warning("Not an int: " + lines[i]);
                        key = "";
                        return false;
                    }
                    
                    // Header names are matched one by one to the field with the same name. A new
                    // field needs its own branch here, and it must also be a public int? field so
                    // SaveFile can write it.
                    if (StringHelper.AreEqual(key, "ABS")) {
                        parsed.ABS = value;
                    } else if (StringHelper.AreEqual(key, "ARB_FRONT")) {
                        parsed.ARB_FRONT = value;
                    } else if (StringHelper.AreEqual(key, "ARB_REAR")) {
                        parsed.ARB_REAR = value;
                    } else if (StringHelper.AreEqual(key, "ARB_FRONT_NMM")) {
                        parsed.ARB_FRONT_NMM = value;
                    } else if (StringHelper.AreEqual(key, "ARB_REAR_NMM")) {
                        parsed.ARB_REAR_NMM = value;
                    } else if (StringHelper.AreEqual(key, "WING_0")) {
                        parsed.WING_0 = value;
                    } else if (StringHelper.AreEqual(key, "WING_1")) {
                        parsed.WING_1 = value;
                    } else if (StringHelper.AreEqual(key, "DIFF_POWER")) {
                        parsed.DIFF_POWER = value;
                    } else if (StringHelper.AreEqual(key, "DIFF_COAST")) {
                        parsed.DIFF_COAST = value;
                    } else if (StringHelper.AreEqual(key, "DIFF_PRELOAD")) {
                        parsed.DIFF_PRELOAD = value;
                    } else if (StringHelper.AreEqual(key, "PRESSURE_LF")) {
                        parsed.PRESSURE_LF = value;
                    } else if (StringHelper.AreEqual(key, "PRESSURE_RF")) {
                        parsed.PRESSURE_RF = value;
                    } else if (StringHelper.AreEqual(key, "PRESSURE_LR")) {
                        parsed.PRESSURE_LR = value;
                    } else if (StringHelper.AreEqual(key, "PRESSURE_RR")) {
                        parsed.PRESSURE_RR = value;
                    } else if (StringHelper.AreEqual(key, "BRAKE_POWER_MULT")) {
                        parsed.BRAKE_POWER_MULT = value;
                    } else if (StringHelper.AreEqual(key, "FRONT_BIAS")) {
                        parsed.FRONT_BIAS = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_FAST_BUMP_LF")) {
                        parsed.DAMP_FAST_BUMP_LF = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_BUMP_LF")) {
                        parsed.DAMP_BUMP_LF = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_FAST_REBOUND_LF")) {
                        parsed.DAMP_FAST_REBOUND_LF = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_REBOUND_LF")) {
                        parsed.DAMP_REBOUND_LF = value;
                    } else if (StringHelper.AreEqual(key, "BUMP_STOP_RATE_LF")) {
                        parsed.BUMP_STOP_RATE_LF = value;
                    } else if (StringHelper.AreEqual(key, "SPRING_RATE_LF")) {
                        parsed.SPRING_RATE_LF = value;
                    } else if (StringHelper.AreEqual(key, "PROGRESSIVE_SPRING_RATE_LF")) {
                        parsed.PROGRESSIVE_SPRING_RATE_LF = value;
                    } else if (StringHelper.AreEqual(key, "ROD_LENGTH_LF")) {
                        parsed.ROD_LENGTH_LF = value;
                    } else if (StringHelper.AreEqual(key, "CAMBER_LF")) {
                        parsed.CAMBER_LF = value;
                    } else if (StringHelper.AreEqual(key, "TOE_OUT_LF")) {
                        parsed.TOE_OUT_LF = value;
                    } else if (StringHelper.AreEqual(key, "PACKER_RANGE_LF")) {
                        parsed.PACKER_RANGE_LF = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_FAST_BUMP_RF")) {
                        parsed.DAMP_FAST_BUMP_RF = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_BUMP_RF")) {
                        parsed.DAMP_BUMP_RF = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_FAST_REBOUND_RF")) {
                        parsed.DAMP_FAST_REBOUND_RF = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_REBOUND_RF")) {
                        parsed.DAMP_REBOUND_RF = value;
                    } else if (StringHelper.AreEqual(key, "BUMP_STOP_RATE_RF")) {
                        parsed.BUMP_STOP_RATE_RF = value;
                    } else if (StringHelper.AreEqual(key, "SPRING_RATE_RF")) {
                        parsed.SPRING_RATE_RF = value;
                    } else if (StringHelper.AreEqual(key, "PROGRESSIVE_SPRING_RATE_RF")) {
                        parsed.PROGRESSIVE_SPRING_RATE_RF = value;
                    } else if (StringHelper.AreEqual(key, "ROD_LENGTH_RF")) {
                        parsed.ROD_LENGTH_RF = value;
                    } else if (StringHelper.AreEqual(key, "CAMBER_RF")) {
                        parsed.CAMBER_RF = value;
                    } else if (StringHelper.AreEqual(key, "TOE_OUT_RF")) {
                        parsed.TOE_OUT_RF = value;
                    } else if (StringHelper.AreEqual(key, "PACKER_RANGE_RF")) {
                        parsed.PACKER_RANGE_RF = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_FAST_BUMP_LR")) {
                        parsed.DAMP_FAST_BUMP_LR = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_BUMP_LR")) {
                        parsed.DAMP_BUMP_LR = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_FAST_REBOUND_LR")) {
                        parsed.DAMP_FAST_REBOUND_LR = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_REBOUND_LR")) {
                        parsed.DAMP_REBOUND_LR = value;
                    } else if (StringHelper.AreEqual(key, "BUMP_STOP_RATE_LR")) {
                        parsed.BUMP_STOP_RATE_LR = value;
                    } else if (StringHelper.AreEqual(key, "SPRING_RATE_LR")) {
                        parsed.SPRING_RATE_LR = value;
                    } else if (StringHelper.AreEqual(key, "PROGRESSIVE_SPRING_RATE_LR")) {
                        parsed.PROGRESSIVE_SPRING_RATE_LR = value;
                    } else if (StringHelper.AreEqual(key, "ROD_LENGTH_LR")) {
                        parsed.ROD_LENGTH_LR = value;
                    } else if (StringHelper.AreEqual(key, "CAMBER_LR")) {
                        parsed.CAMBER_LR = value;
                    } else if (StringHelper.AreEqual(key, "TOE_OUT_LR")) {
                        parsed.TOE_OUT_LR = value;
                    } else if (StringHelper.AreEqual(key, "PACKER_RANGE_LR")) {
                        parsed.PACKER_RANGE_LR = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_FAST_BUMP_RR")) {
                        parsed.DAMP_FAST_BUMP_RR = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_BUMP_RR")) {
                        parsed.DAMP_BUMP_RR = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_FAST_REBOUND_RR")) {
                        parsed.DAMP_FAST_REBOUND_RR = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_REBOUND_RR")) {
                        parsed.DAMP_REBOUND_RR = value;
                    } else if (StringHelper.AreEqual(key, "BUMP_STOP_RATE_RR")) {
                        parsed.BUMP_STOP_RATE_RR = value;
                    } else if (StringHelper.AreEqual(key, "SPRING_RATE_RR")) {
                        parsed.SPRING_RATE_RR = value;
                    } else if (StringHelper.AreEqual(key, "PROGRESSIVE_SPRING_RATE_RR")) {
                        parsed.PROGRESSIVE_SPRING_RATE_RR = value;
                    } else if (StringHelper.AreEqual(key, "ROD_LENGTH_RR")) {
                        parsed.ROD_LENGTH_RR = value;
                    } else if (StringHelper.AreEqual(key, "CAMBER_RR")) {
                        parsed.CAMBER_RR = value;
                    } else if (StringHelper.AreEqual(key, "TOE_OUT_RR")) {
                        parsed.TOE_OUT_RR = value;
                    } else if (StringHelper.AreEqual(key, "PACKER_RANGE_RR")) {
                        parsed.PACKER_RANGE_RR = value;
                    } else if (StringHelper.AreEqual(key, "INTERNAL_GEAR_0")) {
                        parsed.INTERNAL_GEAR_0 = value;
                    } else if (StringHelper.AreEqual(key, "INTERNAL_GEAR_1")) {
                        parsed.INTERNAL_GEAR_1 = value;
                    } else if (StringHelper.AreEqual(key, "INTERNAL_GEAR_2")) {
                        parsed.INTERNAL_GEAR_2 = value;
                    } else if (StringHelper.AreEqual(key, "INTERNAL_GEAR_3")) {
                        parsed.INTERNAL_GEAR_3 = value;
                    } else if (StringHelper.AreEqual(key, "INTERNAL_GEAR_4")) {
                        parsed.INTERNAL_GEAR_4 = value;
                    } else if (StringHelper.AreEqual(key, "INTERNAL_GEAR_5")) {
                        parsed.INTERNAL_GEAR_5 = value;
                    } else if (StringHelper.AreEqual(key, "INTERNAL_GEAR_6")) {
                        parsed.INTERNAL_GEAR_6 = value;
                    } else if (StringHelper.AreEqual(key, "INTERNAL_GEAR_7")) {
                        parsed.INTERNAL_GEAR_7 = value;
                    } else if (StringHelper.AreEqual(key, "INTERNAL_GEAR_8")) {
                        parsed.INTERNAL_GEAR_8 = value;
                    } else if (StringHelper.AreEqual(key, "FINAL_RATIO")) {
                        parsed.FINAL_RATIO = value;
                    } else if (StringHelper.AreEqual(key, "ENGINE_LIMITER")) {
                        parsed.ENGINE_LIMITER = value;
                    } else if (StringHelper.AreEqual(key, "COAST_TORQUE_MULT")) {
                        parsed.COAST_TORQUE_MULT = value;
                    } else if (StringHelper.AreEqual(key, "FUEL")) {
                        parsed.FUEL = value;
                    } else if (StringHelper.AreEqual(key, "WING_2")) {
                        parsed.WING_2 = value;
                    } else if (StringHelper.AreEqual(key, "WING_3")) {
                        parsed.WING_3 = value;
                    } else if (StringHelper.AreEqual(key, "WING_4")) {
                        parsed.WING_4 = value;
                    } else if (StringHelper.AreEqual(key, "WING_5")) {
                        parsed.WING_5 = value;
                    } else if (StringHelper.AreEqual(key, "WING_6")) {
                        parsed.WING_6 = value;
                    } else if (StringHelper.AreEqual(key, "WING_7")) {
                        parsed.WING_7 = value;
                    } else if (StringHelper.AreEqual(key, "WING_8")) {
                        parsed.WING_8 = value;
                    } else if (StringHelper.AreEqual(key, "WING_9")) {
                        parsed.WING_9 = value;
                    } else if (StringHelper.AreEqual(key, "BUMP_STOP_RATE_HF")) {
                        parsed.BUMP_STOP_RATE_HF = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_BUMP_HF")) {
                        parsed.DAMP_BUMP_HF = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_FAST_BUMP_HF")) {
                        parsed.DAMP_FAST_BUMP_HF = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_FAST_REBOUND_HF")) {
                        parsed.DAMP_FAST_REBOUND_HF = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_REBOUND_HF")) {
                        parsed.DAMP_REBOUND_HF = value;
                    } else if (StringHelper.AreEqual(key, "PROGRESSIVE_SPRING_RATE_HF")) {
                        parsed.PROGRESSIVE_SPRING_RATE_HF = value;
                    } else if (StringHelper.AreEqual(key, "ROD_LENGTH_HF")) {
                        parsed.ROD_LENGTH_HF = value;
                    } else if (StringHelper.AreEqual(key, "SPRING_RATE_HF")) {
                        parsed.SPRING_RATE_HF = value;
                    } else if (StringHelper.AreEqual(key, "ABS")) {
                        parsed.ABS = value;
                    } else if (StringHelper.AreEqual(key, "TRACTION_CONTROL")) {
                        parsed.TRACTION_CONTROL = value;
                    } else if (StringHelper.AreEqual(key, "TYRES")) {
                        parsed.TYRES = value;
                    } else if (StringHelper.AreEqual(key, "CENTER_DIFF_PRELOAD")) {
                        parsed.CENTER_DIFF_PRELOAD = value;
                    } else if (StringHelper.AreEqual(key, "REAR_DIFF_PRELOAD")) {
                        parsed.REAR_DIFF_PRELOAD = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_BUMP_HR")) {
                        parsed.DAMP_BUMP_HR = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_FAST_BUMP_HR")) {
                        parsed.DAMP_FAST_BUMP_HR = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_FAST_REBOUND_HR")) {
                        parsed.DAMP_FAST_REBOUND_HR = value;
                    } else if (StringHelper.AreEqual(key, "DAMP_REBOUND_HR")) {
                        parsed.DAMP_REBOUND_HR = value;
                    } else if (StringHelper.AreEqual(key, "GEARSET")) {
                        parsed.GEARSET = value;
                    } else if (StringHelper.AreEqual(key, "TURBO")) {
                        parsed.TURBO = value;
                    } else if (StringHelper.AreEqual(key, "WING_10")) {
                        parsed.WING_10 = value;
                    } else if (StringHelper.AreEqual(key, "MGUK_DELIVERY")) {
                        parsed.MGUK_DELIVERY = value;
                    } else if (StringHelper.AreEqual(key, "MGUK_RECOVERY")) {
                        parsed.MGUK_RECOVERY = value;
                    } else if (StringHelper.AreEqual(key, "MGUH_MODE")) {
                        parsed.MGUH_MODE = value;
                    } else if (StringHelper.AreEqual(key, "PACKER_RANGE_HF")) {
                        parsed.PACKER_RANGE_HF = value;
                    } else if (StringHelper.AreEqual(key, "PACKER_RANGE_HR")) {
                        parsed.PACKER_RANGE_HR = value;
                    } else if (StringHelper.AreEqual(key, "SPRING_RATE_HR")) {
                        parsed.SPRING_RATE_HR = value;
                    } else if (StringHelper.AreEqual(key, "STEER_ASSIST")) {
                        parsed.STEER_ASSIST = value;
                    } else if (StringHelper.AreEqual(key, "BRAKE_ENGINE")) {
                        parsed.BRAKE_ENGINE = value;
                    } else if (StringHelper.AreEqual(key, "RULES")) {
                        parsed.RULES = value;
                    } else if (StringHelper.AreEqual(key, "MIN_HEIGHT")) {
                        parsed.MIN_HEIGHT = value;
                    } else if (StringHelper.AreEqual(key, "CENTER_DIFF_POWER")) {
                        parsed.CENTER_DIFF_POWER = value;
                    } else if (StringHelper.AreEqual(key, "CENTER_DIFF_COAST")) {
                        parsed.CENTER_DIFF_COAST = value;
                    } else if (StringHelper.AreEqual(key, "AWD_FRONT_TORQUE_DISTRIBUTION")) {
                        parsed.AWD_FRONT_TORQUE_DISTRIBUTION = value;
                    } else if (StringHelper.AreEqual(key, "PROGRESSIVE_SPRING_RATE_HR")) {
                        parsed.PROGRESSIVE_SPRING_RATE_HR = value;
                    } else if (StringHelper.AreEqual(key, "BUMP_STOP_RATE_HR")) {
                        parsed.BUMP_STOP_RATE_HR = value;
                    } else if (StringHelper.AreEqual(key, "ENGINE_MAPS")) {
                        parsed.ENGINE_MAPS = value;
                    } else if (StringHelper.AreEqual(key, "FRONT_DIFF_COAST")) {
                        parsed.FRONT_DIFF_COAST = value;
                    } else if (StringHelper.AreEqual(key, "FRONT_DIFF_POWER")) {
                        parsed.FRONT_DIFF_POWER = value;
                    } else if (StringHelper.AreEqual(key, "FRONT_DIFF_PRELOAD")) {
                        parsed.FRONT_DIFF_PRELOAD = value;
                    } else if (StringHelper.AreEqual(key, "REAR_DIFF_COAST")) {
                        parsed.REAR_DIFF_COAST = value;
                    } else if (StringHelper.AreEqual(key, "REAR_DIFF_POWER")) {
                        parsed.REAR_DIFF_POWER = value;
                    } else if (StringHelper.AreEqual(key, "WING_11")) {
                        parsed.WING_11 = value;
                    } else if (StringHelper.AreEqual(key, "WING_12")) {
                        parsed.WING_12 = value;
                    } else if (StringHelper.AreEqual(key, "AEROMAP")) {
                        parsed.AEROMAP = value;
                    } else if (StringHelper.AreEqual(key, "BRAKE_DUCT_F")) {
                        parsed.BRAKE_DUCT_F = value;
                    } else if (StringHelper.AreEqual(key, "BUMPSTOP_NUM_HF")) {
                        parsed.BUMPSTOP_NUM_HF = value;
                    } else if (StringHelper.AreEqual(key, "BUMPSTOP_NUM_HR")) {
                        parsed.BUMPSTOP_NUM_HR = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_BUMP_LF")) {
                        parsed.DAMPER_BUMP_LF = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_BUMP_RF")) {
                        parsed.DAMPER_BUMP_RF = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_BUMP_LR")) {
                        parsed.DAMPER_BUMP_LR = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_BUMP_RR")) {
                        parsed.DAMPER_BUMP_RR = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_FAST_BUMP_LF")) {
                        parsed.DAMPER_FAST_BUMP_LF = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_FAST_BUMP_RF")) {
                        parsed.DAMPER_FAST_BUMP_RF = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_FAST_BUMP_LR")) {
                        parsed.DAMPER_FAST_BUMP_LR = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_FAST_BUMP_RR")) {
                        parsed.DAMPER_FAST_BUMP_RR = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_FAST_REBOUND_LF")) {
                        parsed.DAMPER_FAST_REBOUND_LF = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_FAST_REBOUND_RF")) {
                        parsed.DAMPER_FAST_REBOUND_RF = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_FAST_REBOUND_LR")) {
                        parsed.DAMPER_FAST_REBOUND_LR = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_FAST_REBOUND_RR")) {
                        parsed.DAMPER_FAST_REBOUND_RR = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_REBOUND_LF")) {
                        parsed.DAMPER_REBOUND_LF = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_REBOUND_LR")) {
                        parsed.DAMPER_REBOUND_LR = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_REBOUND_RF")) {
                        parsed.DAMPER_REBOUND_RF = value;
                    } else if (StringHelper.AreEqual(key, "DAMPER_REBOUND_RR")) {
                        parsed.DAMPER_REBOUND_RR = value;
                    } else {
                        Log.Warning("Unsupported key: " + key);
                    }
                } else if (!lines[i].StartsWith("MODEL=") && !lines[i].StartsWith("VERSION=")) {
                    Log.Warning("Unexpected value: " + lines[i]);
                    key = "";
                    return false;
                }

                // Clears the key after a VALUE, MODEL or VERSION line, so the next non-empty line
                // must be a new header. A MODEL or VERSION line therefore closes its section
                // without storing anything.
                key = "";
            }

            return true;
        }

        /// <summary>
        /// Writes a "[CAR]" section with MODEL set to carId, followed by one section per field that
        /// has a value. setupName is used as the file path. Returns false on empty arguments, or
        /// passes on the result of the write.
        /// </summary>
        public static bool SaveFile(string carId, string setupName, CarSetup setup) {
            if (StringHelper.IsEmpty(carId) || StringHelper.IsEmpty(setupName) || setup == null) {
                Log.Unexpected(null);
                return false;
            }

            var type = setup.GetType();
            var lines = new List<string> {
                "[CAR]",
                "MODEL=" + carId,
                ""
            };

            // Every public field is cast to int?. Adding a field of another type to CarSetup would
            // make this cast throw.
            foreach (var v in type.GetFields()) {
                Add(lines, v.Name, (int?)v.GetValue(setup));
            }

            return FileSystem.WriteAllLines(setupName, lines);
        }

        /// <summary>
        /// Each value is written as a "[NAME]" line, a "VALUE=n" line and a blank line, which is
        /// the layout ParseLines reads back. A null value writes nothing, so the parser leaves that
        /// field null on reload.
        /// </summary>
        private static void Add(List<string> lines, string name, int? value) {
            if (!value.HasValue) return;
            lines.Add("[" + name + "]");
            lines.Add("VALUE=" + value);
            lines.Add("");
        }

        /// <summary>
        /// Rates how far two setups differ: 0 means no relevant change, 1 means only FUEL differs,
        /// and 2 means any other field differs. ABS and TRACTION_CONTROL are skipped. Null input
        /// and a null difference list also give 0, so callers cannot tell them apart from identical
        /// setups.
        /// </summary>
        public static sbyte GetDifferenceLevel(CarSetup left, CarSetup right) {
            if (left == null || right == null) {
                Log.Unexpected(null);
                return 0;
            }

            var differences = JsonStore.DiffObjects(left, right, false);
            if (differences == null) return 0;

            // Values: 0 means no relevant change, 1 means only fuel differs, and 2 means other
            // changes.
            sbyte type = 0; // 0: no relevant changes, 1: only fuel differs, 2: other changes
            foreach (var difference in differences) {
                // Driver-aid settings do not count toward the level and are not logged.
                if (StringHelper.AreEqual(difference.PropertyName, "ABS") || StringHelper.AreEqual(difference.PropertyName, "TRACTION_CONTROL")) continue;
                Log.Write($"      {difference.PropertyName}: {difference.OldValue} != {difference.NewValue}");
                if (StringHelper.AreEqual(difference.PropertyName, "FUEL")) {
                    // The level only rises and never drops. A FUEL difference found after another
                    // change still leaves 2. For example, differences {CAMBER_LF, FUEL} give 2,
                    // and {FUEL} alone gives 1.
                    if (type < 1) type = 1;
                } else {
                    if (type < 2) type = 2;
                }
            }
            return type;
        }
        
        /// <summary>
        /// Lists each changed field as "NAME: old -&gt; new", using left as the old side and right
        /// as the new side. ABS and TRACTION_CONTROL are always left out, and FUEL is left out when
        /// suppressFuelDiff is set. Returns null on null input, and an empty list when nothing
        /// relevant differs.
        /// </summary>
        public static List<string> DescribeDifferences(CarSetup left, CarSetup right, bool suppressFuelDiff = false) {
            if (left == null || right == null) {
                Log.Unexpected(null);
                return null;
            }

            var differences = JsonStore.DiffObjects(left, right, false);
            if (differences == null) return null;

            var result = new List<string>();
            foreach (var difference in differences) {
                if (StringHelper.AreEqual(difference.PropertyName, "ABS") || StringHelper.AreEqual(difference.PropertyName, "TRACTION_CONTROL")) continue;
                if (suppressFuelDiff && StringHelper.AreEqual(difference.PropertyName, "FUEL")) continue;
                result.Add($"{difference.PropertyName}: {difference.OldValue} -> {difference.NewValue}");
            }
            return result;
        }
    }
}
