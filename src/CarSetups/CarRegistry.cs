/*
 * Keeps two fixed tables of cars, plus a list of cars created at runtime, and answers lookups
 * across them. The visible lists are built on first use, with variants and ids that IsSupportedCar
 * rejects left out, and the same arrays are reused after that. Each id lookup searches one source.
 * FindOrCreateCar tries the base table, then the extended table, then the created cars. If none
 * has the id, it builds a new car, tries to read its name from the game folder's ui/ui_car.json,
 * and keeps it. GetSimilarCars depends on the base table's order, because similar entries must
 * come directly after the entry they belong to.
 */
using System.Collections.Generic;
using System.Linq;
using App.Telemetry;
using Newtonsoft.Json;
using ProtoBuf;

namespace CarSetups {
  public static class CarRegistry {
    /// <summary>
    /// Each entry passes, in order: id, isVariant, isSimilar, display name, class and tier. Every
    /// entry here uses Records.CarType.Type1 and Records.Category.Class0. Order is part of the
    /// contract: IndexOfCar returns positions in this array, and GetSimilarCars collects the run of
    /// IsSimilar entries that directly follows a non-similar entry. For example, "lotus_elise_sc"
    /// is followed by its "_s1" and "_s2" entries. Inserting an unrelated car between them would
    /// cut that run short.
    /// </summary>
    public static Car[] BaseCars = {
                              new Car("abarth500", false, false, "Abarth 500 EsseEsse", Records.CarType.Type1, Records.Category.Class0),
                              new Car("abarth500_s1", true, true, "Abarth 500 EsseEsse Step1", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_abarth_595ss", false, false, "Abarth 595 SS", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_abarth_595ss_s1", true, true, "Abarth 595 SS Step 1", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_abarth_595ss_s2", true, true, "Abarth 595 SS Step 2", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_alfa_33_stradale", false, false, "Alfa Romeo 33 Stradale", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_alfa_giulia_qv", false, false, "Alfa Romeo Giulia Quadrifoglio", Records.CarType.Type1,
                                     Records.Category.Class0),
                              new Car("alfa_romeo_giulietta_qv", false, false, "Giulietta QV", Records.CarType.Type1, Records.Category.Class0),
                              new Car("alfa_romeo_giulietta_qv_le", false, true, "Giulietta QV Launch Edition 2014",
                                     Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_alfa_mito_qv", false, false, "Alfa Romeo Mito QV", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_audi_r8_plus", false, false, "Audi R8 V10 Plus", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_audi_a1s1", false, false, "Audi S1", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_audi_sport_quattro", false, false, "Audi Sport quattro", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_audi_sport_quattro_s1", true, true, "Audi Sport quattro Step1", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_audi_sport_quattro_rally", false, false, "Audi Sport quattro S1 E2", Records.CarType.Type1,
                                     Records.Category.Class0),
                              new Car("bmw_1m", false, false, "BMW 1M", Records.CarType.Type1, Records.Category.Class0),
                              new Car("bmw_1m_s3", true, true, "BMW 1M Stage 3", Records.CarType.Type1, Records.Category.Class0),
                              new Car("bmw_m3_e30", false, false, "BMW M3 E30", Records.CarType.Type1, Records.Category.Class0),
                              new Car("bmw_m3_e30_drift", true, true, "BMW M3 E30 Drift", Records.CarType.Type1, Records.Category.Class0),
                              new Car("bmw_m3_e30_s1", true, true, "BMW M3 E30 Step1", Records.CarType.Type1, Records.Category.Class0),
                              new Car("bmw_m3_e30_gra", false, false, "BMW M3 E30 Group A", Records.CarType.Type1, Records.Category.Class0),
                              new Car("bmw_m3_e30_dtm", true, true, "BMW M3 E30 Gr.A 92", Records.CarType.Type1, Records.Category.Class0),
                              new Car("bmw_m3_e92", false, false, "BMW M3 E92", Records.CarType.Type1, Records.Category.Class0),
                              new Car("bmw_m3_e92_drift", true, true, "BMW M3 E92 drift", Records.CarType.Type1, Records.Category.Class0),
                              new Car("bmw_m3_e92_s1", true, true, "BMW M3 E92 Step1", Records.CarType.Type1, Records.Category.Class0),
                              new Car("bmw_m3_gt2", false, false, "BMW M3 GT2", Records.CarType.Type1, Records.Category.Class0),
                              new Car("bmw_z4", false, false, "BMW Z4 E89", Records.CarType.Type1, Records.Category.Class0),
                              new Car("bmw_z4_drift", true, true, "BMW Z4 E89 Drift", Records.CarType.Type1, Records.Category.Class0),
                              new Car("bmw_z4_s1", true, true, "BMW Z4 E89 Step1", Records.CarType.Type1, Records.Category.Class0),
                              new Car("bmw_z4_gt3", false, false, "BMW Z4 GT3", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_corvette_c7_stingray", false, false, "Chevrolet Corvette C7 Stingray", Records.CarType.Type1,
                                     Records.Category.Class0),
                              new Car("ferrari_312t", false, false, "Ferrari 312T", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ferrari_458_gt2", false, false, "Ferrari 458 GT2", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ferrari_458", false, false, "Ferrari 458 Italia", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ferrari_458_s3", true, true, "Ferrari 458 Italia Stage 3", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ferrari_599xxevo", false, false, "Ferrari 599XX EVO", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ferrari_f40", false, false, "Ferrari F40", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ferrari_f40_s3", true, true, "Ferrari F40 Stage 3", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ferrari_laferrari", false, false, "Ferrari LaFerrari", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_ford_mustang_2015", false, false, "Ford Mustang 2015", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ktm_xbow_r", false, false, "KTM X-Bow R", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_lamborghini_huracan_performante", false, false,
                                     "Lamborghini Huracan Performante", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_lamborghini_miura_sv", false, false, "Lamborghini Miura P400 SV", Records.CarType.Type1,
                                     Records.Category.Class0),
                              new Car("ks_lamborghini_sesto_elemento", false, false, "Lamborghini Sesto Elemento",
                                     Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_2_eleven", false, false, "Lotus 2-Eleven", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_2_eleven_gt4", false, false, "Lotus 2-Eleven GT4", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_98t", false, false, "Lotus 98T", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_elise_sc", false, false, "Lotus Elise SC", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_elise_sc_s1", true, true, "Lotus Elise SC Step1", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_elise_sc_s2", true, true, "Lotus Elise SC Step2", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_evora_gtc", false, false, "Lotus Evora GTC", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_evora_gte", false, false, "Lotus Evora GTE", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_evora_gte_carbon", false, true, "Lotus Evora GTE Carbon", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_evora_gx", false, false, "Lotus Evora GX", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_evora_s", false, false, "Lotus Evora S", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_evora_s_s2", true, true, "Lotus Evora S Stage 2", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_exige_240", false, false, "Lotus Exige 240R", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_exige_240_s3", true, true, "Lotus Exige 240R Stage3", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_exige_s", false, false, "Lotus Exige S", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_exige_s_roadster", false, true, "Lotus Exige S roadster", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_exige_scura", false, false, "Lotus Exige Scura", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_exige_v6_cup", false, false, "Lotus Exige V6 CUP", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_exos_125", false, false, "Lotus Exos 125", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_exos_125_s1", true, true, "Lotus Exos 125 Stage 1", Records.CarType.Type1, Records.Category.Class0),
                              new Car("lotus_49", false, false, "Lotus Type 49", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_maserati_alfieri", false, false, "Maserati Alfieri", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_maserati_levante", false, false, "Maserati Levante S", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_maserati_quattroporte", false, false, "Maserati Quattroporte GTS", Records.CarType.Type1,
                                     Records.Category.Class0),
                              new Car("ks_mazda_787b", false, false, "Mazda 787B", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_mazda_miata", false, false, "Mazda Miata NA", Records.CarType.Type1, Records.Category.Class0),
                              new Car("mclaren_mp412c", false, false, "McLaren MP4-12C", Records.CarType.Type1, Records.Category.Class0),
                              new Car("mclaren_mp412c_gt3", false, false, "McLaren MP4-12C GT3", Records.CarType.Type1, Records.Category.Class0),
                              new Car("mercedes_sls", false, false, "Mercedes SLS AMG", Records.CarType.Type1, Records.Category.Class0),
                              new Car("mercedes_sls_gt3", false, false, "Mercedes SLS AMG GT3", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_nissan_gtr", false, false, "Nissan GT-R NISMO", Records.CarType.Type1, Records.Category.Class0),
                              new Car("pagani_huayra", false, false, "Pagani Huayra", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_pagani_huayra_bc", false, false, "Pagani Huayra BC", Records.CarType.Type1, Records.Category.Class0),
                              new Car("pagani_zonda_r", false, false, "Pagani Zonda R", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_porsche_cayenne", false, false, "Porsche Cayenne Turbo S", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_porsche_macan", false, false, "Porsche Macan Turbo", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_porsche_panamera", false, false, "Porsche Panamera Turbo", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ruf_yellowbird", false, false, "RUF CTR Yellowbird", Records.CarType.Type1, Records.Category.Class0),
                              new Car("p4-5_2011", false, false, "P4/5 Competizione 2011", Records.CarType.Type1, Records.Category.Class0),
                              new Car("shelby_cobra_427sc", false, false, "Shelby Cobra 427 S/C", Records.CarType.Type1, Records.Category.Class0),
                              new Car("tatuusfa1", false, false, "Tatuus FA01", Records.CarType.Type1, Records.Category.Class0),
                              new Car("ks_toyota_gt86", false, false, "Toyota GT86", Records.CarType.Type1, Records.Category.Class0),
                          };

    /// <summary>
    /// Sorted by classes (they will go in that order).
    /// </summary>
    public static Car[] ExtendedCars = {
                              new Car("ks_alfa_romeo_155_v6", false, false, "Alfa Romeo 155 TI V6", Records.CarType.Type2, Records.Category.Class1),
                              new Car("ks_alfa_romeo_4c", false, false, "Alfa Romeo 4C", Records.CarType.Type2, Records.Category.Class1),
                              new Car("ks_alfa_romeo_gta", false, false, "Alfa Romeo GTA ", Records.CarType.Type2, Records.Category.Class1),
                              new Car("ks_bmw_m235i_racing", false, false, "BMW M235i Racing", Records.CarType.Type2, Records.Category.Class1),
                              new Car("ks_corvette_c7r", false, false, "Chevrolet Corvette C7R", Records.CarType.Type2, Records.Category.Class1),
                              new Car("ks_mclaren_f1_gtr", false, false, "McLaren F1 GTR ", Records.CarType.Type2, Records.Category.Class1),
                              new Car("ks_mclaren_p1", false, false, "McLaren P1", Records.CarType.Type2, Records.Category.Class1),
                              new Car("ks_mercedes_190_evo2", false, false, "Mercedes-Benz 190E EVO II ", Records.CarType.Type2,
                                     Records.Category.Class1),
                              new Car("ks_mercedes_c9", false, false, "Mercedes-Benz C9 1989 LM", Records.CarType.Type2, Records.Category.Class1),
                              new Car("ks_nissan_gtr_gt3", false, false, "Nissan GT-R GT3", Records.CarType.Type2, Records.Category.Class1),
                              new Car("ks_audi_r8_lms", false, false, "Audi R8 LMS Ultra", Records.CarType.Type2, Records.Category.Class2),
                              new Car("ks_bmw_m4", false, false, "BMW M4", Records.CarType.Type2, Records.Category.Class2),
                              new Car("ks_bmw_m4_akrapovic", false, true, "BMW M4 Akrapovic", Records.CarType.Type2, Records.Category.Class2),
                              new Car("ks_ford_gt40", false, false, "Ford GT40", Records.CarType.Type2, Records.Category.Class2),
                              new Car("ks_lamborghini_countach", false, false, "Lamborghini Countach", Records.CarType.Type2, Records.Category.Class2),
                              new Car("ks_lamborghini_countach_s1", true, true, "Lamborghini Countach S1", Records.CarType.Type2, Records.Category.Class2),
                              new Car("ks_lamborghini_huracan_gt3", false, false, "Lamborghini Huracan GT3", Records.CarType.Type2,
                                     Records.Category.Class2),
                              new Car("ks_ruf_rt12r", false, false, "RUF RT12 R", Records.CarType.Type2, Records.Category.Class2),
                              new Car("ks_ruf_rt12r_awd", false, true, "RUF RT12 R AWD", Records.CarType.Type2, Records.Category.Class2),
                              new Car("ks_glickenhaus_scg003", false, false, "SCG 003C", Records.CarType.Type2, Records.Category.Class2),
                              new Car("ks_abarth500_assetto_corse", false, false, "Abarth 500 Assetto Corse", Records.CarType.Type2,
                                     Records.Category.Class3),
                              new Car("ks_ford_escort_mk1", false, false, "Ford Escort RS 1600", Records.CarType.Type2, Records.Category.Class3),
                              new Car("ks_lamborghini_gallardo_sl", false, false, "Lamborghini Gallardo SL", Records.CarType.Type2,
                                     Records.Category.Class3),
                              new Car("ks_lamborghini_gallardo_sl_s3", true, true, "Lamborghini Gallardo SL Step3",
                                     Records.CarType.Type2, Records.Category.Class3),
                              new Car("ks_lamborghini_huracan_st", false, false, "Lamborghini Huracan ST", Records.CarType.Type2,
                                     Records.Category.Class3),
                              new Car("ks_lotus_72d", false, false, "Lotus 72D", Records.CarType.Type2, Records.Category.Class3),
                              new Car("ks_lotus_25", false, false, "Lotus Type 25", Records.CarType.Type2, Records.Category.Class3),
                              new Car("ks_mclaren_650_gt3", false, false, "McLaren 650S GT3", Records.CarType.Type2, Records.Category.Class3),
                              new Car("ks_mercedes_amg_gt3", false, false, "Mercedes-Benz AMG GT3", Records.CarType.Type2, Records.Category.Class3),

                              new Car("ks_mazda_mx5_cup", false, false, "Mazda MX5 CUP", Records.CarType.Type2, Records.Category.Class4),
                              new Car("ks_mazda_mx5_nd", false, false, "Mazda MX5 ND", Records.CarType.Type2, Records.Category.Class4),
                              new Car("ks_mazda_rx7_spirit_r", false, false, "Mazda RX-7 Spirit R", Records.CarType.Type2, Records.Category.Class4),
                              new Car("ks_mazda_rx7_tuned", false, false, "Mazda RX-7 Tuned ", Records.CarType.Type2, Records.Category.Class4),
                              new Car("ks_nissan_370z", false, false, "Nissan 370z Nismo", Records.CarType.Type2, Records.Category.Class4),
                              new Car("ks_nissan_skyline_r34", false, false, "Nissan Skyline GTR R34 V-Spec", Records.CarType.Type2,
                                     Records.Category.Class4),
                              new Car("ks_toyota_ae86", false, false, "Toyota AE86", Records.CarType.Type2, Records.Category.Class4),
                              new Car("ks_toyota_ae86_drift", false, false, "Toyota AE86 Drift", Records.CarType.Type2, Records.Category.Class4),
                              new Car("ks_toyota_ae86_tuned", false, false, "Toyota AE86 Tuned ", Records.CarType.Type2, Records.Category.Class4),
                              new Car("ks_toyota_supra_mkiv", false, false, "Toyota Supra MK IV ", Records.CarType.Type2, Records.Category.Class4),
                              new Car("ks_toyota_supra_mkiv_drift", false, false, "Toyota Supra MK IV Drift", Records.CarType.Type2,
                                     Records.Category.Class4),
                              new Car("ks_toyota_supra_mkiv_tuned", false, false, "Toyota Supra Time Attack", Records.CarType.Type2,
                                     Records.Category.Class4),

                              new Car("ks_ferrari_488_gt3", false, false, "Ferrari 488 GT3 ", Records.CarType.Type2, Records.Category.Class5),
                              new Car("ks_ferrari_f138", false, false, "Ferrari F138", Records.CarType.Type2, Records.Category.Class5),
                              new Car("ks_ferrari_sf15t", false, false, "Ferrari SF15-T ", Records.CarType.Type2, Records.Category.Class5),
                              new Car("ks_lamborghini_aventador_sv", false, false, "Lamborghini Aventador SV", Records.CarType.Type2,
                                     Records.Category.Class5),
                              new Car("ks_maserati_250f_12cyl", false, false, "Maserati 250F 12 cylinder", Records.CarType.Type2,
                                     Records.Category.Class5),
                              new Car("ks_maserati_250f_6cyl", false, false, "Maserati 250F 6 cylinder", Records.CarType.Type2, Records.Category.Class5),
                              new Car("ks_maserati_gt_mc_gt4", false, false, "Maserati GranTurismo MC GT4", Records.CarType.Type2,
                                     Records.Category.Class5),
                              new Car("ks_ferrari_488_gtb", false, false, "Ferrari 488 GTB", Records.CarType.Type2, Records.Category.Class6),
                              new Car("ks_ferrari_fxx_k", false, false, "Ferrari FXX K", Records.CarType.Type2, Records.Category.Class6),
                              new Car("ks_praga_r1", false, false, "Praga R1", Records.CarType.Type2, Records.Category.Class6),
                              new Car("ks_porsche_718_cayman_s", false, false, "Porsche 718 Cayman S", Records.CarType.Type2, Records.Category.Class7),
                              new Car("ks_porsche_911_carrera_rsr", false, false, "Porsche 911 Carrera RSR 3.0", Records.CarType.Type2,
                                     Records.Category.Class7),
                              new Car("ks_porsche_991_carrera_s", false, false, "Porsche 911 Carrera S", Records.CarType.Type2, Records.Category.Class7),
                              new Car("ks_porsche_917_30", false, false, "Porsche 917/30 Spyder", Records.CarType.Type2, Records.Category.Class7),
                              new Car("ks_porsche_918_spyder", false, false, "Porsche 918 Spyder", Records.CarType.Type2, Records.Category.Class7),
                              new Car("ks_porsche_935_78_moby_dick", false, false, "Porsche 935/78 'Moby Dick'", Records.CarType.Type2,
                                     Records.Category.Class7),
                              new Car("ks_porsche_cayman_gt4_clubsport", false, false, "Porsche Cayman GT4 Clubsport",
                                     Records.CarType.Type2, Records.Category.Class7),
                              new Car("ks_porsche_718_boxster_s", false, false, "Porsche 718 Boxster", Records.CarType.Type2, Records.Category.Class8),
                              new Car("ks_porsche_718_boxster_s_pdk", false, false, "Porsche 718 Boxster S PDK", Records.CarType.Type2,
                                     Records.Category.Class8),
                              new Car("ks_porsche_718_spyder_rs", false, false, "Porsche 718 RS 60 Spyder", Records.CarType.Type2,
                                     Records.Category.Class8),
                              new Car("ks_porsche_911_gt1", false, false, "Porsche 911 GT1-98", Records.CarType.Type2, Records.Category.Class8),
                              new Car("ks_porsche_911_gt3_rs", false, false, "Porsche 911 GT3 RS", Records.CarType.Type2, Records.Category.Class8),
                              new Car("ks_porsche_919_hybrid_2015", false, false, "Porsche 919 Hybrid 2015", Records.CarType.Type2,
                                     Records.Category.Class8),
                              new Car("ks_porsche_962c_longtail", false, false, "Porsche 962 C Long Tail", Records.CarType.Type2,
                                     Records.Category.Class8),
                              new Car("ks_porsche_962c_shorttail", false, false, "Porsche 962 C Short Tail", Records.CarType.Type2,
                                     Records.Category.Class8),
                              new Car("ks_porsche_cayman_gt4_std", false, false, "Porsche Cayman GT4", Records.CarType.Type2, Records.Category.Class8),
                              new Car("ks_porsche_908_lh", false, false, "Porsche 908 LH", Records.CarType.Type2, Records.Category.Class9),
                              new Car("ks_porsche_911_gt3_cup_2017", false, false, "Porsche 911 GT3 Cup 2017", Records.CarType.Type2,
                                     Records.Category.Class9),
                              new Car("ks_porsche_911_gt3_r_2016", false, false, "Porsche 911 GT3 R 2016", Records.CarType.Type2, Records.Category.Class9),
                              new Car("ks_porsche_911_r", false, false, "Porsche 911 R", Records.CarType.Type2, Records.Category.Class9),
                              new Car("ks_porsche_911_rsr_2017", false, false, "Porsche 911 RSR 2017", Records.CarType.Type2, Records.Category.Class9),
                              new Car("ks_porsche_991_turbo_s", false, false, "Porsche 911 Turbo S", Records.CarType.Type2, Records.Category.Class9),
                              new Car("ks_porsche_917_k", false, false, "Porsche 917 K", Records.CarType.Type2, Records.Category.Class9),
                              new Car("ks_porsche_919_hybrid_2016", false, false, "Porsche 919 Hybrid 2016", Records.CarType.Type2,
                                     Records.Category.Class9),
                              new Car("ks_audi_r18_etron_quattro", false, false, "Audi R18 e-tron quattro 2014", Records.CarType.Type2,
                                     Records.Category.Class10),
                              new Car("ks_audi_r8_lms_2016", false, false, "Audi R8 LMS 2016", Records.CarType.Type2, Records.Category.Class10),
                              new Car("ks_audi_tt_cup", false, false, "Audi TT Cup", Records.CarType.Type2, Records.Category.Class10),
                              new Car("ks_audi_tt_vln", false, false, "Audi TT RS (VLN)", Records.CarType.Type2, Records.Category.Class10),
                              new Car("ks_lotus_3_eleven", false, false, "Lotus 3-Eleven", Records.CarType.Type2, Records.Category.Class10),
                              new Car("ks_maserati_mc12_gt1", false, false, "Maserati MC12 GT1", Records.CarType.Type2, Records.Category.Class10),
                              new Car("ks_mclaren_570s", false, false, "McLaren 570S", Records.CarType.Type2, Records.Category.Class10),
                              new Car("ks_mclaren_p1_gtr", false, false, "McLaren P1 GTR", Records.CarType.Type2, Records.Category.Class10),
                              new Car("ks_toyota_celica_st185", false, false, "Toyota Celica ST185 4WD Turbo", Records.CarType.Type2,
                                     Records.Category.Class10),
                              new Car("ks_toyota_ts040", false, false, "Toyota TS040 Hybrid 2014", Records.CarType.Type2, Records.Category.Class10),
                              new Car("ks_ferrari_250_gto", false, false, "Ferrari 250 GTO", Records.CarType.Type2, Records.Category.Class11),
                              new Car("ks_ferrari_312_67", false, false, "Ferrari 312/67", Records.CarType.Type2, Records.Category.Class11),
                              new Car("ks_ferrari_330_p4", false, false, "Ferrari 330 P4", Records.CarType.Type2, Records.Category.Class11),
                              new Car("ks_ferrari_812_superfast", false, false, "Ferrari 812 Superfast", Records.CarType.Type2, Records.Category.Class11),
                              new Car("ks_ferrari_f2004", false, false, "Ferrari F2004 ", Records.CarType.Type2, Records.Category.Class11),
                              new Car("ks_ferrari_288_gto", false, false, "Ferrari GTO", Records.CarType.Type2, Records.Category.Class11),
                              new Car("ks_ferrari_sf70h", false, false, "Ferrari SF70H", Records.CarType.Type2, Records.Category.Class11),
                          };

    /// <summary>
    /// Null means the filtered lists have not been built yet. EnsureFiltered tests only this field
    /// and fills both cached arrays in the same call, so the two are always built together.
    /// </summary>
    private static Car[] visibleBaseCars;
    /// <summary>
    /// Built from ExtendedCars with the same filter as the base list. For example,
    /// "ks_toyota_ae86_drift" is not a variant, but its "_drift" suffix keeps it out.
    /// "ks_abarth500_assetto_corse" is kept out because its id contains "abarth".
    /// </summary>
    private static Car[] visibleExtendedCars;
    /// <summary>
    /// Holds only cars built by FindOrCreateCar, one per miss in all three sources. Nothing shown
    /// removes entries, so a created car stays findable for the rest of the process.
    /// </summary>
    private static List<Car> createdCars = new List<Car>();

    /// <summary>
    /// Runs the filter at most once. Later changes to the public BaseCars or ExtendedCars arrays do
    /// not reach the cached lists once they exist, because only the null test on visibleBaseCars
    /// decides whether to rebuild.
    /// </summary>
    private static void EnsureFiltered() {
      if (visibleBaseCars != null) return;
      // A car is kept when it is not a variant and IsSupportedCar accepts it. For example,
      // "bmw_1m" is kept and "bmw_1m_s3" is dropped as a variant. "abarth500" is dropped by the id
      // rules. "lotus_exige_s_roadster" is kept, because it is similar but not a variant.
      visibleBaseCars = BaseCars.Where(car => !car.IsVariant && IsSupportedCar(car)).ToArray();
      visibleExtendedCars = ExtendedCars.Where(car => !car.IsVariant && IsSupportedCar(car)).ToArray();
    }

    /// <summary>
    /// Returns the cached array itself, not a copy, so a caller that writes into it changes what
    /// every later caller receives.
    /// </summary>
    public static Car[] GetVisibleBaseCars() {
      EnsureFiltered();
      return visibleBaseCars;
    }

    /// <summary>
    /// Builds a new array on each call from the cached list. Variants are already gone, so this
    /// removes only the non-variant similar entries: "alfa_romeo_giulietta_qv_le",
    /// "lotus_evora_gte_carbon" and "lotus_exige_s_roadster".
    /// </summary>
    public static Car[] GetNonSimilarBaseCars() {
      EnsureFiltered();
      return visibleBaseCars.Where(car => !car.IsSimilar).ToArray();
    }

    /// <summary>
    /// Returns the shared cached array, as for the base list, so writes by a caller are seen by
    /// later callers.
    /// </summary>
    public static Car[] GetVisibleExtendedCars() {
      EnsureFiltered();
      return visibleExtendedCars;
    }

    /// <summary>
    /// Builds a fresh array that also drops similar non-variants, such as "ks_bmw_m4_akrapovic" and
    /// "ks_ruf_rt12r_awd". The similar variants "ks_lamborghini_countach_s1" and
    /// "ks_lamborghini_gallardo_sl_s3" were already removed by the variant filter.
    /// </summary>
    public static Car[] GetNonSimilarExtendedCars() {
      EnsureFiltered();
      return visibleExtendedCars.Where(car => !car.IsSimilar).ToArray();
    }

    /// <summary>
    /// Works on the unfiltered BaseCars array, so the result can include variants, drift and abarth
    /// entries that the visible lists hide. The car must be found by IndexOfCar and must not itself
    /// be similar, otherwise the result is null. An extended or runtime car never matches a base
    /// entry, because Matches compares Class, so it also yields null.
    /// </summary>
    public static List<Car> GetSimilarCars(Car car) {
      var index = IndexOfCar(car);
      if (index == null) return null;

      // Tested after the lookup, so a car missing from the table reaches the "Could not find"
      // message first and never this one.
      if (car.IsSimilar) {
        Log.h("Not expecting a car that is similar: " + (car));
        return null;
      }

      List<Car> result = new List<Car>();
      // The passed instance goes first, not the table entry. Matches checks only Id, IsVariant and
      // Class, so the two can differ in DisplayName, Tier or Checksum.
      result.Add(car);
      // Shortcut for the last table entry, where the loop would add nothing anyway. For example,
      // "ks_toyota_gt86" gives a one-item list.
      if (index.Value >= BaseCars.Length - 1) return result;
      // Collects the run of similar entries and stops at the first non-similar one. For example,
      // "bmw_m3_e30" adds "bmw_m3_e30_drift" and "bmw_m3_e30_s1", then stops at "bmw_m3_e30_gra",
      // which gives three cars.
      for (int i = index.Value + 1; i < BaseCars.Length; i++) {
        if (BaseCars[i].IsSimilar) result.Add(BaseCars[i]);
        else return result;
      }
      // Reached only when the similar run continues to the very end of the table.
      return result;
    }

    /// <summary>
    /// Linear scan that returns the first position whose entry Matches the given car. A car built
    /// by FindOrCreateCar has class Type0, so it never matches a Type1 base entry even when the Id
    /// is the same.
    /// </summary>
    public static int? IndexOfCar(Car car) {
      // A null car and an unknown car both produce null, so the caller cannot tell the two cases
      // apart from the return value.
      if (car == null) {
        Log.K();
        return null;
      }
      for (int i = 0; i < BaseCars.Length; i++) {
        if (BaseCars[i].Matches(car)) {
          return i;
        }
      }
      Log.h("Could not find car: " + (car));
      return null;
    }

    /// <summary>
    /// Exactly one match is required: no match or several matches both give null. logMissing only
    /// suppresses the not-found message. The several-matches message is always passed to Log.h.
    /// </summary>
    public static Car FindCarById(string id, bool logMissing = true) {
      if (StringHelper.A(id)) {
        Log.K();
        return null;
      }
      // Every entry is tested, with no early exit, so duplicate ids in the table are detected
      // rather than silently resolved to the first.
      var list = BaseCars.Where(car => StringHelper.A(car.Id, id)).ToList();
      if (CollectionUtil.A(list)) {
        if (logMissing) Log.h("Could not find car (" + id + ").");
        return null;
      }
      // More than one match is treated as ambiguous and returns null instead of picking an entry,
      // so FindOrCreateCar then moves on to the next source.
      if (list.Count() > 1) {
        Log.h("Found multiple cars (" + id + ").");
        return null;
      }
      return list[0];
    }

    /// <summary>
    /// Same one-match rule as FindCarById, applied to ExtendedCars only, so an id that exists only
    /// in BaseCars is reported missing here.
    /// </summary>
    public static Car FindExtendedCarById(string id, bool logMissing = true) {
      if (StringHelper.A(id)) {
        Log.K();
        return null;
      }
      var list = ExtendedCars.Where(car => StringHelper.A(car.Id, id)).ToList();
      if (CollectionUtil.A(list)) {
        if (logMissing) Log.h("Could not find car (" + id + ").");
        return null;
      }
      if (list.Count() > 1) {
        Log.h("Found multiple cars (" + id + ").");
        return null;
      }
      return list[0];
    }

    /// <summary>
    /// Same one-match rule, applied to the runtime list that FindOrCreateCar fills. A table car is
    /// never found here.
    /// </summary>
    public static Car FindCreatedCarById(string id, bool logMissing = true) {
      if (StringHelper.A(id)) {
        Log.K();
        return null;
      }
      var list = createdCars.Where(car => StringHelper.A(car.Id, id)).ToList();
      if (CollectionUtil.A(list)) {
        if (logMissing) Log.h("Could not find car (" + id + ").");
        return null;
      }
      if (list.Count() > 1) {
        Log.h("Found multiple cars (" + id + ").");
        return null;
      }
      return list[0];
    }

    /// <summary>
    /// Search order decides which instance is returned: base first, then extended, then created.
    /// Each table search passes logMissing as false, so an ordinary miss stays silent. A
    /// duplicate-id result still sends its message and counts as a miss.
    /// </summary>
    public static Car FindOrCreateCar(string gameRoot, string id) {
      if (StringHelper.A(id)) {
        Log.K();
        return null;
      }
      var found = FindCarById(id, false);
      if (found != null) return found;
      var foundExtended = FindExtendedCarById(id, false);
      if (foundExtended != null) return foundExtended;
      // Unlike the table searches, this takes the first created car whose id matches, without the
      // one-match rule.
      var foundExtra = createdCars.FirstOrDefault(car => StringHelper.A(car.Id, id));
      if (foundExtra != null) return foundExtra;
      // Runtime cars get the Records.CarType.Type0 class and the Records.Category.Class0 tier, which ToString treats as having no
      // suffix.
      var newCar = new Car(id, false, false, null, Records.CarType.Type0, Records.Category.Class0);
      // The result is not used. The car is registered and returned whether or not its folder
      // validates. On failure its DisplayName stays null, and ToString gives an empty string,
      // since the tier is Class0.
      ValidateCarFolder(newCar, gameRoot);
      // Added only after all three lookups missed, so a later call with the same id returns this
      // instance at the created-car lookup and does not read the folder again.
      createdCars.Add(newCar);
      return newCar;
    }

    /// <summary>
    /// An id is rejected when it ends in "_drift" or contains "abarth" anywhere. For example,
    /// "ks_abarth_595ss" and "ks_toyota_supra_mkiv_drift" are rejected, while "ks_mazda_miata"
    /// passes. Both tests are case-sensitive, so "Abarth" would pass. The Id must not be null,
    /// since EndsWith is called on it directly.
    /// </summary>
    public static bool IsSupportedCar(Car car) {
      if (car == null) {
        Log.K();
        return false;
      }
      if (car.Id.EndsWith("_drift")) return false;
      if (car.Id.Contains("abarth")) return false;
      return true;
    }

    /// <summary>
    /// Expects the game layout gameRoot/content/cars/&lt;id&gt;. It returns false when the car
    /// folder is missing, but it still calls FileSystem.DirectoryExists with true on that folder once the root
    /// and the cars folder pass the same check. If the folder exists, the result depends on reading
    /// the name from ui/ui_car.json.
    /// </summary>
    public static bool ValidateCarFolder(Car car, string gameRoot) {
      // A null car or a gameRoot that StringHelper.A accepts stops here before any path is built.
      // An Id that StringHelper.A accepts stops at the next check and calls Log.R instead of
      // Log.K.
      if (car == null || StringHelper.A(gameRoot)) {
        Log.K();
        return false;
      }
      if (StringHelper.A(car.Id)) {
        Log.R();
        return false;
      }
      // Paths are joined with "/". For example, root "root" and id "ks_mazda_miata" give
      // "root/content/cars/ks_mazda_miata".
      string carsFolder = gameRoot + "/content/cars";
      string carFolder = carsFolder + "/" + car.Id;
      // The first check passes false. Only when it fails are the checks with true run. The &&
      // stops early, so the cars folder is checked only if the root passes, and the car folder is
      // checked again only if both pass. Their results are not used, and the method returns false
      // either way.
      if (!FileSystem.DirectoryExists(carFolder, false)) {
        if (FileSystem.DirectoryExists(gameRoot, true) && FileSystem.DirectoryExists(carsFolder, true)) {
          FileSystem.DirectoryExists(carFolder, true);
        }
        return false;
      }
      // For the example above this is "root/content/cars/ks_mazda_miata/ui/ui_car.json". The
      // return value of ValidateCarFolder is simply whether a name was obtained.
      string uiFile = carFolder + "/ui/ui_car.json";
      return LoadCarName(car, uiFile);
    }

    /// <summary>
    /// When StringHelper.a accepts the current DisplayName, the file is not read and the result is
    /// true. Table cars come with a name, while runtime cars start with null. DisplayName is
    /// written only after the JSON has parsed.
    /// </summary>
    private static bool LoadCarName(Car car, string uiFile) {
      if (car == null || StringHelper.A(uiFile)) {
        Log.K();
        return false;
      }
      if (StringHelper.a(car.DisplayName)) {
        return true;
      }
      string text = FileSystem.ReadAllText(uiFile);
      if (StringHelper.A(text)) {
        return false;
      }
      // Both a null result and a false success flag count as failure, and the car keeps its
      // previous DisplayName.
      var info = JsonStore.FromJsonOut<UiCarInfo>(text, out bool success, true, false);
      if (info == null || !success) return false;
      // Assigned before the check below, so a name that StringHelper.A rejects still stays on the
      // car even though the method returns false.
      car.DisplayName = info.Name;
      if (StringHelper.A(car.DisplayName)) {
        Log.h("No car name for car: " + car);
        return false;
      }
      return true;
    }

    /// <summary>
    /// The ProtoMember numbers 1 to 7 identify the fields in serialized data. Renumbering one
    /// changes what previously written data decodes into, while renaming a field does not affect
    /// the wire format.
    /// </summary>
    [ProtoContract]
    public class Car {
      [ProtoMember(1)]
      public string Id;
      [ProtoMember(2)]
      public bool IsVariant;
      [ProtoMember(3)]
      public bool IsSimilar;
      [ProtoMember(4)]
      public Records.CarType Class;
      [ProtoMember(5)]
      public Records.Category Tier;
      [ProtoMember(6)]
      public string DisplayName;
      /// <summary>
      /// Neither constructor sets this field, so it stays 0 until code elsewhere assigns it.
      /// </summary>
      [ProtoMember(7)]
      public ulong Checksum;

      /// <summary>
      /// Leaves every field at its default: Id and DisplayName null, both flags false and Checksum
      /// 0.
      /// </summary>
      public Car() {
      }

      /// <summary>
      /// Class defaults to Type1 and tier to Class0 when they are omitted, which matches every
      /// BaseCars entry. Checksum is not touched.
      /// </summary>
      public Car(string id, bool isVariant, bool isSimilar, string displayName = null, Records.CarType carClass = Records.CarType.Type1, Records.Category tier = Records.Category.Class0) {
        Id = (id);
        IsVariant = (isVariant);
        IsSimilar = (isSimilar);
        DisplayName = (displayName);
        Class = (carClass);
        Tier = (tier);
      }

      /// <summary>
      /// Equality for registry lookups uses only Id, IsVariant and Class. IsSimilar, Tier,
      /// DisplayName and Checksum are ignored, so a deserialized copy with a different name or
      /// checksum still matches its table entry.
      /// </summary>
      public bool Matches(Car other) {
        if (other == null) {
          Log.K();
          return false;
        }
        // Id uses string ==, which is ordinal and case-sensitive, so "BMW_1M" does not match
        // "bmw_1m". A null Id on both sides counts as equal.
        return Id == other.Id && IsVariant == other.IsVariant && Class == other.Class ? true : false;
      }

      /// <summary>
      /// Entries with tier Records.Category.Class0 show only their name, and every other tier is appended in
      /// brackets. A car whose name was never loaded prints as just the suffix, or as an empty
      /// string.
      /// </summary>
      public override string ToString() {
        // The tier is formatted with its enum name. For example, DisplayName "Lotus 72D" with tier
        // Class3 prints "Lotus 72D (Class3)", while any Class0 car prints only its name.
        string suffix = Tier == Records.Category.Class0 ? "" : string.Format(" ({0})", Tier);
        return DisplayName + suffix;
      }
    }

    /// <summary>
    /// Maps only the "name" key of ui_car.json onto Name. LoadCarName copies that value into the
    /// car's DisplayName.
    /// </summary>
    private class UiCarInfo {
      [JsonProperty("name")]
      public string Name;
    }
  }
}
