/*
 * Recovers peptide identifications that one mzIdentML search found and the other did not, by
 * looking for their isotope envelopes directly in MS1 spectra. getFoundIdsPeptideEntry reads both
 * identification files and the mzML. It keys each PSM by sequence, charge, computed m/z and
 * non-label modification masses, then keeps the keys present only in the first file. alignmentTest
 * fits a straight line that maps retention times of the first file onto the second, and PredictRT
 * turns each missing peptide's time range into a search window. getIsotopeProfilesFromMS1 scans
 * that window for the light and intermediate label masses, using findClosestBinarySearch to jump
 * into the sorted scan and peak arrays, and a peptide counts as found when both channels give more
 * than three accepted scans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pepXML;

namespace Dimethyl_Quantification.utils
{
    /// <summary>
    /// Groups static MS1 profile extraction, sorted-array search and retention-time regression with
    /// instance methods that read identification files; the class declares no fields, so calls
    /// share no state through an instance.
    /// </summary>
    public class IDMapping
    {


        public IDMapping()
        {
        }
        
        
        /// <summary>
        /// Returns one profile per MS1 scan inside [fStartElution, fEndElution] whose peaks fit an
        /// isotope envelope starting at dMonoPrecur for charge nCharge. It assumes ms1 is sorted by
        /// retTime and each scan's moverZ is ascending, with intensity aligned to it by index. A
        /// scan gives at most one profile, and scans that fail the intensity or preceding-peak
        /// tests give none.
        /// </summary>
        public static List<IsotopeProfileLight> getIsotopeProfilesFromMS1( List<Spectrum> ms1, float fStartElution, float fEndElution, double dMonoPrecur, int nCharge)
        {

            // Index of the chosen M0 peak in the current scan's arrays; although declared outside
            // the scan loop, it is only read after the check that M0 was found in the same scan.
            int iMaxPeakIndex = 0;


            List<IsotopeProfile> lstIsotopeProfile = new List<IsotopeProfile>();
            

            IsotopeProfile ip;
           
            // Calculate the isotope peak masses
            double delta_mass = 20; //ppm

            // Expected m/z of isotope peaks M1 to M5: each 13C step adds deltaC13/nCharge, so at
            // charge 2 the peaks are half a deltaC13 apart.
            double dM2 = dMonoPrecur + 1 * Constants.deltaC13 / nCharge;
            double dM3 = dMonoPrecur + 2 * Constants.deltaC13 / nCharge;
            double dM4 = dMonoPrecur + 3 * Constants.deltaC13 / nCharge;
            double dM5 = dMonoPrecur + 4 * Constants.deltaC13 / nCharge;
            double dM6 = dMonoPrecur + 5 * Constants.deltaC13 / nCharge;


            //This si for deltaDelta
            double deltaDeltaMassDAa = delta_mass * dMonoPrecur / 1000000; // in Da
            // The tolerance is 20 ppm of the monoisotopic m/z, e.g. 0.016 at m/z 800; ten
            // tolerances past M5 is where the peak walk of a scan stops and the scan is evaluated.
            double dM6Thr = dM6 + 10 * deltaDeltaMassDAa; // In Da


            double dIntensityDelta0 = 0.0;
            double dIntensityDelta1 = 0.0;
            double dIntensityDelta2 = 0.0;
            double dIntensityDelta3 = 0.0;
            double dIntensityDelta4 = 0.0;
            double dIntensityDelta5 = 0.0;

            // First scan whose retTime is at or above fStartElution; the per-scan test below still
            // filters, because the search returns the last index when the start lies past every
            // scan.
            int startIndex = IDMapping.findClosestBinarySearch(ms1.Select(x=> x.retTime).ToList(), fStartElution);

            // Scans before the window fall through both branches and are skipped; the first scan
            // after fEndElution ends the loop, which relies on retTime order.
            for (int i = startIndex; i < ms1.Count; i++)
            {
                if (ms1[i].retTime >= fStartElution && ms1[i].retTime <= fEndElution)
                {

                    // Best-matching m/z and intensity for each isotope slot in this scan; zero
                    // means not yet matched, and because the distance from zero is large, the
                    // first peak inside a slot's tolerance replaces it.
                    float dMover_0 = 0;
                    float dMover_5 = 0;
                    float dMover_4 = 0;
                    float dMover_3 = 0;
                    float dMover_2 = 0;
                    float dMover_1 = 0;


                    float dIntensity_0 = 0;
                    float dIntensity_5 = 0;
                    float dIntensity_4 = 0;
                    float dIntensity_3 = 0;
                    float dIntensity_2 = 0;
                    float dIntensity_1 = 0;



                    // Start the peak walk at the first peak at or above dMonoPrecur minus 2, so
                    // peaks far below the envelope are not visited.
                    int startIndex1 = IDMapping.findClosestBinarySearch(ms1[i].moverZ, dMonoPrecur-2);

                    for (int j = startIndex1; j < ms1[i].moverZ.Length; j++)
                    {

                        // Peaks more than one tolerance below M0 cannot belong to any slot and are
                        // skipped.
                        if ((dMonoPrecur - ms1[i].moverZ[j]) > deltaDeltaMassDAa)
                        {
                            continue;
                        }

                        // A peak goes to the first slot whose tolerance window contains it; within
                        // a slot the peak nearest the expected m/z wins, so with several
                        // candidates inside 20 ppm the closest is kept.
                        if (Math.Abs(dMonoPrecur - ms1[i].moverZ[j]) <= deltaDeltaMassDAa) //M0
                        {
                            if (Math.Abs(ms1[i].moverZ[j] - dMonoPrecur) < Math.Abs(dMonoPrecur - dMover_0))
                            {
                                dMover_0 = ms1[i].moverZ[j];
                                dIntensity_0 = ms1[i].intensity[j];
                                // Records where the chosen M0 peak sits so the backward search
                                // below starts from it.
                                iMaxPeakIndex = j;
                            }

                        }
                        else if (Math.Abs(ms1[i].moverZ[j] - dM2) <= deltaDeltaMassDAa) //M1
                        {

                            if (Math.Abs(ms1[i].moverZ[j] - dM2) < Math.Abs(dM2 - dMover_1))
                            {
                                dMover_1 = ms1[i].moverZ[j];
                                dIntensity_1 = ms1[i].intensity[j];
                            }


                        }
                        else if (Math.Abs(ms1[i].moverZ[j] - dM3) <= deltaDeltaMassDAa) //M2
                        {
                            if (Math.Abs(ms1[i].moverZ[j] - dM3) < Math.Abs(dM3 - dMover_2))
                            {
                                dMover_2 = ms1[i].moverZ[j];
                                dIntensity_2 = ms1[i].intensity[j];
                            }


                        }
                        else if (Math.Abs(ms1[i].moverZ[j] - dM4) <= deltaDeltaMassDAa) //M3 
                        {
                            if (Math.Abs(ms1[i].moverZ[j] - dM4) < Math.Abs(dM4 - dMover_3))
                            {
                                dMover_3 = ms1[i].moverZ[j];
                                dIntensity_3 = ms1[i].intensity[j];
                            }


                        }
                        else if (Math.Abs(ms1[i].moverZ[j] - dM5) <= deltaDeltaMassDAa) // M4
                        {
                            if (Math.Abs(ms1[i].moverZ[j] - dM5) < Math.Abs(dM5 - dMover_4))
                            {
                                dMover_4 = ms1[i].moverZ[j];
                                dIntensity_4 = ms1[i].intensity[j];
                            }


                        }
                        else if (Math.Abs(ms1[i].moverZ[j] - dM6) <= deltaDeltaMassDAa) // M5
                        {
                            if (Math.Abs(ms1[i].moverZ[j] - dM6) < Math.Abs(dM6 - dMover_5))
                            {
                                dMover_5 = ms1[i].moverZ[j];
                                dIntensity_5 = ms1[i].intensity[j];
                            }

                        }


                      
                        // Evaluate the scan once the walk passes the cut-off or runs out of peaks;
                        // every path inside ends in break, so each scan is judged once.
                        if (ms1[i].moverZ[j] > dM6Thr || j == ms1[i].moverZ.Length - 1)
                        {
                            // Reject the scan unless M0 is present and M1 and M2 reach 5% and 1%
                            // of it; e.g. M0 = 1000 needs M1 of at least 50 and M2 of at least 10.
                            if (dIntensity_0 < 0.0001 || dIntensity_1 < 0.05 * dIntensity_0 || dIntensity_2 < 0.01 * dIntensity_0)
                            {
                                break;
                            }

                            if (dIntensity_0 > 0.001 && dIntensity_1 > 0.001)
                            {

                                dIntensityDelta0 += dIntensity_0;
                                dIntensityDelta1 += dIntensity_1;
                                dIntensityDelta2 += dIntensity_2;
                                dIntensityDelta3 += dIntensity_3;
                                dIntensityDelta4 += dIntensity_4;
                                dIntensityDelta5 += dIntensity_5;

                            }


                            // Intensities of peaks found below M0 at fractions of the 13C spacing,
                            // used to reject scans where such a peak is at least half of M0.
                            double dIntensity_M3 = 0.0;
                            double dIntensity_M2 = 0.0;
                            double dIntensity_M1 = 0.0;
                            double dIntensity_M0 = 0.0;
                            double dIntensity_P1 = 0.0;


                            // Walk down from the M0 peak; branches are tried in order, so a peak
                            // matching two offsets takes the earlier branch, and a lower peak
                            // matching the same offset overwrites the earlier value.
                            for (int k = iMaxPeakIndex; k >= 0; k--)
                            {

                                // Offsets tested below M0 are deltaC13/3, deltaC13/2,
                                // 2·deltaC13/3, deltaC13 and deltaC13/4, each within the same
                                // tolerance.
                                if (Math.Abs(ms1[i].moverZ[iMaxPeakIndex] - ms1[i].moverZ[k] - Constants.deltaC13/3) <= deltaDeltaMassDAa)
                                {
                                    dIntensity_M3 = ms1[i].intensity[k];

                                }
                                else if (Math.Abs(ms1[i].moverZ[iMaxPeakIndex] - ms1[i].moverZ[k] - Constants.deltaC13/2) <= deltaDeltaMassDAa)
                                {
                                    dIntensity_M2 = ms1[i].intensity[k];

                                }
                                else if (Math.Abs(ms1[i].moverZ[iMaxPeakIndex] - ms1[i].moverZ[k]- 2*Constants.deltaC13/3) <= deltaDeltaMassDAa) 
                                {
                                      dIntensity_M1 = ms1[i].intensity[k]; 
                                }
                                else if (Math.Abs(ms1[i].moverZ[iMaxPeakIndex] - ms1[i].moverZ[k] - Constants.deltaC13) <= deltaDeltaMassDAa)
                                {
                                    dIntensity_M0 = ms1[i].intensity[k];

                                }
                                else if (Math.Abs(ms1[i].moverZ[iMaxPeakIndex] - ms1[i].moverZ[k] - Constants.deltaC13/4) <= deltaDeltaMassDAa)
                                {
                                    dIntensity_P1 = ms1[i].intensity[k];

                                }
                                else if (ms1[i].moverZ[iMaxPeakIndex] - ms1[i].moverZ[k] - Constants.deltaC13 > deltaDeltaMassDAa*7)
                                {
                                    // Stop once a peak lies more than deltaC13 plus seven
                                    // tolerances below M0, past every tested offset.
                                    break;
                                }

                            }


                            // Build this scan's profile from the matched slots; unmatched slots
                            // keep m/z and intensity 0.
                            ip = new IsotopeProfile();
                            ip.RetTime = ms1[i].retTime;
                            ip.ScanNumber = ms1[i].scanNumber;
                            ip.Intensity_M0 = dIntensity_0;

                            ip.M0_Mover_Z = dMover_0;

                            ip.Intensity_M1 = dIntensity_1;
                            ip.M1_Mover_Z = dMover_1;

                            ip.Intensity_M2 = dIntensity_2;
                            ip.M2_Mover_Z = dMover_2;

                            ip.Intensity_M3 = dIntensity_3;
                            ip.M3_Mover_Z = dMover_3;

                            ip.Intensity_M4 = dIntensity_4;
                            ip.M4_Mover_Z = dMover_4;


                            ip.Intensity_M5 = dIntensity_5;
                            ip.M5_Mover_Z = dMover_5;


                            // The preceding peak is whichever of the five backward intensities is
                            // positive and strictly larger than the other four; a tie for the
                            // largest leaves it at 0.
                            ip.Intensity_Preceeding_Peak = 0;
                            if (dIntensity_M3 > 0 && dIntensity_M3 > dIntensity_M2 && dIntensity_M3 > dIntensity_M1 && dIntensity_M3 > dIntensity_M0 && dIntensity_M3 > dIntensity_P1)
                            {
                                ip.Intensity_Preceeding_Peak = (float)dIntensity_M3;
                            }
                            else if (dIntensity_M2 > 0 && dIntensity_M2 > dIntensity_M3 && dIntensity_M2 > dIntensity_M1 && dIntensity_M2 > dIntensity_M0 && dIntensity_M2 > dIntensity_P1)
                            {
                                ip.Intensity_Preceeding_Peak = (float)dIntensity_M2;
                            }
                            else if (dIntensity_M1 > 0 && dIntensity_M1 > dIntensity_M3 && dIntensity_M1 > dIntensity_M2 && dIntensity_M1 > dIntensity_M0 && dIntensity_M1 > dIntensity_P1)
                            {
                                ip.Intensity_Preceeding_Peak = (float)dIntensity_M1;
                            }
                            else if (dIntensity_M0 > 0 && dIntensity_M0 > dIntensity_M3 && dIntensity_M0 > dIntensity_M2 && dIntensity_M0 > dIntensity_M1 && dIntensity_M0 > dIntensity_P1)
                            {
                                ip.Intensity_Preceeding_Peak = (float)dIntensity_M0;
                            }
                            else if (dIntensity_P1 > 0 && dIntensity_P1 > dIntensity_M3 && dIntensity_P1 > dIntensity_M2 && dIntensity_P1 > dIntensity_M1 && dIntensity_P1 > dIntensity_M0)
                            {
                                ip.Intensity_Preceeding_Peak = (float)dIntensity_P1;
                            }

                            // Keep the scan only when the preceding peak is below half of M0; e.g.
                            // M0 = 1000 with a preceding peak of 600 gives 0.6 and drops the scan.
                            // M0 is at least 0.0001 here from the check above, so the divisor is
                            // nonzero.
                            if (!(ip.Intensity_Preceeding_Peak / ip.Intensity_M0 < 0.5))
                            {
                                break;
                            }

                            lstIsotopeProfile.Add(ip);

                            // One profile per scan: stop walking this scan's peaks.
                            break;
                        }



                    }

                }
                else if (ms1[i].retTime > fEndElution)
                {
                    break;
                }
            }

            // Copies into the lighter type that getFoundIdsPeptideEntry counts and sums; pxt is
            // passed through unchanged.
            return lstIsotopeProfile.Select(x => new IsotopeProfileLight(x.Intensity_M0, x.Intensity_M1, x.Intensity_M2, x.Intensity_M3, x.Intensity_M4, x.Intensity_M5, x.RetTime
                , x.ScanNumber, x.M0_Mover_Z, x.pxt)).ToList();
        }



        /// <summary>
        /// Returns the index of the first element at or above target in an ascending list, clamped
        /// to 0 and n − 1. For [1, 3, 5, 7] and target 4, mid = 2 holds 5 and its left neighbour 3
        /// is below 4, so 2 is returned. An empty list throws on arr[0].
        /// </summary>
        public static int findClosestBinarySearch(List<float> arr, float target)
        {
            
            ///Array Size
            int n = arr.Count;

            // Corner cases
            if (target <= arr[0])
            {
                
                return 0;
            }
            if (target >= arr[n - 1])
            {

                return n - 1;
            }

            // Doing binary search
            int i = 0, j = n, mid = 0;
            // Each pass either returns or shrinks [i, j); the neighbour tests return as soon as
            // target falls between two adjacent elements.
            while (i < j)
            {
                mid = (i + j) / 2;

                // With duplicate values an exact hit may return any of their indices, not the
                // first.
                if (arr[mid] == target)
                {
                    return mid;
                }

                /* If target is less than array element,
                    then search in left */
                if (target < arr[mid])
                {

                    // If target is greater than previous
                    // to mid, return mid
                    if (mid > 0 && target > arr[mid - 1])
                    {
                        return mid;
                    }

                    /* Repeat for left half */
                    j = mid;
                }

                // If target is greater than mid
                else
                {
                    if (mid < n - 1 && target < arr[mid + 1])
                    {
                        return mid + 1;
                    }
                    // update i
                    i = mid + 1;
                }
            }

            // Only single element left after search
            return mid;
        }

        /// <summary>
        /// Same lower-bound search over a peak m/z array with a double target; each float element
        /// is widened for comparison, so an exact hit needs the target to equal a float value
        /// exactly.
        /// </summary>
        public static int findClosestBinarySearch(float[] arr, double target)
        {
            ///Array Size
            int n = arr.Length;

            // Corner cases
            if (target <= arr[0])
            {
                return 0;
            }
            if (target >= arr[n-1])
            {
                return n-1;
            }

            // Doing binary search
            int i = 0, j = n, mid = 0;
            while (i < j)
            {
                mid = (i + j) / 2;

                if (arr[mid] == target)
                {
                    return mid;
                }

                /* If target is less than array element,
                    then search in left */
                if (target < arr[mid])
                {

                    // If target is greater than previous
                    // to mid, return mid
                    if (mid > 0 && target > arr[mid - 1])
                    {
                        return mid;
                    }

                    /* Repeat for left half */
                    j = mid;
                }

                // If target is greater than mid
                else
                {
                    if (mid < n - 1 && target < arr[mid + 1])
                    {
                        return mid + 1;
                    }
                    // update i
                    i = mid + 1;
                }
            }

            // Only single element left after search
            return mid;
        }




        /// <summary>
        /// Maps a combined search file path to the per-label mzML and mzid paths and runs the
        /// recovery on them. The switch compares the whole path as an exact, case-sensitive string;
        /// any other path leaves both strings empty, and the method returns null without reading
        /// anything.
        /// </summary>
        public List<PeptideEntry> getIDMapping( string dimethyl_mzid)
        {

            string dimethyl_mzML = "";
            string d2Ome_mzID = "";

            switch (dimethyl_mzid)
            {
                case @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid\0d+1d.mzid":
                    dimethyl_mzML = @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid_traditional_approach\1d_label.mzML";
                    d2Ome_mzID = @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid_traditional_approach\1d_label.mzid";
                    break;
                case @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid\0d+3d.mzid":
                    dimethyl_mzML = @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid_traditional_approach\3d_label.mzML";
                    d2Ome_mzID = @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid_traditional_approach\3d_label.mzid";
                    break;
                case @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid\0d+5d.mzid":
                    dimethyl_mzML = @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid_traditional_approach\5d_label.mzML";
                    d2Ome_mzID = @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid_traditional_approach\5d_label.mzid";
                    break;
                case @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid\0d+7d.mzid":
                    dimethyl_mzML = @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid_traditional_approach\7d_label.mzML";
                    d2Ome_mzID = @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid_traditional_approach\7d_label.mzid";
                    break;
                case @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid\0d+15d.mzid":
                    dimethyl_mzML = @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid_traditional_approach\15d_label.mzML";
                    d2Ome_mzID = @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid_traditional_approach\15d_label.mzid";
                    break;
                case @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid\0d+21d.mzid":
                    dimethyl_mzML = @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid_traditional_approach\21d_label.mzML";
                    d2Ome_mzID = @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid_traditional_approach\21d_label.mzid";
                    break;

               
            }

            if (dimethyl_mzML.Length > 0 && d2Ome_mzID.Length>0 )
            {
                return getFoundIdsPeptideEntry(dimethyl_mzML, d2Ome_mzID, dimethyl_mzid);
            }
            return null;
        }



        /// <summary>
        /// Runs the recovery on one fixed set of three paths and discards the returned list.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
          

            string dimethyl_mzML = @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid_traditional_approach\1d_label.mzML";
            string d2Ome_mzID = @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid_traditional_approach\1d_label.mzid";



            string dimethyl_mzid = @"\\fileserver.example\Shared_Folder\Dimethyl\mzml_mzid\0d+1d.mzid";

            getFoundIdsPeptideEntry(dimethyl_mzML, d2Ome_mzID, dimethyl_mzid);

                      
        }


        /// <summary>
        /// Reads the label-search mzid (d2ome_mzid), the combined dimethyl mzid and the dimethyl
        /// mzML in full before any matching. Returns the PeptideEntry objects from the first file
        /// for peptides the second file lacked but whose light and intermediate envelopes both
        /// appear in MS1 near the predicted time, or null when none qualify.
        /// </summary>
        public List<PeptideEntry> getFoundIdsPeptideEntry(string dimethyl_mzml, string d2ome_mzid, string dimethyl_mzid)
        {

            mzIdentML d2omeRead = new mzIdentML(d2ome_mzid);

            
            d2omeRead.ReadProteins_mzIdent_2();

           
            mzIdentML dimethylRead = new mzIdentML(dimethyl_mzid);

           
            dimethylRead.ReadProteins_mzIdent_2();

            MzmlReader mzmlreader = new MzmlReader(dimethyl_mzml);

            // MS1 has to be loaded here, since every dropped peptide below is searched in
            // mzmlreader.MS1.
            mzmlreader.read();


            // One merged record per key of peptide, charge, m/z and kept modification masses; the
            // list keeps every PSM for the retention-time fit.
            Dictionary<string, PSMInfoFromMzID> d2omeFormatedID = new Dictionary<string, PSMInfoFromMzID>();
            List<PeptideEntry> d2omeAllPeptids = new List<PeptideEntry>();

            foreach (var protein in d2omeRead.ProteinResultList)
            {
                d2omeAllPeptids.AddRange(protein.PeptideList);

                foreach (var peptide in protein.PeptideList)
                {
                    // m/z computed from the sequence alone at this charge; it is part of the key.
                    double d2Ome_peptide_m_z = BasicFunctions.getPeptideMass(peptide.Peptide, peptide.nCharge);
                    // Drops modification masses within 5 ppm of either label's mass difference, so
                    // label modifications enter neither the key nor the later mass sum.
                    double[] d2Ome_peptide_m_z_mod = peptide.dModMasses.Where(k => BasicFunctions.getMassDiffInPPM(Constants.massDiff_LightChannel_mascot, k) > 5 && BasicFunctions.getMassDiffInPPM(Constants.massDiff_IntermediateChannel_mascot, k) > 5 ).ToArray(); //this gives pepModification results
                    // Like the dimethyl key below, this key joins only the modification masses
                    // left after the label filter, so a peptide found in both searches matches.
                    string id = peptide.Peptide + "_" + peptide.nCharge.ToString() + "_" + d2Ome_peptide_m_z + "_" + string.Join("#", d2Ome_peptide_m_z_mod);
                   
                    // Repeat PSMs of the same key only widen the stored retention-time range; the
                    // first PSM supplies all other fields.
                    if (d2omeFormatedID.Keys.Contains(id))
                    {
                        d2omeFormatedID[id].start_rt = Math.Min(d2omeFormatedID[id].start_rt, peptide.dRetTime);
                        d2omeFormatedID[id].end_rt = Math.Max(d2omeFormatedID[id].end_rt, peptide.dRetTime);
                    }
                    else
                    {
                        d2omeFormatedID[id] = new PSMInfoFromMzID();
                        d2omeFormatedID[id].m_z_seq = (float)d2Ome_peptide_m_z;
                        d2omeFormatedID[id].m_z = (float)peptide.SeqMass;
                        d2omeFormatedID[id].charge = peptide.nCharge;
                        d2omeFormatedID[id].peptide = peptide.Peptide;
                        d2omeFormatedID[id].start_rt = peptide.dRetTime;
                        d2omeFormatedID[id].end_rt = peptide.dRetTime;
                        d2omeFormatedID[id].modmass = d2Ome_peptide_m_z_mod;

                        // Only the first PSM of each key gets its protein accession stored, and
                        // that PeptideEntry is what the method returns if the peptide is
                        // recovered.
                        peptide.Protein = protein.accession; 
                        d2omeFormatedID[id].peptideEntry = peptide;
                    }

                    

                }

            }



            Dictionary<string, PSMInfoFromMzID> dimethylFormatedID = new Dictionary<string, PSMInfoFromMzID>();
            List<PeptideEntry> dimethylAllPeptids = new List<PeptideEntry>();

            foreach (var protein in dimethylRead.ProteinResultList)
            {
                dimethylAllPeptids.AddRange(protein.PeptideList);

                foreach (var peptide in protein.PeptideList)
                {
                    double dimthyl_peptide_m_z = BasicFunctions.getPeptideMass(peptide.Peptide, peptide.nCharge);
                    double[] dimthyl_peptide_m_z_mod = peptide.dModMasses.Where(k => BasicFunctions.getMassDiffInPPM(Constants.massDiff_LightChannel_mascot, k) > 5 && BasicFunctions.getMassDiffInPPM(Constants.massDiff_IntermediateChannel_mascot, k) > 5).ToArray();
                    // Built exactly like the key for the first file so the two dictionaries can be
                    // compared; both rely on the default double-to-string conversion, so any
                    // change must go into both.
                    string id = peptide.Peptide + "_" + peptide.nCharge.ToString() + "_" + dimthyl_peptide_m_z + "_" + string.Join("#", peptide.dModMasses.Where(k => BasicFunctions.getMassDiffInPPM(Constants.massDiff_LightChannel_mascot, k) > 5 && BasicFunctions.getMassDiffInPPM(Constants.massDiff_IntermediateChannel_mascot, k) > 5).ToArray());

                    if (dimethylFormatedID.Keys.Contains(id))
                    {
                        dimethylFormatedID[id].start_rt = Math.Min(dimethylFormatedID[id].start_rt, peptide.dRetTime);
                        dimethylFormatedID[id].end_rt = Math.Max(dimethylFormatedID[id].end_rt, peptide.dRetTime);
                    }
                    else
                    {
                        dimethylFormatedID[id] = new PSMInfoFromMzID();
                        dimethylFormatedID[id].m_z_seq = (float)dimthyl_peptide_m_z;
                        dimethylFormatedID[id].m_z = (float)peptide.SeqMass;
                        dimethylFormatedID[id].charge = peptide.nCharge;
                        dimethylFormatedID[id].peptide = peptide.Peptide;
                        dimethylFormatedID[id].start_rt = peptide.dRetTime;
                        dimethylFormatedID[id].end_rt = peptide.dRetTime;
                        dimethylFormatedID[id].modmass = dimthyl_peptide_m_z_mod;
                    }
                }
            }

            

            // Keys from the first file with no identical key in the second; only these are
            // searched for in MS1.
            List<String> dropped_IDs = d2omeFormatedID.Keys.Where(x => !dimethylFormatedID.Keys.Contains(x)).ToList();


            // Fit on all PSMs of both files, joined by peptide and charge only; the slope is at
            // index 0 and the intercept at index 1.
            double[] slope_Intercept = alignmentTest(d2omeAllPeptids, dimethylAllPeptids);


            List<PSMInfoFromMzID> found_IDs = new List<PSMInfoFromMzID>();

            foreach (var id in dropped_IDs)
            {
                PSMInfoFromMzID psm = d2omeFormatedID[id];
                

                // The window pads both sides in the units of dRetTime divided by 60 that the fit
                // uses; MS1 retTime is compared with it directly.
                int window = 4; // minutes

                float start_rt = PredictRT(psm.start_rt/60, slope_Intercept[0], slope_Intercept[1]) - window;
                float end_rt = PredictRT( psm.end_rt/60, slope_Intercept[0], slope_Intercept[1]) + window;


                // Light-channel M0 m/z is the sequence m/z plus the kept modification masses, plus
                // one label mass for the peptide and one per lysine, each divided by charge. E.g.
                // a peptide with two K at charge 2 adds 3 × massDiff_LightChannel_mascot / 2. Each
                // step is rounded through float.
                double dIdentifiedPeptide_dM0 = (psm.m_z_seq + psm.modmass.Sum() / psm.charge);
                dIdentifiedPeptide_dM0 = (float)(dIdentifiedPeptide_dM0 + Constants.massDiff_LightChannel_mascot / psm.charge);

                dIdentifiedPeptide_dM0 = (float)(dIdentifiedPeptide_dM0 + psm.peptide.Count(x => x == 'K') * Constants.massDiff_LightChannel_mascot / psm.charge);


                List<IsotopeProfileLight> lstProfiles = getIsotopeProfilesFromMS1(mzmlreader.MS1, start_rt, end_rt, dIdentifiedPeptide_dM0, psm.charge);



                // The same mass for the intermediate label, searched in the same window.
                double dIdentifiedPeptide_dM0_inter = (psm.m_z_seq + psm.modmass.Sum() / psm.charge);
                dIdentifiedPeptide_dM0_inter = (float)(dIdentifiedPeptide_dM0_inter + Constants.massDiff_IntermediateChannel_mascot / psm.charge);

                dIdentifiedPeptide_dM0_inter = (float)(dIdentifiedPeptide_dM0_inter + psm.peptide.Count(x => x == 'K') * Constants.massDiff_IntermediateChannel_mascot/ psm.charge);


                List<IsotopeProfileLight> lstProfiles_inter = getIsotopeProfilesFromMS1(mzmlreader.MS1, start_rt, end_rt, dIdentifiedPeptide_dM0_inter, psm.charge);

                // Index of the light profile with the highest M0 intensity, the first one on ties;
                // it is only used when the list is non-empty.
                var indexedItems = lstProfiles.Select((value, index) => new { Value = value.Intensity_M0, Index = index });
                var indexOfMax = indexedItems.Where(x => x.Value == indexedItems.Select(k => k.Value).Max()).Select(y=>y.Index).FirstOrDefault();


                // A peptide counts as found only with at least four accepted scans in each
                // channel.
                int correctnessThr = 3;
                if (lstProfiles.Count() > correctnessThr && lstProfiles_inter.Count() > correctnessThr)
                {

                    // The recovered record sums intensities and spans retention times of the light
                    // profiles only; the intermediate profiles serve only in the count check.
                    PSMInfoFromMzID psMap = new PSMInfoFromMzID(psm.peptide, psm.charge, (float)dIdentifiedPeptide_dM0,
                    lstProfiles.Sum(x => x.Intensity_M0), lstProfiles.Sum(x => x.Intensity_M1), lstProfiles.Sum(x => x.Intensity_M2), lstProfiles.Sum(x => x.Intensity_M3)
                    , lstProfiles.Sum(x => x.Intensity_M4), lstProfiles.Sum(x => x.Intensity_M5),
                    lstProfiles.Min(x => x.RetTime), lstProfiles.Max(x => x.RetTime));

                    psMap.Scan = (int)lstProfiles.ElementAt(indexOfMax).ScanNumber;
                    // Carries the first file's PeptideEntry, with its protein accession, into the
                    // returned list.
                    psMap.peptideEntry = psm.peptideEntry; 
                    found_IDs.Add(psMap);
                }
            }

            Console.WriteLine("\t Found IDs Count " + found_IDs.Count);




            if (found_IDs.Count() > 0)
            {

                // Returns null rather than an empty list when nothing was recovered, so callers
                // must check for null.
                return found_IDs.Select(x=>x.peptideEntry).ToList();

            }

            return null;

        }




        /// <summary>
        /// Least-squares line predicting dst retention time from source retention time, both
        /// divided by 60. Pairs come from an inner join on peptide and charge, so a key with 2 PSMs
        /// in source and 3 in dst adds 6 points. An empty join makes Average throw.
        /// </summary>
        public static double[] alignmentTest(List<PeptideEntry> source, List<PeptideEntry> dst)
        {

            var xySource = source.Select(x => new { id = x.Peptide + "_" + x.nCharge.ToString(), rt = x.dRetTime }).ToList();
            var xyDst = dst.Select(x => new { id = x.Peptide + "_" + x.nCharge.ToString(), rt = x.dRetTime }).ToList();

            var ids = xySource.Join(xyDst,
                     s => s.id,
                     d => d.id,
                     (s, d) => new {rt_s= s.rt/60, rt_d = d.rt / 60}).ToList();

            var xs = ids.Select(x => x.rt_s).ToList();
            var ys = ids.Select(x => x.rt_d).ToList();


            double xMean = xs.Average();
            double yMean = ys.Average();
            // Slope is Σ(x − x̄)(y − ȳ) / Σ(x − x̄)²: for points (1,2), (2,4), (3,6), x̄ = 2 and ȳ
            // = 4 give 4 / 2 = 2, and the intercept is 4 − 2·2 = 0. If all x are equal the
            // denominator is zero.
            var Slope =
                (xs.Zip(ys, (xVal, yVal) => (xVal - xMean) * (yVal - yMean)).Sum()) /
                (xs.Select(xVal => Math.Pow(xVal - xMean, 2)).Sum());

            var Intercept = yMean - Slope * xMean;


            List<float> predicted_value = xs.Select(x => PredictRT(x, Slope, Intercept)).ToList();

            // Prints fit quality measured on the fitting points themselves; RMSE is the square
            // root of RSS divided by the number of points.
            Console.WriteLine(String.Format("\tR2 = {0}\n \tPearsonCorr = {1}\n \tRMSE = {2}\n",
                BasicFunctions.getRsquared(ys.Select(x => (double)x).ToList(), predicted_value.Select(x => (double)x).ToList()),
                BasicFunctions.getPearsonCorrelation(ys.Select(x => (double)x).ToList(), predicted_value.Select(x => (double)x).ToList()),
                Math.Sqrt(BasicFunctions.getRSS(ys.Select(x => (double)x).ToList(), predicted_value.Select(x => (double)x).ToList())/ predicted_value.Count)
                ));


            return new double[] {Slope , Intercept };
        }

        /// <summary>
        /// Applies the fitted line; e.g. slope 2, intercept 0 and x = 3 give 6, narrowed to float.
        /// </summary>
        public static float PredictRT(double x, double slope, double intercept)
        {
            return (float)(intercept + slope * x);
        }
    }
}
