/*
 * Locates a peptide's isotope peaks, M0 to M5, in the MS1 profile scans of one mzML file and turns
 * them into per-scan intensity records and integrated isotope totals. The constructor has MzML
 * build the full-scan chromatogram; the profile searches scan it by retention time and m/z, and
 * the getQuantification methods chain the steps: find the smoothed apex, narrow start and end
 * times around it, integrate, and write the results onto the PeptideHolder (fStartElution,
 * fEndElution, dIsotopes row 1, w[0]). Scans carry a bQuantify flag shared between calls:
 * getIsotopeProfiles clears every flag and sets it on the scans it accepts, and the five-argument
 * integratepeak sums only flagged scans and clears them. That pair must therefore run in that
 * order, with no other profile search between them. The minizeI0I1Ratio variants pick one scan by
 * comparing the peptide with its match in the experiment at experimentIndex + 1, and overwrite row
 * 1 of both peptides' dIsotopes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XmlMzML;
using d2ome_Miscellaneous_Functions;
using DataModels;
using IsotopomerDynamics;
using RateConstant;
using d2ome_Pept_Functions;
namespace Dimethyl_Quantification
{
    public class PeakDetection
    {
        /// <summary>
        /// Amount, in RetTime units, by which the profile searches widen a peptide's stored elution
        /// range. The full amount is added on each side when the range is at most one unit long,
        /// half of it when the range is between one and two units, and none when it is longer.
        /// </summary>
        float fElutionTimeWindow;
        /// <summary>
        /// Parsed file. Its FullScanChromatogram list is shared by every search and integration
        /// method here. Each entry supplies RetTime, ScanNumber, MS_Mode, parallel moverz and
        /// Intensity arrays, and the bQuantify flag that links the profile searches to the first
        /// integratepeak overload.
        /// </summary>
        public MzML mzml;
        /// <summary>
        /// Tolerance in parts per million. Methods turn it into an absolute m/z window as
        /// MassAccuracyPPM × SeqMass / 1,000,000, so 10 ppm at a mass of 800 gives ±0.008. The same
        /// width is applied at every isotope position, not rescaled per isotope.
        /// </summary>
        double MassAccuracyPPM;
        /// <summary>
        /// Expected MS1 data type. This class never sets it to anything but the profile value, so
        /// checkMzmlFile always takes the sequential build path and then requires the file to
        /// report profile mode.
        /// </summary>
        int uMS1_Type = (short)MS1_TYPE.MS1_PROFILE;
        /// <summary>
        /// MS1 mode reported by the reader after the chromatogram is built, compared with uMS1_Type
        /// in checkMzmlFile.
        /// </summary>
        int MS1Mode;
        string smzML;
        private double elutionTimeWindow;
        private int v;

        /// <summary>
        /// Loads and checks the file at construction. On a mode mismatch the constructor returns
        /// right after the console message, so the instance keeps the built chromatogram but its
        /// bQuantify flags are not reset. Otherwise every scan starts unflagged, and the first
        /// integratepeak overload sums nothing until a profile search has flagged scans.
        /// </summary>
        public PeakDetection(string mzmlFilePath, float elutionTimeWindow, double MassAccuracyPPM)
        {
            fElutionTimeWindow = elutionTimeWindow;
            this.MassAccuracyPPM = MassAccuracyPPM;
            this.mzml = new MzML(mzmlFilePath);
            // The build happens inside checkMzmlFile, so FullScanChromatogram exists only after
            // this call, whatever it returns.
            if (!checkMzmlFile())
            {
                return;
            }
            for (int u = 0; u < mzml.FullScanChromatogram.Count; u++)
            {
                mzml.FullScanChromatogram[u].bQuantify = false;
            }
        }
        /// <summary>
        /// Records the path, window and v only. It does not create mzml, so an instance built this
        /// way has no chromatogram for the search and integration methods, all of which read mzml.
        /// </summary>
        public PeakDetection(string smzML, double elutionTimeWindow, int v)
        {
            this.smzML = smzML;
            this.elutionTimeWindow = elutionTimeWindow;
            this.v = v;
            
        }

        /// <summary>
        /// Builds the chromatogram with the method that suits uMS1_Type, then compares the mode the
        /// reader found with the expected one. A mismatch prints the expected type and yields
        /// false; a match yields true.
        /// </summary>
        private bool checkMzmlFile()
        {
            if (uMS1_Type == (short)MS1_TYPE.MS1_PROFILE)
            {
                BuildChromatogram((short)METHOD.SEQUENTIAL_CHROMATOGRAM_BUILD);
            }
            else if (uMS1_Type == (short)MS1_TYPE.MS1_CENTROID)
            {
                BuildChromatogram((short)METHOD.INDEXED_CHROMATOGRAM_BUILD);
            }
            // MS1Mode is set only inside BuildChromatogram, so this comparison has to follow the
            // build above.
            if (uMS1_Type != MS1Mode)
            {
                Console.WriteLine("MS1 data type specified in quant.state file is {0} \n", uMS1_Type);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Runs one of the reader's two build paths, chosen by a METHOD value, then copies the
        /// reader's current MS mode into MS1Mode. The indexed path reads the offsets before it
        /// builds. An iMethod matching neither value builds nothing but still copies the mode.
        /// </summary>
        void BuildChromatogram(int iMethod)
        {
            if (iMethod == (short)METHOD.SEQUENTIAL_CHROMATOGRAM_BUILD)
            {
                mzml.SequentialChromatogramBuild();
            }
            else if ((short)METHOD.INDEXED_CHROMATOGRAM_BUILD == iMethod)
            {
                mzml.ReadOffset();
                mzml.IndexedChromatogramBuild();
            }
            MS1Mode = mzml.shCurrent_MS_Mode;
        }
        /// <summary>
        /// Returns one IsotopeProfile per accepted scan inside the widened elution window, in scan
        /// order. Flags left by earlier searches are cleared first, and each accepted scan is
        /// flagged with bQuantify for the first integratepeak overload. expTime is not read in
        /// this method. An empty list means no scan passed, or the first scan in the file was not
        /// profile mode.
        /// </summary>
        public List<IsotopeProfile> getIsotopeProfiles(PeptideHolder peptide, float expTime = 0)
        {
            // iMaxPeakIndex holds the index of the M0 point chosen in the current scan, and the
            // backward search for a preceding peak starts from it. Only accepted scans use it, and
            // acceptance needs a nonzero M0 found in that same scan, because intensities are reset
            // for each scan.
            int i, j, iMaxPeakIndex = 0;

            double moverZ_M0, moverZ_M1, moverZ_M2, moverZ_M3, moverZ_M4, moverZ_M5, moverZ_M_precursor_peak, Max_Mz_M0, Max_Mz_M1, Max_Mz_M2, Max_Mz_M3, Max_Mz_M4, Max_Mz_M5;
            float Sum_M0 = 0, Sum_M1 = 0, Sum_M2 = 0, Sum_M3 = 0, Sum_M4 = 0, Sum_M5 = 0, Intensity_M0, Intensity_M1, Intensity_M2, Intensity_M3, Intensity_M4, Intensity_M5;
            double mz_Filter;
            IsotopeProfile isotopeProfile = new IsotopeProfile();
            List<IsotopeProfile> ElutionProfile = new List<IsotopeProfile>();
            Sum_M0 = 0;
            mz_Filter = 1000;
            // Peptide elution bounds are stored at 60 times the RetTime scale (the
            // getQuantification methods write them back multiplied by 60), so they are divided by
            // 60 before being compared with scan retention times.
            float fStartElutionTimeWindow = peptide.fStartElution / 60.0f;
            float fEndElutionTimeWindow = peptide.fEndElution / 60.0f;
            for (i = 0; i < peptide.fTheoreticIsotopes.Length; i++)
            {
                Sum_M0 += peptide.fTheoreticIsotopes[i];
                if (Sum_M0 > 0.99) break;
            }
            float theretTimeMax, theretTimeMin;
            // Window width depends on the length of the stored elution range. Example with
            // fElutionTimeWindow = 0.5: a range of 10.0 to 13.0 (width 3) becomes 9.9 to 13.0;
            // 10.0 to 11.5 (width 1.5) becomes 9.75 to 11.75; 10.0 to 10.4 becomes 9.5 to 10.9. A
            // width of exactly 2 or exactly 1 falls into the next, wider branch.
            if (fEndElutionTimeWindow - fStartElutionTimeWindow > 2)
            {
                theretTimeMax = fEndElutionTimeWindow;
                theretTimeMin = fStartElutionTimeWindow - 0.1f;
            }
            else if (fEndElutionTimeWindow - fStartElutionTimeWindow > 1)
            {
                theretTimeMax = fEndElutionTimeWindow + fElutionTimeWindow / 2.0f;
                theretTimeMin = fStartElutionTimeWindow - fElutionTimeWindow / 2.0f;
            }
            else
            {
                theretTimeMax = fEndElutionTimeWindow + fElutionTimeWindow;
                theretTimeMin = fStartElutionTimeWindow - fElutionTimeWindow;
            }
            double Mass = peptide.SeqMass;
            byte nCharge = peptide.nCharge;
            // Absolute tolerance in m/z, derived from SeqMass, which the searches use directly as
            // the M0 m/z. Example: 20 ppm at 600 gives 0.012.
            double MassDifferenceINPPM = MassAccuracyPPM * Mass / 1000000;
            //center mass differences in PPM
            Max_Mz_M5 = Max_Mz_M4 = Max_Mz_M3 = Max_Mz_M2 = Max_Mz_M1 = Max_Mz_M0 = 0;
            // Expected isotope positions step by Constants.deltaC13 divided by the charge. At
            // charge 2 each step is half of deltaC13, and M5 lies 2.5 deltaC13 above M0.
            moverZ_M5 = Mass + 5 * Constants.deltaC13 / nCharge;
            moverZ_M4 = Mass + 4 * Constants.deltaC13 / nCharge;
            moverZ_M3 = Mass + 3 * Constants.deltaC13 / nCharge;
            moverZ_M2 = Mass + 2 * Constants.deltaC13 / nCharge;
            moverZ_M1 = Mass + Constants.deltaC13 / nCharge;
            moverZ_M0 = Mass;
            // Cutoff ten tolerances above M5; with a 0.012 tolerance it sits 0.12 above M5. The
            // first point beyond it, or the scan's last point, ends that scan's search and
            // triggers the accept-or-reject decision.
            moverZ_M_precursor_peak = moverZ_M5 + 10 * MassDifferenceINPPM;

            // Only the scans this search accepts may be summed by integratepeak.
            for (i = 0; i < mzml.FullScanChromatogram.Count; i++)
                mzml.FullScanChromatogram[i].bQuantify = false;

            // Scans are read in list order, and the loop stops at the first scan later than the
            // window, so FullScanChromatogram is expected in rising RetTime. Any scan reached that
            // is not in profile mode ends the whole search with the profiles gathered so far, even
            // when that scan lies outside the window.
            for (i = 0; i < mzml.FullScanChromatogram.Count; i++)
            {
                if ((int)MS1_TYPE.MS1_PROFILE != mzml.FullScanChromatogram[i].MS_Mode)
                {
                    Console.WriteLine("The MS1 data type in quant.state file was set Centroid\n");
                    Console.WriteLine("This mzML file was processed as Profile for MS1\n");
                    Console.WriteLine("Exiting ...\n");
                    return ElutionProfile;
                }

                if (mzml.FullScanChromatogram[i].RetTime >= theretTimeMin && mzml.FullScanChromatogram[i].RetTime <= theretTimeMax)
                {
                    // Best matches restart at zero for each scan. A zero m/z makes the distance
                    // test below accept the first point inside each isotope window, because that
                    // point's distance to the target is smaller than the target itself.
                    Max_Mz_M5 = 0;
                    Max_Mz_M4 = 0;
                    Max_Mz_M3 = 0;
                    Max_Mz_M2 = 0;
                    Max_Mz_M1 = 0;
                    Max_Mz_M0 = 0;
                    Intensity_M5 = 0;
                    Intensity_M4 = 0;
                    Intensity_M3 = 0;
                    Intensity_M2 = 0;
                    Intensity_M1 = 0;
                    Intensity_M0 = 0;
                    // Points are expected in rising m/z. Anything more than one tolerance below M0
                    // is skipped, each point is assigned to the first isotope window it falls in,
                    // and the search closes once a point passes the cutoff.
                    for (j = 0; j < mzml.FullScanChromatogram[i].moverz.Length; j++)
                    {
                        if (Mass - mzml.FullScanChromatogram[i].moverz[j] > MassDifferenceINPPM) { continue; }

                        // Within a window the point closest to the theoretical m/z wins, and ties
                        // keep the earlier point. Example with target 600.000, tolerance 0.012 and
                        // points at 599.995 and 600.003: 599.995 is taken first (distance 0.005),
                        // then replaced by 600.003 (distance 0.003). Only M0 also records its
                        // index.
                        if (Math.Abs(Mass - mzml.FullScanChromatogram[i].moverz[j]) <= MassDifferenceINPPM)
                        {
                            if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - Mass) < Math.Abs(Mass - Max_Mz_M0))
                            {
                                Max_Mz_M0 = mzml.FullScanChromatogram[i].moverz[j];
                                Intensity_M0 = mzml.FullScanChromatogram[i].Intensity[j];
                                iMaxPeakIndex = j;
                            }
                        }
                        else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M1) <= MassDifferenceINPPM)
                        {
                            if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M1) < Math.Abs(moverZ_M1 - Max_Mz_M1))
                            {
                                Max_Mz_M1 = mzml.FullScanChromatogram[i].moverz[j];
                                Intensity_M1 = mzml.FullScanChromatogram[i].Intensity[j];
                            }
                        }
                        else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M2) <= MassDifferenceINPPM)
                        {
                            if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M2) < Math.Abs(moverZ_M2 - Max_Mz_M2))
                            {
                                Max_Mz_M2 = mzml.FullScanChromatogram[i].moverz[j];
                                Intensity_M2 = mzml.FullScanChromatogram[i].Intensity[j];
                            }
                        }
                        else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M3) <= MassDifferenceINPPM)
                        {
                            if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M3) < Math.Abs(moverZ_M3 - Max_Mz_M3))
                            {
                                Max_Mz_M3 = mzml.FullScanChromatogram[i].moverz[j];
                                Intensity_M3 = mzml.FullScanChromatogram[i].Intensity[j];
                            }
                        }
                        else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M4) <= MassDifferenceINPPM)
                        {
                            if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M4) < Math.Abs(moverZ_M4 - Max_Mz_M4))
                            {
                                Max_Mz_M4 = mzml.FullScanChromatogram[i].moverz[j];
                                Intensity_M4 = mzml.FullScanChromatogram[i].Intensity[j];
                            }
                        }
                        else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M5) <= MassDifferenceINPPM)
                        {
                            if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M5) < Math.Abs(moverZ_M5 - Max_Mz_M5))
                            {
                                Max_Mz_M5 = mzml.FullScanChromatogram[i].moverz[j];
                                Intensity_M5 = mzml.FullScanChromatogram[i].Intensity[j];
                            }
                        }

                        // Decision point for the scan, reached at the first point above the cutoff
                        // or at the scan's last point. Every path from here leaves the j loop, so
                        // each scan yields at most one profile.
                        if (mzml.FullScanChromatogram[i].moverz[j] > moverZ_M_precursor_peak || j == mzml.FullScanChromatogram[i].moverz.Length - 1)
                        {
                            // Rejects the scan unless M0 is present, M1 is at least 5% of M0 and
                            // M2 is at least 1% of M0. Example with M0 = 1000: M1 = 40 fails
                            // (below 50); M1 = 60 with M2 = 8 fails (below 10); M1 = 60 with M2 =
                            // 12 passes. A rejected scan is neither flagged nor returned.
                            if (Intensity_M0 < 0.0001 || Intensity_M1 < 0.05f * Intensity_M0
                                || Intensity_M2 < 0.01f * Intensity_M0)
                            {
                                break;
                            }
                            if (Intensity_M0 > 0.001 && Intensity_M1 > 0.001)
                            {
                                Sum_M0 += Intensity_M0;
                                Sum_M1 += Intensity_M1;
                                Sum_M2 += Intensity_M2;
                                Sum_M3 += Intensity_M3;
                                Sum_M4 += Intensity_M4;
                                Sum_M5 += Intensity_M5;
                            }

                            //look for peak within plus or minus one third and two thirds for labeled peptide
                            double Intensity3M0, Intensity3M1, Intensity3M2, Intensity3M3, Intensity3M4;
                            Intensity3M4 = Intensity3M3 = Intensity3M2 = Intensity3M1 = Intensity3M0 = 0;
                            // Walks backward from the M0 point toward lower m/z, looking for
                            // points at fixed fractions of deltaC13 below M0: a third, a half, two
                            // thirds, a whole and a quarter, each within the same tolerance. These
                            // offsets are not divided by the charge. Each match overwrites the
                            // earlier one, so the point farthest below M0 wins for each fraction.
                            // The walk ends at index 0, or once a point lies more than deltaC13
                            // plus seven tolerances below M0.
                            int extented_ms1_window_index = iMaxPeakIndex;

                            for (; extented_ms1_window_index >= 0; extented_ms1_window_index--)
                            {
                                if (Math.Abs(mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - mzml.FullScanChromatogram[i].moverz[extented_ms1_window_index] - Constants.deltaC13 / 3) <= MassDifferenceINPPM)
                                    Intensity3M0 = mzml.FullScanChromatogram[i].Intensity[extented_ms1_window_index];
                                else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - mzml.FullScanChromatogram[i].moverz[extented_ms1_window_index] - Constants.deltaC13 / 2) <= MassDifferenceINPPM)
                                    Intensity3M1 = mzml.FullScanChromatogram[i].Intensity[extented_ms1_window_index];
                                else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - mzml.FullScanChromatogram[i].moverz[extented_ms1_window_index] - 2 * Constants.deltaC13 / 3) <= MassDifferenceINPPM)
                                    Intensity3M2 = mzml.FullScanChromatogram[i].Intensity[extented_ms1_window_index];
                                else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - mzml.FullScanChromatogram[i].moverz[extented_ms1_window_index] - Constants.deltaC13 * 1) <= MassDifferenceINPPM)
                                    Intensity3M3 = mzml.FullScanChromatogram[i].Intensity[extented_ms1_window_index];
                                else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - mzml.FullScanChromatogram[i].moverz[extented_ms1_window_index] - Constants.deltaC13 / 4) <= MassDifferenceINPPM)
                                    Intensity3M4 = mzml.FullScanChromatogram[i].Intensity[extented_ms1_window_index];
                                else if (mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - mzml.FullScanChromatogram[i].moverz[extented_ms1_window_index] - Constants.deltaC13 * 1 > 7 * MassDifferenceINPPM)
                                {
                                    break;
                                }
                            }
                            //looking for peak within plus and minus one peptide.
                            if (mz_Filter > Math.Abs(mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - Mass))
                            {
                                mz_Filter = Math.Abs(mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - Mass);
                            }

                            // Marks the scan for the first integratepeak overload, which sums only
                            // flagged scans and clears each flag as it does so.
                            mzml.FullScanChromatogram[i].bQuantify = true;
                            isotopeProfile = new IsotopeProfile();
                            isotopeProfile.RetTime = mzml.FullScanChromatogram[i].RetTime;
                            isotopeProfile.ScanNumber = mzml.FullScanChromatogram[i].ScanNumber;
                            isotopeProfile.Intensity_M0 = Intensity_M0;
                            isotopeProfile.M0_Mover_Z = Max_Mz_M0;
                            isotopeProfile.Intensity_M1 = Intensity_M1;
                            isotopeProfile.M1_Mover_Z = Max_Mz_M1;
                            isotopeProfile.Intensity_M2 = Intensity_M2;
                            isotopeProfile.M2_Mover_Z = Max_Mz_M2;
                            isotopeProfile.Intensity_M3 = Intensity_M3;
                            isotopeProfile.M3_Mover_Z = Max_Mz_M3;
                            isotopeProfile.Intensity_M4 = Intensity_M4;
                            isotopeProfile.M4_Mover_Z = Max_Mz_M4;
                            isotopeProfile.Intensity_M5 = Intensity_M5;
                            isotopeProfile.M5_Mover_Z = Max_Mz_M5;
                            // The preceding-peak intensity stays 0 unless one of the five backward
                            // matches is strictly greater than the other four; in that case it
                            // takes that value. Example: 300, 120, 0, 0, 0 gives 300, while two
                            // values tied at 300 give 0.
                            isotopeProfile.Intensity_Preceeding_Peak = 0;

                            if (Intensity3M0 > 0 && Intensity3M0 > Intensity3M1 && Intensity3M0 > Intensity3M2 && Intensity3M0 > Intensity3M3 && Intensity3M0 > Intensity3M4)
                            {
                                isotopeProfile.Intensity_Preceeding_Peak = (float)Intensity3M0;
                            }
                            else if (Intensity3M1 > 0 && Intensity3M1 > Intensity3M0 && Intensity3M1 > Intensity3M2 && Intensity3M1 > Intensity3M3 && Intensity3M1 > Intensity3M4)
                            {
                                isotopeProfile.Intensity_Preceeding_Peak = (float)Intensity3M1;
                            }
                            else if (Intensity3M2 > 0 && Intensity3M2 > Intensity3M0 && Intensity3M2 > Intensity3M1 && Intensity3M2 > Intensity3M3 && Intensity3M2 > Intensity3M4)
                            {
                                isotopeProfile.Intensity_Preceeding_Peak = (float)Intensity3M2;
                            }
                            else if (Intensity3M3 > 0 && Intensity3M3 > Intensity3M0 && Intensity3M3 > Intensity3M1 && Intensity3M3 > Intensity3M2 && Intensity3M3 > Intensity3M4)
                            {
                                isotopeProfile.Intensity_Preceeding_Peak = (float)Intensity3M3;
                            }
                            else if (Intensity3M4 > 0 && Intensity3M4 > Intensity3M0 && Intensity3M4 > Intensity3M1 && Intensity3M4 > Intensity3M2 && Intensity3M4 > Intensity3M3)
                            {
                                isotopeProfile.Intensity_Preceeding_Peak = (float)Intensity3M4;
                            }
                            ElutionProfile.Add(isotopeProfile);
                            break;

                        }

                    }
                }
                else if (mzml.FullScanChromatogram[i].RetTime > theretTimeMax)
                {
                    // Stops at the first scan past the window. Scans before the window fall
                    // through both branches and are skipped.
                    break;
                }

            }
            return ElutionProfile;
        }


        /// <summary>
        /// Same search as getIsotopeProfiles, with two differences. It does not clear bQuantify
        /// flags first, so flags set by earlier searches stay in place. When expTime is 0, each
        /// candidate scan must also pass an isotope-shape test. With a nonzero expTime, every
        /// candidate that passes the intensity checks is returned. getQuantification passes an
        /// experiment's fExperimentTime here, so the filter depends on that experiment's time.
        /// </summary>
        public List<IsotopeProfile> getIsotopeProfiles_withFilter(PeptideHolder peptide, float expTime = 0)
        {
            int i, j, iMaxPeakIndex = 0;

            double moverZ_M0, moverZ_M1, moverZ_M2, moverZ_M3, moverZ_M4, moverZ_M5, moverZ_M_precursor_peak, Max_Mz_M0, Max_Mz_M1, Max_Mz_M2, Max_Mz_M3, Max_Mz_M4, Max_Mz_M5;
            float Sum_M0 = 0, Sum_M1 = 0, Sum_M2 = 0, Sum_M3 = 0, Sum_M4 = 0, Sum_M5 = 0, Intensity_M0, Intensity_M1, Intensity_M2, Intensity_M3, Intensity_M4, Intensity_M5;
            double mz_Filter;
            IsotopeProfile isotopeProfile = new IsotopeProfile();
            List<IsotopeProfile> ElutionProfile = new List<IsotopeProfile>();
            Sum_M0 = 0;
            mz_Filter = 1000;
            float fStartElutionTimeWindow = peptide.fStartElution / 60.0f;
            float fEndElutionTimeWindow = peptide.fEndElution / 60.0f;
            for (i = 0; i < peptide.fTheoreticIsotopes.Length; i++)
            {
                Sum_M0 += peptide.fTheoreticIsotopes[i];
                if (Sum_M0 > 0.99) break;
            }
            float theretTimeMax, theretTimeMin;
            if (fEndElutionTimeWindow - fStartElutionTimeWindow > 2)
            {
                theretTimeMax = fEndElutionTimeWindow;
                theretTimeMin = fStartElutionTimeWindow - 0.1f;
            }
            else if (fEndElutionTimeWindow - fStartElutionTimeWindow > 1)
            {
                theretTimeMax = fEndElutionTimeWindow + fElutionTimeWindow / 2.0f;
                theretTimeMin = fStartElutionTimeWindow - fElutionTimeWindow / 2.0f;
            }
            else
            {
                theretTimeMax = fEndElutionTimeWindow + fElutionTimeWindow;
                theretTimeMin = fStartElutionTimeWindow - fElutionTimeWindow;
            }
            double Mass = peptide.SeqMass;
            byte nCharge = peptide.nCharge;
            double MassDifferenceINPPM = MassAccuracyPPM * Mass / 1000000;
            //center mass differences in PPM
            Max_Mz_M5 = Max_Mz_M4 = Max_Mz_M3 = Max_Mz_M2 = Max_Mz_M1 = Max_Mz_M0 = 0;
            moverZ_M5 = Mass + 5 * Constants.deltaC13 / nCharge;
            moverZ_M4 = Mass + 4 * Constants.deltaC13 / nCharge;
            moverZ_M3 = Mass + 3 * Constants.deltaC13 / nCharge;
            moverZ_M2 = Mass + 2 * Constants.deltaC13 / nCharge;
            moverZ_M1 = Mass + Constants.deltaC13 / nCharge;
            moverZ_M0 = Mass;
            moverZ_M_precursor_peak = moverZ_M5 + 10 * MassDifferenceINPPM;

            // As in getIsotopeProfiles, scans are expected in rising RetTime, and any non-profile
            // scan reached ends the search with the profiles gathered so far.
            for (i = 0; i < mzml.FullScanChromatogram.Count; i++)
            {
                if ((int)MS1_TYPE.MS1_PROFILE != mzml.FullScanChromatogram[i].MS_Mode)
                {
                    Console.WriteLine("The MS1 data type in quant.state file was set Centroid\n");
                    Console.WriteLine("This mzML file was processed as Profile for MS1\n");
                    Console.WriteLine("Exiting ...\n");
                    return ElutionProfile;
                }

                if (mzml.FullScanChromatogram[i].RetTime >= theretTimeMin && mzml.FullScanChromatogram[i].RetTime <= theretTimeMax)
                {
                    Max_Mz_M5 = 0;
                    Max_Mz_M4 = 0;
                    Max_Mz_M3 = 0;
                    Max_Mz_M2 = 0;
                    Max_Mz_M1 = 0;
                    Max_Mz_M0 = 0;
                    Intensity_M5 = 0;
                    Intensity_M4 = 0;
                    Intensity_M3 = 0;
                    Intensity_M2 = 0;
                    Intensity_M1 = 0;
                    Intensity_M0 = 0;
                    for (j = 0; j < mzml.FullScanChromatogram[i].moverz.Length; j++)
                    {
                        if (Mass - mzml.FullScanChromatogram[i].moverz[j] > MassDifferenceINPPM) { continue; }

                        if (Math.Abs(Mass - mzml.FullScanChromatogram[i].moverz[j]) <= MassDifferenceINPPM)
                        {
                            if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - Mass) < Math.Abs(Mass - Max_Mz_M0))
                            {
                                Max_Mz_M0 = mzml.FullScanChromatogram[i].moverz[j];
                                Intensity_M0 = mzml.FullScanChromatogram[i].Intensity[j];
                                iMaxPeakIndex = j;
                            }
                        }
                        else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M1) <= MassDifferenceINPPM)
                        {
                            if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M1) < Math.Abs(moverZ_M1 - Max_Mz_M1))
                            {
                                Max_Mz_M1 = mzml.FullScanChromatogram[i].moverz[j];
                                Intensity_M1 = mzml.FullScanChromatogram[i].Intensity[j];
                            }
                        }
                        else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M2) <= MassDifferenceINPPM)
                        {
                            if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M2) < Math.Abs(moverZ_M2 - Max_Mz_M2))
                            {
                                Max_Mz_M2 = mzml.FullScanChromatogram[i].moverz[j];
                                Intensity_M2 = mzml.FullScanChromatogram[i].Intensity[j];
                            }
                        }
                        else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M3) <= MassDifferenceINPPM)
                        {
                            if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M3) < Math.Abs(moverZ_M3 - Max_Mz_M3))
                            {
                                Max_Mz_M3 = mzml.FullScanChromatogram[i].moverz[j];
                                Intensity_M3 = mzml.FullScanChromatogram[i].Intensity[j];
                            }
                        }
                        else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M4) <= MassDifferenceINPPM)
                        {
                            if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M4) < Math.Abs(moverZ_M4 - Max_Mz_M4))
                            {
                                Max_Mz_M4 = mzml.FullScanChromatogram[i].moverz[j];
                                Intensity_M4 = mzml.FullScanChromatogram[i].Intensity[j];
                            }
                        }
                        else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M5) <= MassDifferenceINPPM)
                        {
                            if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M5) < Math.Abs(moverZ_M5 - Max_Mz_M5))
                            {
                                Max_Mz_M5 = mzml.FullScanChromatogram[i].moverz[j];
                                Intensity_M5 = mzml.FullScanChromatogram[i].Intensity[j];
                            }
                        }

                        if (mzml.FullScanChromatogram[i].moverz[j] > moverZ_M_precursor_peak || j == mzml.FullScanChromatogram[i].moverz.Length - 1)
                        {
                            // Same acceptance rule as getIsotopeProfiles: M0 present, M1 at least
                            // 5% of M0 and M2 at least 1% of M0.
                            if (Intensity_M0 < 0.0001 || Intensity_M1 < 0.05f * Intensity_M0
                                || Intensity_M2 < 0.01f * Intensity_M0)
                            {
                                break;
                            }
                            if (Intensity_M0 > 0.001 && Intensity_M1 > 0.001)
                            {
                                Sum_M0 += Intensity_M0;
                                Sum_M1 += Intensity_M1;
                                Sum_M2 += Intensity_M2;
                                Sum_M3 += Intensity_M3;
                                Sum_M4 += Intensity_M4;
                                Sum_M5 += Intensity_M5;
                            }

                            //look for peak within plus or minus one third and two thirds for labeled peptide
                            double Intensity3M0, Intensity3M1, Intensity3M2, Intensity3M3, Intensity3M4;
                            Intensity3M4 = Intensity3M3 = Intensity3M2 = Intensity3M1 = Intensity3M0 = 0;
                            int extented_ms1_window_index = iMaxPeakIndex;

                            for (; extented_ms1_window_index >= 0; extented_ms1_window_index--)
                            {
                                if (Math.Abs(mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - mzml.FullScanChromatogram[i].moverz[extented_ms1_window_index] - Constants.deltaC13 / 3) <= MassDifferenceINPPM)
                                    Intensity3M0 = mzml.FullScanChromatogram[i].Intensity[extented_ms1_window_index];
                                else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - mzml.FullScanChromatogram[i].moverz[extented_ms1_window_index] - Constants.deltaC13 / 2) <= MassDifferenceINPPM)
                                    Intensity3M1 = mzml.FullScanChromatogram[i].Intensity[extented_ms1_window_index];
                                else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - mzml.FullScanChromatogram[i].moverz[extented_ms1_window_index] - 2 * Constants.deltaC13 / 3) <= MassDifferenceINPPM)
                                    Intensity3M2 = mzml.FullScanChromatogram[i].Intensity[extented_ms1_window_index];
                                else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - mzml.FullScanChromatogram[i].moverz[extented_ms1_window_index] - Constants.deltaC13 * 1) <= MassDifferenceINPPM)
                                    Intensity3M3 = mzml.FullScanChromatogram[i].Intensity[extented_ms1_window_index];
                                else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - mzml.FullScanChromatogram[i].moverz[extented_ms1_window_index] - Constants.deltaC13 / 4) <= MassDifferenceINPPM)
                                    Intensity3M4 = mzml.FullScanChromatogram[i].Intensity[extented_ms1_window_index];
                                else if (mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - mzml.FullScanChromatogram[i].moverz[extented_ms1_window_index] - Constants.deltaC13 * 1 > 7 * MassDifferenceINPPM)
                                {
                                    break;
                                }
                            }
                            //looking for peak within plus and minus one peptide.
                            if (mz_Filter > Math.Abs(mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - Mass))
                            {
                                mz_Filter = Math.Abs(mzml.FullScanChromatogram[i].moverz[iMaxPeakIndex] - Mass);
                            }

                            // The scan is flagged before the shape test below, which clears the
                            // flag again when the test fails.
                            mzml.FullScanChromatogram[i].bQuantify = true;
                            isotopeProfile = new IsotopeProfile();
                            isotopeProfile.RetTime = mzml.FullScanChromatogram[i].RetTime;
                            isotopeProfile.ScanNumber = mzml.FullScanChromatogram[i].ScanNumber;
                            isotopeProfile.Intensity_M0 = Intensity_M0;
                            isotopeProfile.M0_Mover_Z = Max_Mz_M0;
                            isotopeProfile.Intensity_M1 = Intensity_M1;
                            isotopeProfile.M1_Mover_Z = Max_Mz_M1;
                            isotopeProfile.Intensity_M2 = Intensity_M2;
                            isotopeProfile.M2_Mover_Z = Max_Mz_M2;
                            isotopeProfile.Intensity_M3 = Intensity_M3;
                            isotopeProfile.M3_Mover_Z = Max_Mz_M3;
                            isotopeProfile.Intensity_M4 = Intensity_M4;
                            isotopeProfile.M4_Mover_Z = Max_Mz_M4;
                            isotopeProfile.Intensity_M5 = Intensity_M5;
                            isotopeProfile.M5_Mover_Z = Max_Mz_M5;
                            isotopeProfile.Intensity_Preceeding_Peak = 0;

                            if (Intensity3M0 > 0 && Intensity3M0 > Intensity3M1 && Intensity3M0 > Intensity3M2 && Intensity3M0 > Intensity3M3 && Intensity3M0 > Intensity3M4)
                            {
                                isotopeProfile.Intensity_Preceeding_Peak = (float)Intensity3M0;
                            }
                            else if (Intensity3M1 > 0 && Intensity3M1 > Intensity3M0 && Intensity3M1 > Intensity3M2 && Intensity3M1 > Intensity3M3 && Intensity3M1 > Intensity3M4)
                            {
                                isotopeProfile.Intensity_Preceeding_Peak = (float)Intensity3M1;
                            }
                            else if (Intensity3M2 > 0 && Intensity3M2 > Intensity3M0 && Intensity3M2 > Intensity3M1 && Intensity3M2 > Intensity3M3 && Intensity3M2 > Intensity3M4)
                            {
                                isotopeProfile.Intensity_Preceeding_Peak = (float)Intensity3M2;
                            }
                            else if (Intensity3M3 > 0 && Intensity3M3 > Intensity3M0 && Intensity3M3 > Intensity3M1 && Intensity3M3 > Intensity3M2 && Intensity3M3 > Intensity3M4)
                            {
                                isotopeProfile.Intensity_Preceeding_Peak = (float)Intensity3M3;
                            }
                            else if (Intensity3M4 > 0 && Intensity3M4 > Intensity3M0 && Intensity3M4 > Intensity3M1 && Intensity3M4 > Intensity3M2 && Intensity3M4 > Intensity3M3)
                            {
                                isotopeProfile.Intensity_Preceeding_Peak = (float)Intensity3M4;
                            }

                            // Shape test, applied only when expTime is 0. The preceding-peak
                            // intensity must be under half of M0, and M0's share of M0 + M1 + M2 +
                            // M3 must lie within 10% (relative) of the theoretical M0 abundance.
                            // Example with theory 0.45: M0 = 450 against M1 to M3 totalling 550
                            // gives 0.45 and passes; 500 against 500 gives 0.5, off by 0.111, and
                            // fails. A preceding peak of 300 against an M0 of 500 fails on the
                            // first condition.
                            if (expTime == 0)
                            {
                                // The share is taken over M0 to M3 only, whatever the variable
                                // name suggests.
                                float Sum_M5M0 = isotopeProfile.Intensity_M0 + isotopeProfile.Intensity_M1 + isotopeProfile.Intensity_M2 + isotopeProfile.Intensity_M3;
                                if (Sum_M5M0 > 0 && isotopeProfile.Intensity_Preceeding_Peak / isotopeProfile.Intensity_M0 < 0.5 && Math.Abs((isotopeProfile.Intensity_M0 / Sum_M5M0) - peptide.fTheoreticIsotopes[0]) / peptide.fTheoreticIsotopes[0] <= 0.1)
                                {
                                    // Accepted scans lose their M4 and M5 intensities, so profiles
                                    // from the filtered path carry only M0 to M3; their M4 and M5
                                    // m/z values stay as found.
                                    isotopeProfile.Intensity_M4 = 0;
                                    isotopeProfile.Intensity_M5 = 0;
                                    mzml.FullScanChromatogram[i].bQuantify = true;
                                    ElutionProfile.Add(isotopeProfile);
                                    break;
                                }
                                else
                                {
                                    mzml.FullScanChromatogram[i].bQuantify = false;
                                    break;
                                }

                            }
                            else
                            {
                                // With a nonzero expTime the profile is kept unfiltered, and the
                                // flag set above stays.
                                ElutionProfile.Add(isotopeProfile);
                                break;
                            }
                        }
                    }
                }
                else if (mzml.FullScanChromatogram[i].RetTime > theretTimeMax)
                {
                    // Stops at the first scan past the window, as in getIsotopeProfiles.
                    break;
                }

            }
            return ElutionProfile;
        }
        /// <summary>
        /// Returns the index of the first strict maximum of the smoothed M0 trace from
        /// BasicFunctions.getmovingAverageSmoothMonoIsotopeProfile. Only indices up to Length − 2
        /// are examined, ties keep the earlier index, and a trace with no positive value yields 0.
        /// Example: smoothed values 5, 9, 9, 4 give 1. Callers use the index directly in the
        /// profile list.
        /// </summary>
        private int getTheMostAbundantPeak(List<IsotopeProfile> elutionProfile)
        {

            float[] fZtSmoothedIntenstiyList = BasicFunctions.getmovingAverageSmoothMonoIsotopeProfile(elutionProfile);
            int theMaxPeakIndex = 0;
            float theTempMax = 0;
            for (int i = 0; i < fZtSmoothedIntenstiyList.Length - 1; i++)
            {
                if (fZtSmoothedIntenstiyList[i] > theTempMax)
                {
                    theTempMax = fZtSmoothedIntenstiyList[i];
                    theMaxPeakIndex = i;
                }
            }
            return theMaxPeakIndex;
        }
        /// <summary>
        /// Derives start and end retention times around the apex at index iMaxPeakMZ. Both begin at
        /// the first and last profile's RetTime, so the list must be non-empty; every caller
        /// returns earlier on an empty list. Each pass walks outward from the apex and records the
        /// first point whose smoothed M0 drops below a fraction of the apex value. Passes repeat
        /// with that fraction raised by 0.01 while the window is wider than 1 RetTime unit, up to
        /// 200 passes. Returns start then end.
        /// </summary>
        private List<float> getStartAndElutionTime(List<IsotopeProfile> Elution_Profile, int iMaxPeakMZ)
        {
            float fThresholdOfInitialization = 0.15f;       //degrasse all elution profiles to 15% 
            int find;
            int i = 0;
            float StartTime, EndTime, fZtTempVolume, fMaxVolume;
            StartTime = Elution_Profile[0].RetTime;
            EndTime = Elution_Profile[Elution_Profile.Count - 1].RetTime;

            // The apex value uses the weighted smoothing (previous + 3 × current + 2 × next) / 6,
            // or the raw M0 at either end of the list. Example: 100, 400, 200 around the apex
            // gives (100 + 1200 + 400) / 6 ≈ 283.3.
            if (iMaxPeakMZ == 0 || iMaxPeakMZ == Elution_Profile.Count - 1)
                fMaxVolume = Elution_Profile[iMaxPeakMZ].Intensity_M0;
            else
                fMaxVolume = (float)((Elution_Profile[iMaxPeakMZ - 1].Intensity_M0 + 3 * Elution_Profile[iMaxPeakMZ].Intensity_M0 + 2 * Elution_Profile[iMaxPeakMZ + 1].Intensity_M0) / 6.0);
            do
            {
                // The left walk covers indices from apex − 1 down to 1. StartTime keeps its
                // previous value when none of them falls below the threshold.
                find = iMaxPeakMZ - 1;
                while (find > 0)
                {
                    if (find >= 1 && find < Elution_Profile.Count - 1)
                        fZtTempVolume = (float)((Elution_Profile[find - 1].Intensity_M0 + 3 * Elution_Profile[find].Intensity_M0 + 2 * Elution_Profile[find + 1].Intensity_M0) / 6.0);
                    else
                        fZtTempVolume = Elution_Profile[find].Intensity_M0;
                    // Example: an apex value of 1000 at threshold 0.15 needs a smoothed value
                    // under 150; on the next pass the bar is 160, and so on.
                    if (fZtTempVolume < fThresholdOfInitialization * fMaxVolume)
                    {
                        StartTime = Elution_Profile[find].RetTime;
                        break;
                    }
                    find--;
                }
                // The right walk covers apex + 1 up to Count − 2, always with the weighted
                // smoothing, so the last profile is never tested and EndTime keeps its previous
                // value when nothing qualifies.
                find = iMaxPeakMZ + 1;
                while (find < Elution_Profile.Count - 1)
                {
                    fZtTempVolume = (float)((Elution_Profile[find - 1].Intensity_M0 + 3 * Elution_Profile[find].Intensity_M0 + 2 * Elution_Profile[find + 1].Intensity_M0) / 6.0);
                    if (fZtTempVolume < fThresholdOfInitialization * fMaxVolume)
                    {
                        EndTime = Elution_Profile[find].RetTime;
                        break;
                    }
                    find++;
                }
                // StartTime and EndTime are overwritten only when a crossing is found, and a
                // higher threshold is met at the same point or closer to the apex. The window can
                // therefore only stay the same or shrink across passes. After 200 passes the
                // threshold has reached about 2.15 times the apex value.
                fThresholdOfInitialization += 0.01f;
                i++;
            } while (EndTime - StartTime > 1 && i < 200);
            if (StartTime > 0 && EndTime == -1 && Elution_Profile.Count > 0 && iMaxPeakMZ >= Elution_Profile.Count - 2)
            {
                EndTime = Elution_Profile[Elution_Profile.Count - 1].RetTime;
            }
            if (iMaxPeakMZ == 0 && Elution_Profile.Count > 0)
            {
                if (StartTime == -1)
                    StartTime = Elution_Profile[0].RetTime;
                if (EndTime == -1)
                    EndTime = Elution_Profile[Elution_Profile.Count - 1].RetTime;
            }


            return new List<float> { StartTime, EndTime };
        }
        /// <summary>
        /// Sums the closest M0 to M5 intensities over the flagged scans from fStartTime to
        /// fEndTime. It then adjusts M3 to M5 against the expected ratios in fLabeledIsotopes and
        /// replaces peptide.dIsotopes with a new 2×6 array whose row 1 holds the result.
        /// fLabeledIsotopes needs at least six entries. It always returns 0. A negative start or
        /// end time leaves dIsotopes untouched.
        /// </summary>
        private int integratepeak(PeptideHolder peptide, float fStartTime, float fEndTime, float[] fLabeledIsotopes, float expTime)
        {
            //based on Level-fitting area
            int i, j;
            double int_M0 = 0, int_M1 = 0, int_M2 = 0, int_M3 = 0, int_M4 = 0, int_M5 = 0, notFilterMass;
            double theTempM0, theTempM1, theTempM2, theTempM3, theTempM4, theTempM5;
            float theIntM0, theIntM1, theIntM2, theIntM3, theIntM4, theIntM5;
            bool ratioError = false;
            // Ratio tolerance factor: an observed ratio counts as agreeing with the expected one
            // when it differs by less than 40% (1.4 − 1) of the expected ratio.
            double fIsotopeLabelingErrRate = 1.4f;
            // The value matches that in the Labeling Constants file.
            // The percentage difference between theoretical and observed ratios
            // must be less than this value (which current is passed as
            // a constant).

            byte nCharge = peptide.nCharge;
            double Mass = peptide.SeqMass;
            // Isotope targets step by deltaC13 over the charge, as in the profile searches, so a
            // flagged scan resolves to the same isotope positions here.
            double moverZ_M1 = Mass + 1 * Constants.deltaC13 / nCharge;
            double moverZ_M2 = Mass + 2 * Constants.deltaC13 / nCharge;
            double moverZ_M3 = Mass + 3 * Constants.deltaC13 / nCharge;
            double moverZ_M4 = Mass + 4 * Constants.deltaC13 / nCharge;
            double moverZ_M5 = Mass + 5 * Constants.deltaC13 / nCharge;
            // Points more than 0.03 m/z below M0 are skipped outright. This bound is absolute,
            // unlike the ppm tolerance used for the windows.
            double offset = 0.03;
            // A negative start or end time returns before any scan is read, so every bQuantify
            // flag is left as it was.
            if (fStartTime < 0 || fEndTime < 0)
            {
                return 0;
            }

            double MassDifferenceINPPM = MassAccuracyPPM * Mass / 1000000;
            // Cutoff past M5. A scan adds to the sums when one of its points passes it, or at its
            // last point when none does.
            double value = moverZ_M5 + 10 * MassDifferenceINPPM;
            for (i = 0; i < mzml.FullScanChromatogram.Count; i++)
            {
                // Scans before fStartTime are passed over, and their flags are left untouched.
                if (mzml.FullScanChromatogram[i].RetTime >= fStartTime)
                {
                    // Only scans flagged by a profile search are summed, and only up to fEndTime.
                    // The loop stops at the first scan after fEndTime.
                    if (mzml.FullScanChromatogram[i].bQuantify && mzml.FullScanChromatogram[i].RetTime <= fEndTime)     // look for within each spectra.
                    {
                        // Best matches and their intensities restart for each scan, and the
                        // nearest point inside each window wins, as in the profile searches.
                        theTempM0 = theTempM1 = theTempM2 = theTempM3 = theTempM4 = theTempM5 = 0;
                        theIntM0 = theIntM1 = theIntM2 = theIntM3 = theIntM4 = theIntM5 = 0;
                        for (j = 0; j < mzml.FullScanChromatogram[i].moverz.Length; j++)
                        {
                            if (Mass - mzml.FullScanChromatogram[i].moverz[j] > offset) { continue; }
                            if (Math.Abs(Mass - mzml.FullScanChromatogram[i].moverz[j]) <= MassDifferenceINPPM)
                            {
                                if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - Mass) < Math.Abs(Mass - theTempM0))
                                {
                                    theTempM0 = mzml.FullScanChromatogram[i].moverz[j];
                                    theIntM0 = mzml.FullScanChromatogram[i].Intensity[j];
                                }
                                notFilterMass = mzml.FullScanChromatogram[i].moverz[j] - Mass;
                            }
                            else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M1) <= MassDifferenceINPPM)
                            {
                                if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M1) < Math.Abs(moverZ_M1 - theTempM1))
                                {
                                    theTempM1 = mzml.FullScanChromatogram[i].moverz[j];
                                    theIntM1 = mzml.FullScanChromatogram[i].Intensity[j];
                                }
                                notFilterMass = mzml.FullScanChromatogram[i].moverz[j] - moverZ_M1;
                            }
                            else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M2) <= MassDifferenceINPPM)
                            {
                                if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M2) < Math.Abs(moverZ_M2 - theTempM2))
                                {
                                    theTempM2 = mzml.FullScanChromatogram[i].moverz[j];
                                    theIntM2 = mzml.FullScanChromatogram[i].Intensity[j];
                                }
                                notFilterMass = mzml.FullScanChromatogram[i].moverz[j] - moverZ_M2;
                            }
                            else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M3) <= MassDifferenceINPPM)
                            {
                                if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M3) < Math.Abs(moverZ_M3 - theTempM3))
                                {
                                    theTempM3 = mzml.FullScanChromatogram[i].moverz[j];
                                    theIntM3 = mzml.FullScanChromatogram[i].Intensity[j];
                                }
                                notFilterMass = mzml.FullScanChromatogram[i].moverz[j] - moverZ_M3;
                            }
                            else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M4) <= MassDifferenceINPPM)
                            {
                                if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M4) < Math.Abs(moverZ_M4 - theTempM4))
                                {
                                    theTempM4 = mzml.FullScanChromatogram[i].moverz[j];
                                    theIntM4 = mzml.FullScanChromatogram[i].Intensity[j];
                                }
                                notFilterMass = mzml.FullScanChromatogram[i].moverz[j] - moverZ_M4;
                            }
                            else if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M5) <= MassDifferenceINPPM)
                            {
                                if (Math.Abs(mzml.FullScanChromatogram[i].moverz[j] - moverZ_M5) < Math.Abs(moverZ_M5 - theTempM5))
                                {
                                    theTempM5 = mzml.FullScanChromatogram[i].moverz[j];
                                    theIntM5 = mzml.FullScanChromatogram[i].Intensity[j];
                                }
                                notFilterMass = mzml.FullScanChromatogram[i].moverz[j] - moverZ_M5;
                            }
                            else if (mzml.FullScanChromatogram[i].moverz[j] > value)  // door closing
                            {
                                int_M0 += theIntM0; int_M1 += theIntM1; int_M2 += theIntM2; int_M3 += theIntM3; int_M4 += theIntM4; int_M5 += theIntM5;
                                break;
                            }
                        }
                        // j equals the length only when no point passed the cutoff, so the scan's
                        // best matches are added here instead. A scan with no points adds zeros.
                        if (j == mzml.FullScanChromatogram[i].moverz.Length)
                        {
                            int_M0 += theIntM0; int_M1 += theIntM1; int_M2 += theIntM2; int_M3 += theIntM3; int_M4 += theIntM4; int_M5 += theIntM5;
                        }
                        // Clearing the flag after summing means a second call over the same window
                        // sums nothing until a profile search flags scans again.
                        mzml.FullScanChromatogram[i].bQuantify = false;
                    }
                    else if (mzml.FullScanChromatogram[i].RetTime > fEndTime)
                    {
                        break;
                    }
                }
            }

            // Total of all six sums, used to scale the small-abundance tests and the printed
            // fractions. A total below 0.00001 is replaced by 1, so dividing by it stays finite.
            notFilterMass = 0.01;
            notFilterMass = int_M0 + int_M1 + int_M2 + int_M3 + int_M4 + int_M5;
            if (notFilterMass < 0.00001) notFilterMass = 1;
            ratioError = false;

            // ratioError becomes true when the observed M3/M0 is within 40% of the expected M3/M0,
            // and the M3 adjustments below run only when it is false. Example with expected 0.10:
            // observed 0.13 differs by 0.03, under 0.04, so M3 stays as summed; observed 0.20
            // differs by 0.10, so the adjustments apply.
            if (Math.Abs(fLabeledIsotopes[3] / fLabeledIsotopes[0] - int_M3 / int_M0) < (fIsotopeLabelingErrRate - 1) * (fLabeledIsotopes[3] / fLabeledIsotopes[0]))
                ratioError = true;
            if (!ratioError)
            {
                // When adjusting, M3 is dropped if its expected abundance is under 0.005, or if it
                // is expected below M2 while M2 is under 0.01% of the total; otherwise it is
                // capped. Example with M2 = 1000 and expected M3/M2 = 0.5: an M3 above 700 is
                // replaced by 500, while an M3 of 600 is kept.
                if (fLabeledIsotopes[3] < 0.005)             ///deal with peptide very small M3 m/z and int.
                    int_M3 = 0;
                else if (fLabeledIsotopes[3] < fLabeledIsotopes[2] && int_M2 / notFilterMass < 0.0001)
                    int_M3 = 0;
                else if (int_M3 > fIsotopeLabelingErrRate * int_M2 * fLabeledIsotopes[3] / fLabeledIsotopes[2])
                {
                    int_M3 = 0;
                    int_M3 = (int_M2 * fLabeledIsotopes[3] / fLabeledIsotopes[2]);
                }
            }

            // A fresh 2 × 6 array. Only row 1 is filled, so row 0 of what peptide.dIsotopes
            // receives is all zeros. The minizeI0I1Ratio methods later overwrite row 1 in place.
            double[,] dIsotopes = new double[2, 6];
            // M4 is tested against M0 and capped from M3, and M5 is tested against M0 and capped
            // from M4. Both use the same 40% rule, small-abundance checks and cap as M3, and each
            // step uses the already adjusted value of the isotope below it.
            if (expTime != 0)   //if labeled, look for M4 and M5.
            {
                ratioError = false;
                if (Math.Abs(fLabeledIsotopes[4] / fLabeledIsotopes[0] - int_M4 / int_M0) < (fIsotopeLabelingErrRate - 1) * (fLabeledIsotopes[4] / fLabeledIsotopes[0]))
                    ratioError = true;
                if (!ratioError)
                {
                    if (fLabeledIsotopes[4] < 0.005) ///deal with peptide very small M4 m/z and int.
                        int_M4 = 0;
                    else if (fLabeledIsotopes[4] < fLabeledIsotopes[3] && int_M3 / notFilterMass < 0.0001)
                        int_M4 = 0;
                    else if (int_M4 > fIsotopeLabelingErrRate * int_M3 * fLabeledIsotopes[4] / fLabeledIsotopes[3])
                    {
                        int_M4 = 0;
                        int_M4 = (int_M3 * fLabeledIsotopes[4] / fLabeledIsotopes[3]);
                    }
                }
                ratioError = false;
                if (Math.Abs(fLabeledIsotopes[5] / fLabeledIsotopes[0] - int_M5 / int_M0) < (fIsotopeLabelingErrRate - 1) * (fLabeledIsotopes[5] / fLabeledIsotopes[0]))
                    ratioError = true;
                if (!ratioError)
                {
                    if (fLabeledIsotopes[5] < 0.005)  ///deal with peptide very small M5 m/z and int.
                        int_M5 = 0;
                    else if (fLabeledIsotopes[5] < fLabeledIsotopes[4] && int_M4 / notFilterMass < 0.0001)
                        int_M5 = 0;
                    else if (int_M5 > fIsotopeLabelingErrRate * int_M4 * fLabeledIsotopes[5] / fLabeledIsotopes[4])
                    {
                        int_M5 = 0;
                        int_M5 = (int_M4 * fLabeledIsotopes[5] / fLabeledIsotopes[4]);
                    }
                }
                dIsotopes[1, 0] = int_M0;
                dIsotopes[1, 1] = int_M1;
                dIsotopes[1, 2] = int_M2;
                dIsotopes[1, 3] = int_M3;
                dIsotopes[1, 4] = int_M4;
                dIsotopes[1, 5] = int_M5;
                notFilterMass = int_M0 + int_M1 + int_M2 + int_M3 + int_M4 + int_M5;
            }
            else
            {       //when not labeled, we are not interested in the m/z beyond +3.

                // Without a nonzero expTime, M4 and M5 are forced to 0 whatever was measured.
                int_M4 = 0;
                int_M5 = 0;
                dIsotopes[1, 0] = int_M0;
                dIsotopes[1, 1] = int_M1;
                dIsotopes[1, 2] = int_M2;
                dIsotopes[1, 3] = int_M3;
                dIsotopes[1, 4] = int_M4;
                dIsotopes[1, 5] = int_M5;
                notFilterMass = int_M0 + int_M1 + int_M2 + int_M3 + int_M4 + int_M5;
            }


            // Prints each total as a fraction of the sum after adjustment. The unnormalized totals
            // are what gets stored.
            Console.Write(string.Format("Processed Isotopes = {0} {1} {2} {3} {4} {5}\n\n", int_M0 / notFilterMass, int_M1 / notFilterMass, int_M2 / notFilterMass, int_M3 / notFilterMass, int_M4 / notFilterMass, int_M5 / notFilterMass));
            // The peptide's previous dIsotopes array is replaced, not updated.
            peptide.dIsotopes = dIsotopes;
            return 0;
        }

        /// <summary>
        /// Same ratio checks and output as the other overload, but the sums come from a profile
        /// list instead of the chromatogram, so bQuantify flags are neither read nor cleared. A
        /// profile counts when its RetTime lies within [fStartTime, fEndTime], its M0 is nonzero
        /// and its preceding-peak intensity is at most half of M0. Example: M0 = 800 with a
        /// preceding peak of 400 counts, while 401 does not. fLabeledIsotopes needs at least six
        /// entries.
        /// </summary>
        private int integratepeak(PeptideHolder peptide, float fStartTime, float fEndTime, float[] fLabeledIsotopes, float expTime, List<IsotopeProfile> Elution_Profile)
        {
            //based on Level-fitting area
            int i;
            double int_M0 = 0, int_M1 = 0, int_M2 = 0, int_M3 = 0, int_M4 = 0, int_M5 = 0, notFilterMass;
            bool ratioError = false;
            double fIsotopeLabelingErrRate = 1.4f;
            // The value matches that in the Labeling Constants file.
            // The percentage difference between theoretical and observed ratios
            // must be less than this value (which current is passed as
            // a constant).

            if (fStartTime < 0 || fEndTime < 0)
            {
                return 0;
            }

            for (i = 0; i < Elution_Profile.Count; i++)
            {
                if ((Elution_Profile[i].RetTime >= fStartTime && Elution_Profile[i].RetTime <= fEndTime) && (Elution_Profile[i].Intensity_M0 != 0) && (Elution_Profile[i].Intensity_Preceeding_Peak / Elution_Profile[i].Intensity_M0) <= 0.5)     // look for within each spectra.
                {
                    int_M0 += Elution_Profile[i].Intensity_M0; int_M1 += Elution_Profile[i].Intensity_M1; int_M2 += Elution_Profile[i].Intensity_M2; int_M3 += Elution_Profile[i].Intensity_M3; int_M4 += Elution_Profile[i].Intensity_M4; int_M5 += Elution_Profile[i].Intensity_M5;
                }
            }
            // With expTime 0, M4 and M5 are zeroed before the total is formed. The small-abundance
            // tests here therefore use a total over M0 to M3 only, unlike the other overload.
            if (expTime == 0)
            {
                int_M4 = 0;
                int_M5 = 0;
            }
            notFilterMass = 0.01;
            notFilterMass = int_M0 + int_M1 + int_M2 + int_M3 + int_M4 + int_M5;
            if (notFilterMass < 0.00001)
                notFilterMass = 1;
            ratioError = false;

            // Same 40% test as the other overload: when the observed M3/M0 is within 40% of the
            // expected ratio, M3 is left as summed.
            if (Math.Abs(fLabeledIsotopes[3] / fLabeledIsotopes[0] - int_M3 / int_M0) < (fIsotopeLabelingErrRate - 1) * (fLabeledIsotopes[3] / fLabeledIsotopes[0]))
                ratioError = true;
            if (!ratioError)
            {
                if (fLabeledIsotopes[3] < 0.005)             ///deal with peptide very small M3 m/z and int.
                    int_M3 = 0;
                else if (fLabeledIsotopes[3] < fLabeledIsotopes[2] && int_M2 / notFilterMass < 0.0001)
                    int_M3 = 0;
                else if (int_M3 > fIsotopeLabelingErrRate * int_M2 * fLabeledIsotopes[3] / fLabeledIsotopes[2])
                {
                    int_M3 = 0;
                    int_M3 = (int_M2 * fLabeledIsotopes[3] / fLabeledIsotopes[2]);
                }
            }

            double[,] dIsotopes = new double[2, 6];
            // M4 and M5 are checked in turn, each tested against M0 and capped from the adjusted
            // isotope below it.
            if (expTime != 0)   //if labeled, look for M4 and M5.
            {
                ratioError = false;
                if (Math.Abs(fLabeledIsotopes[4] / fLabeledIsotopes[0] - int_M4 / int_M0) < (fIsotopeLabelingErrRate - 1) * (fLabeledIsotopes[4] / fLabeledIsotopes[0]))
                    ratioError = true;
                if (!ratioError)
                {
                    if (fLabeledIsotopes[4] < 0.005) ///deal with peptide very small M4 m/z and int.
                        int_M4 = 0;
                    else if (fLabeledIsotopes[4] < fLabeledIsotopes[3] && int_M3 / notFilterMass < 0.0001)
                        int_M4 = 0;
                    else if (int_M4 > fIsotopeLabelingErrRate * int_M3 * fLabeledIsotopes[4] / fLabeledIsotopes[3])
                    {
                        int_M4 = 0;
                        int_M4 = (int_M3 * fLabeledIsotopes[4] / fLabeledIsotopes[3]);
                    }
                }
                ratioError = false;
                if (Math.Abs(fLabeledIsotopes[5] / fLabeledIsotopes[0] - int_M5 / int_M0) < (fIsotopeLabelingErrRate - 1) * (fLabeledIsotopes[5] / fLabeledIsotopes[0]))
                    ratioError = true;
                if (!ratioError)
                {
                    if (fLabeledIsotopes[5] < 0.005)  ///deal with peptide very small M5 m/z and int.
                        int_M5 = 0;
                    else if (fLabeledIsotopes[5] < fLabeledIsotopes[4] && int_M4 / notFilterMass < 0.0001)
                        int_M5 = 0;
                    else if (int_M5 > fIsotopeLabelingErrRate * int_M4 * fLabeledIsotopes[5] / fLabeledIsotopes[4])
                    {
                        int_M5 = 0;
                        int_M5 = (int_M4 * fLabeledIsotopes[5] / fLabeledIsotopes[4]);
                    }
                }
                dIsotopes[1, 0] = int_M0;
                dIsotopes[1, 1] = int_M1;
                dIsotopes[1, 2] = int_M2;
                dIsotopes[1, 3] = int_M3;
                dIsotopes[1, 4] = int_M4;
                dIsotopes[1, 5] = int_M5;
                notFilterMass = int_M0 + int_M1 + int_M2 + int_M3 + int_M4 + int_M5;
            }
            else
            {       //when not labeled, we are not interested in the m/z beyond +3.

                int_M4 = 0;
                int_M5 = 0;
                dIsotopes[1, 0] = int_M0;
                dIsotopes[1, 1] = int_M1;
                dIsotopes[1, 2] = int_M2;
                dIsotopes[1, 3] = int_M3;
                dIsotopes[1, 4] = int_M4;
                dIsotopes[1, 5] = int_M5;
                notFilterMass = int_M0 + int_M1 + int_M2 + int_M3 + int_M4 + int_M5;
            }


            Console.Write(string.Format("Processed Isotopes = {0} {1} {2} {3} {4} {5}\n\n", int_M0 / notFilterMass, int_M1 / notFilterMass, int_M2 / notFilterMass, int_M3 / notFilterMass, int_M4 / notFilterMass, int_M5 / notFilterMass));
            // Replaces the peptide's dIsotopes with a new array whose row 0 is zeros.
            peptide.dIsotopes = dIsotopes;
            return 0;
        }
        /// <summary>
        /// Builds the theoretical six-isotope distribution for a given pxt and neh with
        /// MassIsotopomers, normalizes the experimental distribution to sum to 1, and returns the
        /// RMSE between the two. theoreticalIostopeProfile needs at least six entries.
        /// </summary>
        public double computeSpectralErrorFromPxt(double pxt, double neh, double[] theoreticalIostopeProfile, double[] current_Exp_isotope_distribution)
        {


            // Ten slots are allocated, but only the first six are filled and compared. fdKheavy
            // carries the first six theoretical values, and fUnlabel is read back after
            // CalculateMIDynamics as the computed distribution.
            float[] fdKheavy = new float[10];
            float[] fUnlabel = new float[10];
            fdKheavy[0] = (float)theoreticalIostopeProfile[0];
            fdKheavy[1] = (float)theoreticalIostopeProfile[1];
            fdKheavy[2] = (float)theoreticalIostopeProfile[2];
            fdKheavy[3] = (float)theoreticalIostopeProfile[3];
            fdKheavy[4] = (float)theoreticalIostopeProfile[4];
            fdKheavy[5] = (float)theoreticalIostopeProfile[5];
            new MassIsotopomers().CalculateMIDynamics(fdKheavy, fUnlabel, (float)pxt, (float)neh);
            double[] theoretical_isotope_distribution = { fUnlabel[0], fUnlabel[1], fUnlabel[2], fUnlabel[3], fUnlabel[4], fUnlabel[5] };
            // Normalizes into a new array, leaving the caller's array as it was. Example: {2, 1,
            // 1, 0, 0, 0} becomes {0.5, 0.25, 0.25, 0, 0, 0}. An all-zero input gives NaN entries.
            double total_current_Exp_isotope_distribution = current_Exp_isotope_distribution.Sum();
            current_Exp_isotope_distribution = (from x in current_Exp_isotope_distribution
                                                select x / total_current_Exp_isotope_distribution).ToArray();



            // The RMSE is taken over six values on each side; pxt and neh affect it only through
            // the computed distribution.
            return BasicFunctions.getRMSE(current_Exp_isotope_distribution.ToList(), theoretical_isotope_distribution.ToList());
        }
        /// <summary>
        /// Chooses the one scan of the peptide's elution profile that best agrees with the same
        /// peptide in the experiment at experimentIndex + 1, and copies both peptides' intensities
        /// from that scan into row 1 of their dIsotopes. Each scan's score is the smallest spectral
        /// error among up to four pxt estimates lying in [0, bwe], plus the relative misfit of its
        /// M1/M0 and M2/M0 to theory. Any exception in the body is caught and printed with the
        /// peptide's identity and stack trace.
        /// </summary>
        public void minizeI0I1Ratio4(List<IsotopeProfile> Elution_Profile, PeptideHolder peptide, float expTime, int experimentIndex, ExperimentCollection allExperiments, double neh, double bwe)
        {


            try
            {

                // A peptide without a protein accession is left unchanged.
                if (peptide.Protein == null) { return; }
                List<double> scan_errors = new List<double>();

                // The counterpart must share protein accession, sequence and charge, and its mass
                // from BasicFunctions.getPeptideMass must be within 5 ppm. The first match is
                // taken.
                PeptideHolder peptide_unlabeled = (from q in (from qq in allExperiments.ExperimentsList[experimentIndex + 1].ProteinsList
                                                              where qq.accession == peptide.Protein
                                                              select qq).FirstOrDefault().Peptides
                                                   where q.Peptide == peptide.Peptide & q.nCharge == peptide.nCharge & (BasicFunctions.getMassDiffInPPM(BasicFunctions.getPeptideMass(peptide, true), BasicFunctions.getPeptideMass(q, true)) < 5)
                                                   select q).FirstOrDefault();
                if (peptide_unlabeled == null) { return; }
                // getIsotopeProfiles clears every bQuantify flag and flags the counterpart's
                // scans, so any flags set earlier for this peptide are gone after this call.
                var isotopeProfiles_unlable = getIsotopeProfiles(peptide_unlabeled);


                // Despite its name, the loop variable holds this peptide's profile, and
                // temp_point_unlabled holds the counterpart's profile from the same scan number.
                foreach (var profile_unlabled in Elution_Profile)
                {
                    IsotopeProfile temp_point_unlabled = (from x in isotopeProfiles_unlable
                                                          where x.ScanNumber == profile_unlabled.ScanNumber
                                                          select x).FirstOrDefault();

                    // A scan missing from the counterpart, or with zero total intensity on either
                    // side, scores positive infinity, so it is chosen only when every scan scores
                    // the same.
                    if (temp_point_unlabled == null)
                    {
                        scan_errors.Add(Double.PositiveInfinity);
                        continue;
                    }
                    float total_profile_unlabeled = profile_unlabled.Intensity_M0 + profile_unlabled.Intensity_M1 + profile_unlabled.Intensity_M2 + profile_unlabled.Intensity_M3 + profile_unlabled.Intensity_M4 + profile_unlabled.Intensity_M5;
                    float total_profile_labeled = temp_point_unlabled.Intensity_M0 + temp_point_unlabled.Intensity_M1 + temp_point_unlabled.Intensity_M2 + temp_point_unlabled.Intensity_M3 + temp_point_unlabled.Intensity_M4 + temp_point_unlabled.Intensity_M5;
                    if (total_profile_labeled == 0 || total_profile_unlabeled == 0)
                    {
                        scan_errors.Add(Double.PositiveInfinity);
                        continue;
                    }
                    // Four pxt estimates from RateConstantQuantification, each given ratios taken
                    // from both profiles: the M0 share of the total, M1/M0, M2/M0 and M2/M1. The
                    // last two also receive bwe and the theoretical M1/M0.
                    double pxt_from_tip = RateConstantQuantification.numericalSolutionForPxtFromCompeleteProfile(neh, profile_unlabled.Intensity_M0 / total_profile_unlabeled, temp_point_unlabled.Intensity_M0 / total_profile_labeled);
                    double pxt_from_m1_to_m0 = RateConstantQuantification.numericalSollutionForPxtFromA1A0(neh, profile_unlabled.Intensity_M1 / profile_unlabled.Intensity_M0, temp_point_unlabled.Intensity_M1 / temp_point_unlabled.Intensity_M0);
                    double pxt_m2_to_m0 = RateConstantQuantification.numericalSolutionForPxtFromA2A0(neh, bwe, peptide.fTheoreticIsotopes[1] / peptide.fTheoreticIsotopes[0], profile_unlabled.Intensity_M1 / profile_unlabled.Intensity_M0, profile_unlabled.Intensity_M2 / profile_unlabled.Intensity_M0, temp_point_unlabled.Intensity_M2 / temp_point_unlabled.Intensity_M0);
                    double pxt_m2_to_m1 = RateConstantQuantification.numericalSolutionForPxtFromA2A1(neh, bwe, peptide.fTheoreticIsotopes[1] / peptide.fTheoreticIsotopes[0], temp_point_unlabled.Intensity_M2 / temp_point_unlabled.Intensity_M1, profile_unlabled.Intensity_M2 / profile_unlabled.Intensity_M1);
                    List<double> spec_error_from_each_pxt = new List<double>();

                    // Only estimates within [0, bwe] are scored, each by comparing the
                    // counterpart's six intensities with the distribution computed for that pxt.
                    // If none qualifies, the list stays empty and Min below throws, which ends the
                    // method through the catch.
                    if (pxt_from_tip >= 0 & pxt_from_tip <= bwe)
                    {
                        spec_error_from_each_pxt.Add(computeSpectralErrorFromPxt(pxt_from_tip, neh, peptide.fTheoreticIsotopes.Select(x => (double)x).ToArray(),
                            new double[6] { temp_point_unlabled.Intensity_M0, temp_point_unlabled.Intensity_M1, temp_point_unlabled.Intensity_M2, temp_point_unlabled.Intensity_M3, temp_point_unlabled.Intensity_M4, temp_point_unlabled.Intensity_M5 }));
                    }

                    if (pxt_from_m1_to_m0 >= 0 & pxt_from_m1_to_m0 <= bwe)
                    {

                        spec_error_from_each_pxt.Add(computeSpectralErrorFromPxt(pxt_from_m1_to_m0, neh, peptide.fTheoreticIsotopes.Select(x => (double)x).ToArray(),
                            new double[6] { temp_point_unlabled.Intensity_M0, temp_point_unlabled.Intensity_M1, temp_point_unlabled.Intensity_M2, temp_point_unlabled.Intensity_M3, temp_point_unlabled.Intensity_M4, temp_point_unlabled.Intensity_M5 }));
                    }
                    if (pxt_m2_to_m0 >= 0 & pxt_m2_to_m0 <= bwe)
                        spec_error_from_each_pxt.Add(computeSpectralErrorFromPxt(pxt_m2_to_m0, neh, peptide.fTheoreticIsotopes.Select(x => (double)x).ToArray(),
                            new double[6] { temp_point_unlabled.Intensity_M0, temp_point_unlabled.Intensity_M1, temp_point_unlabled.Intensity_M2, temp_point_unlabled.Intensity_M3, temp_point_unlabled.Intensity_M4, temp_point_unlabled.Intensity_M5 }));

                    if (pxt_m2_to_m1 >= 0 & pxt_m2_to_m1 <= bwe)
                    {
                        spec_error_from_each_pxt.Add(computeSpectralErrorFromPxt(pxt_m2_to_m1, neh, peptide.fTheoreticIsotopes.Select(x => (double)x).ToArray(),
                            new double[6] { temp_point_unlabled.Intensity_M0, temp_point_unlabled.Intensity_M1, temp_point_unlabled.Intensity_M2, temp_point_unlabled.Intensity_M3, temp_point_unlabled.Intensity_M4, temp_point_unlabled.Intensity_M5 }));

                    }
                    // Relative misfit of this peptide's observed M1/M0 and M2/M0 to the
                    // theoretical ratios, each divided by the observed ratio. Example: theory 0.50
                    // against observed 0.55 gives 0.05 / 0.55 ≈ 0.091, and theory 0.20 against
                    // observed 0.21 gives ≈ 0.048, for a sum of ≈ 0.139.
                    var error_I2I1 = Math.Abs(peptide.fTheoreticIsotopes[1] / peptide.fTheoreticIsotopes[0] - profile_unlabled.Intensity_M1 / profile_unlabled.Intensity_M0) / (profile_unlabled.Intensity_M1 / profile_unlabled.Intensity_M0);
                    error_I2I1 += Math.Abs(peptide.fTheoreticIsotopes[2] / peptide.fTheoreticIsotopes[0] - profile_unlabled.Intensity_M2 / profile_unlabled.Intensity_M0) / (profile_unlabled.Intensity_M2 / profile_unlabled.Intensity_M0);
                    scan_errors.Add(spec_error_from_each_pxt.Min() + error_I2I1);
                }
                // IndexOf returns the first position of the minimum, so ties go to the earliest
                // scan in the profile list. An empty Elution_Profile makes Min throw into the
                // catch.
                int min_error_index = scan_errors.IndexOf(scan_errors.Min());
                var peptide_matched = (from q in isotopeProfiles_unlable
                                       where q.ScanNumber == Elution_Profile[min_error_index].ScanNumber
                                       select q).FirstOrDefault();
                // Stops without writing anything when the chosen scan's combined M1/M0 and M2/M0
                // misfit exceeds 0.2. The 0.139 of the example above passes.
                if (Math.Abs(peptide.fTheoreticIsotopes[1] / peptide.fTheoreticIsotopes[0] - Elution_Profile[min_error_index].Intensity_M1 / Elution_Profile[min_error_index].Intensity_M0) / (Elution_Profile[min_error_index].Intensity_M1 / Elution_Profile[min_error_index].Intensity_M0) +
                Math.Abs(peptide.fTheoreticIsotopes[2] / peptide.fTheoreticIsotopes[0] - Elution_Profile[min_error_index].Intensity_M2 / Elution_Profile[min_error_index].Intensity_M0) / (Elution_Profile[min_error_index].Intensity_M2 / Elution_Profile[min_error_index].Intensity_M0) > 0.2)
                {
                    return;
                }

                // On success, prints one comma-separated line prefixed "->" with identity, scan,
                // times, masses, ratios and best score, then overwrites row 1 of both dIsotopes
                // arrays in place. Both arrays must already be at least 2 × 6, as integratepeak
                // leaves them.
                if (peptide_matched != null)
                {
                    Console.WriteLine(string.Format("->{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11}",
                        peptide.Protein, peptide.Peptide, peptide.nCharge,
                        Elution_Profile[min_error_index].ScanNumber, expTime, peptide.SpecMass, peptide.fTheoreticIsotopes[0] / peptide.fTheoreticIsotopes[1],
                        Elution_Profile[min_error_index].Intensity_M0 / Elution_Profile[min_error_index].Intensity_M1, scan_errors.Min(), allExperiments.ExperimentsList[experimentIndex + 1].fExperimentTime, peptide_unlabeled.SpecMass,
                        peptide_matched.Intensity_M0 / peptide_matched.Intensity_M1)
                        );
                    peptide.dIsotopes[1, 0] = Elution_Profile[min_error_index].Intensity_M0;
                    peptide.dIsotopes[1, 1] = Elution_Profile[min_error_index].Intensity_M1;
                    peptide.dIsotopes[1, 2] = Elution_Profile[min_error_index].Intensity_M2;
                    peptide.dIsotopes[1, 3] = Elution_Profile[min_error_index].Intensity_M3;
                    peptide.dIsotopes[1, 4] = Elution_Profile[min_error_index].Intensity_M4;
                    peptide.dIsotopes[1, 5] = Elution_Profile[min_error_index].Intensity_M5;
                    peptide_unlabeled.dIsotopes[1, 0] = peptide_matched.Intensity_M0;
                    peptide_unlabeled.dIsotopes[1, 1] = peptide_matched.Intensity_M1;
                    peptide_unlabeled.dIsotopes[1, 2] = peptide_matched.Intensity_M2;
                    peptide_unlabeled.dIsotopes[1, 3] = peptide_matched.Intensity_M3;
                    peptide_unlabeled.dIsotopes[1, 4] = peptide_matched.Intensity_M4;
                    peptide_unlabeled.dIsotopes[1, 5] = peptide_matched.Intensity_M5;
                }
                else
                {
                    // When the counterpart has no profile for the chosen scan, only a "Failed->"
                    // line is printed and neither peptide changes.
                    Console.WriteLine(string.Format("Failed->{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                                            peptide.Protein, peptide.Peptide, peptide.nCharge,
                                            Elution_Profile[min_error_index].ScanNumber, expTime, peptide.SpecMass, peptide.fTheoreticIsotopes[0] / peptide.fTheoreticIsotopes[1],
                                            Elution_Profile[min_error_index].Intensity_M0 / Elution_Profile[min_error_index].Intensity_M1, scan_errors.Min())
                                            );
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("Failed->{0},{1},{2}", peptide.Protein, peptide.Peptide, peptide.nCharge) + ex.StackTrace);
            }
            return;

        }

        /// <summary>
        /// Variant of minizeI0I1Ratio4 that scores each scan by its best spectral error alone, with
        /// no M1/M0 and M2/M0 misfit term and no 0.2 gate. It writes the results only when the
        /// counterpart's dIonscore is positive.
        /// </summary>
        public void minizeI0I1Ratio2(List<IsotopeProfile> Elution_Profile, PeptideHolder peptide, float expTime, int experimentIndex, ExperimentCollection allExperiments, double neh, double bwe)
        {


            try
            {

                if (peptide.Protein == null) { return; }
                List<double> scan_errors = new List<double>();

                PeptideHolder peptide_unlabeled = (from q in (from qq in allExperiments.ExperimentsList[experimentIndex + 1].ProteinsList
                                                              where qq.accession == peptide.Protein
                                                              select qq).FirstOrDefault().Peptides
                                                   where q.Peptide == peptide.Peptide & q.nCharge == peptide.nCharge & (BasicFunctions.getMassDiffInPPM(BasicFunctions.getPeptideMass(peptide, true), BasicFunctions.getPeptideMass(q, true)) < 5)
                                                   select q).FirstOrDefault();
                // As in minizeI0I1Ratio4, this search resets every bQuantify flag to those of the
                // counterpart.
                var isotopeProfiles_unlable = getIsotopeProfiles(peptide_unlabeled);

                foreach (var profile_unlabled in Elution_Profile)
                {
                    IsotopeProfile temp_point_unlabled = (from x in isotopeProfiles_unlable
                                                          where x.ScanNumber == profile_unlabled.ScanNumber
                                                          select x).FirstOrDefault();


                    if (temp_point_unlabled == null)
                    {
                        scan_errors.Add(Double.PositiveInfinity);
                        continue;
                    }

                    //different metrics, zero because they can be not available
                    float total_profile_unlabeled = profile_unlabled.Intensity_M0 + profile_unlabled.Intensity_M1 + profile_unlabled.Intensity_M2 + profile_unlabled.Intensity_M3 + profile_unlabled.Intensity_M4 + profile_unlabled.Intensity_M5;
                    float total_profile_labeled = temp_point_unlabled.Intensity_M0 + temp_point_unlabled.Intensity_M1 + temp_point_unlabled.Intensity_M2 + temp_point_unlabled.Intensity_M3 + temp_point_unlabled.Intensity_M4 + temp_point_unlabled.Intensity_M5;
                    if (total_profile_labeled == 0 || total_profile_unlabeled == 0)
                    {
                        scan_errors.Add(Double.PositiveInfinity);
                        continue;
                    }
                    double pxt_from_tip = RateConstantQuantification.numericalSolutionForPxtFromCompeleteProfile(neh, profile_unlabled.Intensity_M0 / total_profile_unlabeled, temp_point_unlabled.Intensity_M0 / total_profile_labeled);
                    double pxt_from_m1_to_m0 = RateConstantQuantification.numericalSollutionForPxtFromA1A0(neh, profile_unlabled.Intensity_M1 / profile_unlabled.Intensity_M0, temp_point_unlabled.Intensity_M1 / temp_point_unlabled.Intensity_M0);
                    double pxt_m2_to_m0 = RateConstantQuantification.numericalSolutionForPxtFromA2A0(neh, bwe, peptide.fTheoreticIsotopes[1] / peptide.fTheoreticIsotopes[0], profile_unlabled.Intensity_M1 / profile_unlabled.Intensity_M0, profile_unlabled.Intensity_M2 / profile_unlabled.Intensity_M0, temp_point_unlabled.Intensity_M2 / temp_point_unlabled.Intensity_M0);
                    double pxt_m2_to_m1 = RateConstantQuantification.numericalSolutionForPxtFromA2A1(neh, bwe, peptide.fTheoreticIsotopes[1] / peptide.fTheoreticIsotopes[0], temp_point_unlabled.Intensity_M2 / temp_point_unlabled.Intensity_M1, profile_unlabled.Intensity_M2 / profile_unlabled.Intensity_M1);
                    List<double> spec_error_from_each_pxt = new List<double>();

                    if (pxt_from_tip >= 0 & pxt_from_tip <= bwe)
                    {
                        spec_error_from_each_pxt.Add(computeSpectralErrorFromPxt(pxt_from_tip, neh, peptide.fTheoreticIsotopes.Select(x => (double)x).ToArray(),
                            new double[6] { temp_point_unlabled.Intensity_M0, temp_point_unlabled.Intensity_M1, temp_point_unlabled.Intensity_M2, temp_point_unlabled.Intensity_M3, temp_point_unlabled.Intensity_M4, temp_point_unlabled.Intensity_M5 }));
                    }

                    if (pxt_from_m1_to_m0 >= 0 & pxt_from_m1_to_m0 <= bwe)
                    {

                        spec_error_from_each_pxt.Add(computeSpectralErrorFromPxt(pxt_from_m1_to_m0, neh, peptide.fTheoreticIsotopes.Select(x => (double)x).ToArray(),
                            new double[6] { temp_point_unlabled.Intensity_M0, temp_point_unlabled.Intensity_M1, temp_point_unlabled.Intensity_M2, temp_point_unlabled.Intensity_M3, temp_point_unlabled.Intensity_M4, temp_point_unlabled.Intensity_M5 }));
                    }
                    if (pxt_m2_to_m0 >= 0 & pxt_m2_to_m0 <= bwe)
                        spec_error_from_each_pxt.Add(computeSpectralErrorFromPxt(pxt_m2_to_m0, neh, peptide.fTheoreticIsotopes.Select(x => (double)x).ToArray(),
                            new double[6] { temp_point_unlabled.Intensity_M0, temp_point_unlabled.Intensity_M1, temp_point_unlabled.Intensity_M2, temp_point_unlabled.Intensity_M3, temp_point_unlabled.Intensity_M4, temp_point_unlabled.Intensity_M5 }));

                    if (pxt_m2_to_m1 >= 0 & pxt_m2_to_m1 <= bwe)
                    {
                        spec_error_from_each_pxt.Add(computeSpectralErrorFromPxt(pxt_m2_to_m1, neh, peptide.fTheoreticIsotopes.Select(x => (double)x).ToArray(),
                            new double[6] { temp_point_unlabled.Intensity_M0, temp_point_unlabled.Intensity_M1, temp_point_unlabled.Intensity_M2, temp_point_unlabled.Intensity_M3, temp_point_unlabled.Intensity_M4, temp_point_unlabled.Intensity_M5 }));

                    }
                    // The score is the smallest spectral error among the in-range pxt estimates;
                    // Min on an empty list throws into the catch.
                    scan_errors.Add(spec_error_from_each_pxt.Min());

                }
                // Ties go to the earliest scan, and a profile list in which every scan scored
                // infinity yields index 0.
                int min_error_index = scan_errors.IndexOf(scan_errors.Min());
                var peptide_matched = (from q in isotopeProfiles_unlable
                                       where q.ScanNumber == Elution_Profile[min_error_index].ScanNumber
                                       select q).FirstOrDefault();
                // Writes happen only when a matched scan exists and the counterpart has a positive
                // dIonscore; otherwise a "Failed->" line is printed and nothing changes.
                if (peptide_matched != null && peptide_unlabeled.dIonscore > 0)
                {
                    Console.WriteLine(string.Format("->{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11}",
                        peptide.Protein, peptide.Peptide, peptide.nCharge,
                        Elution_Profile[min_error_index].ScanNumber, expTime, peptide.SpecMass, peptide.fTheoreticIsotopes[0] / peptide.fTheoreticIsotopes[1],
                        Elution_Profile[min_error_index].Intensity_M0 / Elution_Profile[min_error_index].Intensity_M1, scan_errors.Min(), allExperiments.ExperimentsList[experimentIndex + 1].fExperimentTime, peptide_unlabeled.SpecMass,
                        peptide_matched.Intensity_M0 / peptide_matched.Intensity_M1)
                        );
                    peptide.dIsotopes[1, 0] = Elution_Profile[min_error_index].Intensity_M0;
                    peptide.dIsotopes[1, 1] = Elution_Profile[min_error_index].Intensity_M1;
                    peptide.dIsotopes[1, 2] = Elution_Profile[min_error_index].Intensity_M2;
                    peptide.dIsotopes[1, 3] = Elution_Profile[min_error_index].Intensity_M3;
                    peptide.dIsotopes[1, 4] = Elution_Profile[min_error_index].Intensity_M4;
                    peptide.dIsotopes[1, 5] = Elution_Profile[min_error_index].Intensity_M5;
                    peptide_unlabeled.dIsotopes[1, 0] = peptide_matched.Intensity_M0;
                    peptide_unlabeled.dIsotopes[1, 1] = peptide_matched.Intensity_M1;
                    peptide_unlabeled.dIsotopes[1, 2] = peptide_matched.Intensity_M2;
                    peptide_unlabeled.dIsotopes[1, 3] = peptide_matched.Intensity_M3;
                    peptide_unlabeled.dIsotopes[1, 4] = peptide_matched.Intensity_M4;
                    peptide_unlabeled.dIsotopes[1, 5] = peptide_matched.Intensity_M5;
                }
                else
                {
                    Console.WriteLine(string.Format("Failed->{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                                            peptide.Protein, peptide.Peptide, peptide.nCharge,
                                            Elution_Profile[min_error_index].ScanNumber, expTime, peptide.SpecMass, peptide.fTheoreticIsotopes[0] / peptide.fTheoreticIsotopes[1],
                                            Elution_Profile[min_error_index].Intensity_M0 / Elution_Profile[min_error_index].Intensity_M1, scan_errors.Min())
                                            );
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("Failed->{0},{1},{2}", peptide.Protein, peptide.Peptide, peptide.nCharge) + ex.StackTrace);
            }

            return;

        }
        /// <summary>
        /// Chooses the scan whose observed M0/M1 is closest, in absolute terms, to the theoretical
        /// M0/M1. It then copies that scan's intensities, and the counterpart's from the same scan,
        /// into row 1 of both peptides' dIsotopes when the counterpart has a positive dIonscore.
        /// Example: theory 2.0 with scans at 1.8, 2.1 and 2.5 picks the second (error 0.1).
        /// </summary>
        public void minizeI0I1Ratio(List<IsotopeProfile> Elution_Profile, PeptideHolder peptide, float expTime, int experimentIndex, ExperimentCollection allExperiments)
        {


            try
            {
                List<double> scan_errors = new List<double>();

                foreach (var profile_unlabled in Elution_Profile)
                {
                    scan_errors.Add(Math.Abs(peptide.fTheoreticIsotopes[0] / peptide.fTheoreticIsotopes[1] - profile_unlabled.Intensity_M0 / profile_unlabled.Intensity_M1));
                }

                // Ties go to the earliest scan. The scan is chosen before the protein check, so an
                // empty Elution_Profile reaches the catch through Min.
                int min_error_index = scan_errors.IndexOf(scan_errors.Min());
                if (peptide.Protein == null) { return; }
                var protein_matched = (from q in allExperiments.ExperimentsList[experimentIndex + 1].ProteinsList
                                       where q.accession == peptide.Protein
                                       select q).FirstOrDefault();
                var peptide_unlabeled = (from q in protein_matched.Peptides
                                         where q.Peptide == peptide.Peptide & q.nCharge == peptide.nCharge & BasicFunctions.getMassDiffInPPM(BasicFunctions.getPeptideMass(peptide, true), BasicFunctions.getPeptideMass(q, true)) < 5
                                         select q).FirstOrDefault();

                // The profile search for the counterpart resets every bQuantify flag, as in the
                // other variants.
                var profile_matched = (from q in getIsotopeProfiles(peptide_unlabeled)
                                       where q.ScanNumber == Elution_Profile[min_error_index].ScanNumber
                                       select q).FirstOrDefault();
                if (profile_matched != null && peptide_unlabeled.dIonscore > 0)
                {
                    Console.WriteLine(string.Format("->{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11}",
                        peptide.Protein, peptide.Peptide, peptide.nCharge,
                        Elution_Profile[min_error_index].ScanNumber, expTime, peptide.SpecMass, peptide.fTheoreticIsotopes[0] / peptide.fTheoreticIsotopes[1],
                        Elution_Profile[min_error_index].Intensity_M0 / Elution_Profile[min_error_index].Intensity_M1, scan_errors.Min(), allExperiments.ExperimentsList[experimentIndex + 1].fExperimentTime, peptide_unlabeled.SpecMass,
                        profile_matched.Intensity_M0 / profile_matched.Intensity_M1)
                        );
                    peptide.dIsotopes[1, 0] = Elution_Profile[min_error_index].Intensity_M0;
                    peptide.dIsotopes[1, 1] = Elution_Profile[min_error_index].Intensity_M1;
                    peptide.dIsotopes[1, 2] = Elution_Profile[min_error_index].Intensity_M2;
                    peptide.dIsotopes[1, 3] = Elution_Profile[min_error_index].Intensity_M3;
                    peptide.dIsotopes[1, 4] = Elution_Profile[min_error_index].Intensity_M4;
                    peptide.dIsotopes[1, 5] = Elution_Profile[min_error_index].Intensity_M5;
                    peptide_unlabeled.dIsotopes[1, 0] = profile_matched.Intensity_M0;
                    peptide_unlabeled.dIsotopes[1, 1] = profile_matched.Intensity_M1;
                    peptide_unlabeled.dIsotopes[1, 2] = profile_matched.Intensity_M2;
                    peptide_unlabeled.dIsotopes[1, 3] = profile_matched.Intensity_M3;
                    peptide_unlabeled.dIsotopes[1, 4] = profile_matched.Intensity_M4;
                    peptide_unlabeled.dIsotopes[1, 5] = profile_matched.Intensity_M5;
                }
                else
                {
                    Console.WriteLine(string.Format("Failed->{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                                            peptide.Protein, peptide.Peptide, peptide.nCharge,
                                            Elution_Profile[min_error_index].ScanNumber, expTime, peptide.SpecMass, peptide.fTheoreticIsotopes[0] / peptide.fTheoreticIsotopes[1],
                                            Elution_Profile[min_error_index].Intensity_M0 / Elution_Profile[min_error_index].Intensity_M1, scan_errors.Min())
                                            );
                }


            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("Failed->{0},{1},{2}", peptide.Protein, peptide.Peptide, peptide.nCharge) + ex.StackTrace);
            }

            return;

        }
        /// <summary>
        /// Same flow as minizeI0I1Ratio, but only for peptides with a nonzero dIonscore. Each scan
        /// is scored by the summed relative misfit of M1/M0 and M2/M0 to theory, and every score is
        /// printed to the console between the start and End markers.
        /// </summary>
        public void minizeI0I1Ratio3(List<IsotopeProfile> Elution_Profile, PeptideHolder peptide, float expTime, int experimentIndex, ExperimentCollection allExperiments)
        {

            if (peptide.dIonscore == 0)
                return;
            try
            {
                List<double> scan_errors = new List<double>();

                Console.WriteLine("start-->");


                Console.Write("***");
                foreach (var profile_unlabled in Elution_Profile)
                {
                    float error_1II0 = Math.Abs(peptide.fTheoreticIsotopes[1] / peptide.fTheoreticIsotopes[0] - profile_unlabled.Intensity_M1 / profile_unlabled.Intensity_M0) / (profile_unlabled.Intensity_M1 / profile_unlabled.Intensity_M0);
                    error_1II0 += Math.Abs(peptide.fTheoreticIsotopes[2] / peptide.fTheoreticIsotopes[0] - profile_unlabled.Intensity_M2 / profile_unlabled.Intensity_M0) / (profile_unlabled.Intensity_M2 / profile_unlabled.Intensity_M0);
                    Console.Write(error_1II0.ToString() + ",");
                    scan_errors.Add(error_1II0);
                }
                Console.WriteLine("End-->");
                // The first scan with the lowest misfit is chosen; a zero M1 or M2 makes that
                // scan's score non-finite.
                int min_error_index = scan_errors.IndexOf(scan_errors.Min());
                if (peptide.Protein == null) { return; }
                var protein_matched = (from q in allExperiments.ExperimentsList[experimentIndex + 1].ProteinsList
                                       where q.accession == peptide.Protein
                                       select q).FirstOrDefault();
                var peptide_unlabeled = (from q in protein_matched.Peptides
                                         where q.Peptide == peptide.Peptide & q.nCharge == peptide.nCharge & BasicFunctions.getMassDiffInPPM(BasicFunctions.getPeptideMass(peptide, true), BasicFunctions.getPeptideMass(q, true)) < 5
                                         select q).FirstOrDefault();

                // As in the other variants, this search resets every bQuantify flag to the
                // counterpart's accepted scans.
                var profile_matched = (from q in getIsotopeProfiles(peptide_unlabeled)
                                       where q.ScanNumber == Elution_Profile[min_error_index].ScanNumber
                                       select q).FirstOrDefault();
                if (profile_matched != null && peptide_unlabeled.dIonscore > 0)
                {
                    Console.WriteLine(string.Format("->{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11}",
                        peptide.Protein, peptide.Peptide, peptide.nCharge,
                        Elution_Profile[min_error_index].ScanNumber, expTime, peptide.SpecMass, peptide.fTheoreticIsotopes[0] / peptide.fTheoreticIsotopes[1],
                        Elution_Profile[min_error_index].Intensity_M0 / Elution_Profile[min_error_index].Intensity_M1, scan_errors.Min(), allExperiments.ExperimentsList[experimentIndex + 1].fExperimentTime, peptide_unlabeled.SpecMass,
                        profile_matched.Intensity_M0 / profile_matched.Intensity_M1)
                        );
                    peptide.dIsotopes[1, 0] = Elution_Profile[min_error_index].Intensity_M0;
                    peptide.dIsotopes[1, 1] = Elution_Profile[min_error_index].Intensity_M1;
                    peptide.dIsotopes[1, 2] = Elution_Profile[min_error_index].Intensity_M2;
                    peptide.dIsotopes[1, 3] = Elution_Profile[min_error_index].Intensity_M3;
                    peptide.dIsotopes[1, 4] = Elution_Profile[min_error_index].Intensity_M4;
                    peptide.dIsotopes[1, 5] = Elution_Profile[min_error_index].Intensity_M5;
                    peptide_unlabeled.dIsotopes[1, 0] = profile_matched.Intensity_M0;
                    peptide_unlabeled.dIsotopes[1, 1] = profile_matched.Intensity_M1;
                    peptide_unlabeled.dIsotopes[1, 2] = profile_matched.Intensity_M2;
                    peptide_unlabeled.dIsotopes[1, 3] = profile_matched.Intensity_M3;
                    peptide_unlabeled.dIsotopes[1, 4] = profile_matched.Intensity_M4;
                    peptide_unlabeled.dIsotopes[1, 5] = profile_matched.Intensity_M5;
                }
                else
                {
                    Console.WriteLine(string.Format("Failed->{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                                            peptide.Protein, peptide.Peptide, peptide.nCharge,
                                            Elution_Profile[min_error_index].ScanNumber, expTime, peptide.SpecMass, peptide.fTheoreticIsotopes[0] / peptide.fTheoreticIsotopes[1],
                                            Elution_Profile[min_error_index].Intensity_M0 / Elution_Profile[min_error_index].Intensity_M1, scan_errors.Min())
                                            );
                }


            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("Failed->{0},{1},{2}", peptide.Protein, peptide.Peptide, peptide.nCharge) + ex.StackTrace);
            }

            return;

        }
        /// <summary>
        /// Quantifies a peptide only for expTime 0, using the shape-filtered search. It finds the
        /// apex and elution bounds, stores the bounds on the peptide at 60 times the RetTime scale,
        /// keeps the profiles inside them and integrates those with the list-based integratepeak.
        /// Integration runs only when a passed counterpart exists in the experiment at
        /// experimentIndex + 1 and its filtered profiles share at least one scan with the kept
        /// ones.
        /// </summary>
        public void getQuantification(PeptideHolder peptide, float[] fLabeledIsotopes, float expTime, int experimentIndex, ExperimentCollection allExperiments, double neh, double bwe)
        {
            if (expTime != 0) { return; }
            // The experiment's own fExperimentTime is passed as expTime, so the shape filter
            // applies only when that time is 0.
            var unlabled_isotopeProfiles = getIsotopeProfiles_withFilter(peptide, allExperiments.ExperimentsList[experimentIndex].fExperimentTime);

            if (unlabled_isotopeProfiles.Count == 0) { return; }
            int iMaxPeakIndex = getTheMostAbundantPeak(unlabled_isotopeProfiles);
            var elution_Start_End = getStartAndElutionTime(unlabled_isotopeProfiles, iMaxPeakIndex);
            // The elution bounds are written to the peptide before any of the early returns below,
            // so they change even when no integration follows.
            peptide.fStartElution = elution_Start_End[0] * 60.0f;
            peptide.fEndElution = elution_Start_End[1] * 60.0f;
            Console.WriteLine(string.Format("Quantification For {0}, charge {1}, Start_Elu {2}, End_Elu {3}, Scan_no. {4}, IonScore {5}", peptide.Peptide,
                peptide.nCharge, elution_Start_End[0], elution_Start_End[1], peptide.nScan, peptide.dIonscore));



            // Keeps only profiles inside the derived bounds, inclusive at both ends.
            unlabled_isotopeProfiles = (from x in unlabled_isotopeProfiles
                                        where x.RetTime >= elution_Start_End[0] & x.RetTime <= elution_Start_End[1]
                                        select x).ToList();


            //find the right protein
            var proteinSet = (from qq in allExperiments.ExperimentsList[experimentIndex + 1].ProteinsList
                              where qq.accession == peptide.Protein
                              select qq).FirstOrDefault();
            if (proteinSet == null) { return; }
            // The counterpart must have bPeptidePassed set, in addition to matching accession,
            // sequence, charge and mass within 5 ppm.
            var peptideMatch = (from x in proteinSet.Peptides
                                where x.Peptide == peptide.Peptide && x.nCharge == peptide.nCharge && x.bPeptidePassed == true && BasicFunctions.getMassDiffInPPM(BasicFunctions.getPeptideMass(peptide, true), BasicFunctions.getPeptideMass(x, true)) < 5
                                select x).FirstOrDefault();
            if (peptideMatch == null) { return; }
            // The counterpart's search uses the next experiment's time as expTime, and only
            // profiles whose scan numbers appear among the kept ones remain. This list serves only
            // to decide whether integration runs.
            var isotopeProfiles_unlabled = (from q in getIsotopeProfiles_withFilter(peptideMatch, allExperiments.ExperimentsList[experimentIndex + 1].fExperimentTime)
                                            where (from x in unlabled_isotopeProfiles
                                                   select x.ScanNumber).ToList().Contains(q.ScanNumber)
                                            select q).ToList();

            if (isotopeProfiles_unlabled.Count == 0 || unlabled_isotopeProfiles.Count() == 0) { return; }

            Console.WriteLine("*/*/*/*/*/*/**");
            // Integrates this peptide's kept profiles only; the counterpart's intensities are not
            // summed here.
            this.integratepeak(peptide, elution_Start_End[0], elution_Start_End[1], fLabeledIsotopes, expTime, unlabled_isotopeProfiles);



            // w[0] becomes the largest M0 among the kept profiles. The list is non-empty here
            // because of the check above.
            peptide.w[0] = unlabled_isotopeProfiles.Select(x => x.Intensity_M0).Max();

        }

        /// <summary>
        /// Unfiltered route for expTime 0. getIsotopeProfiles flags the accepted scans,
        /// integratepeak sums the flagged scans inside the elution bounds straight from the
        /// chromatogram, and minizeI0I1Ratio4 may then replace row 1 of dIsotopes with a single
        /// best scan. The order matters, because minizeI0I1Ratio4 runs a new profile search for the
        /// counterpart that resets every flag.
        /// </summary>
        public void getQuantification_original(PeptideHolder peptide, float[] fLabeledIsotopes, float expTime, int experimentIndex, ExperimentCollection allExperiments, double neh, double bwe)
        {
            if (expTime != 0) { return; }
            var isotopeProfiles = getIsotopeProfiles(peptide);
            if (isotopeProfiles.Count == 0) { return; }
            int iMaxPeakIndex = getTheMostAbundantPeak(isotopeProfiles);
            var elution_Start_End = getStartAndElutionTime(isotopeProfiles, iMaxPeakIndex);
            peptide.fStartElution = elution_Start_End[0] * 60.0f;
            peptide.fEndElution = elution_Start_End[1] * 60.0f;
            Console.WriteLine(string.Format("Quantification For {0}, charge {1}, Start_Elu {2}, End_Elu {3}, Scan_no. {4}, IonScore {5}", peptide.Peptide,
                peptide.nCharge, elution_Start_End[0], elution_Start_End[1], peptide.nScan, peptide.dIonscore));

            // Has to follow getIsotopeProfiles with no other profile search between them, since it
            // sums only flagged scans.
            this.integratepeak(peptide, elution_Start_End[0], elution_Start_End[1], fLabeledIsotopes, expTime);
            // w[0] is the largest M0 over all profiles found, not only over those inside the
            // elution bounds.
            peptide.w[0] = isotopeProfiles.Select(x => x.Intensity_M0).Max();
            // Only profiles inside the bounds are offered for the single-scan choice.
            if (expTime == 0)
                minizeI0I1Ratio4((from x in isotopeProfiles
                                  where x.RetTime >= elution_Start_End[0] & x.RetTime <= elution_Start_End[1]
                                  select x).ToList(), peptide, expTime, experimentIndex, allExperiments, neh, bwe);
        }

        /// <summary>
        /// Same route without the single-scan step and without the expTime 0 restriction. expTime
        /// reaches integratepeak, where a nonzero value keeps M4 and M5 and tests them against
        /// fLabeledIsotopes; getIsotopeProfiles does not read it.
        /// </summary>
        public void getQuantification(PeptideHolder peptide, float[] fLabeledIsotopes, float expTime, int experimentIndex = 0)
        {
            var isotopeProfiles = getIsotopeProfiles(peptide, expTime);
            if (isotopeProfiles.Count == 0) { return; }
            int iMaxPeakIndex = getTheMostAbundantPeak(isotopeProfiles);

            // The bounds come from the unfiltered profiles, and integration below is limited to
            // them.
            var elution_Start_End = getStartAndElutionTime(isotopeProfiles, iMaxPeakIndex);
            peptide.fStartElution = elution_Start_End[0] * 60.0f;
            peptide.fEndElution = elution_Start_End[1] * 60.0f;
            Console.WriteLine(string.Format("Quantification For {0}, charge {1}, Start_Elu {2}, End_Elu {3}, Scan_no. {4}, IonScore {5}", peptide.Peptide,
                peptide.nCharge, elution_Start_End[0], elution_Start_End[1], peptide.nScan, peptide.dIonscore));
            // Sums the scans flagged by the search above that fall within the bounds, and clears
            // their flags.
            this.integratepeak(peptide, elution_Start_End[0], elution_Start_End[1], fLabeledIsotopes, expTime);
            peptide.w[0] = isotopeProfiles.Select(x => x.Intensity_M0).Max();
        }

    }
}
