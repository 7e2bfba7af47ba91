/*
 * Reads a files.txt list of identification and spectrum file pairs, each with a labeling time and
 * a BWE value, plus the quant.state settings, and turns each dimethyl-labeled identification file
 * into two experiments: an unlabeled copy at time 0 and a labeled copy at the file's time. Main
 * then merges repeated identifications into elution windows and fills the protein and peptide
 * indexes. It aligns retention times, runs RTAlignment.MBR, quantifies peaks and writes the
 * results. The static fields carry settings and base peaks between steps, so the steps must run in
 * the order Main uses: peptide masses and theoretical isotopes are set before quantification reads
 * them.
 */
using System;
using System.IO;
using System.Linq;
using IsotopomerDynamics;
using RateConstant;
using PeptideMassAndFragments;
using pepXML;
using System.Collections.Generic;
using d2ome_Miscellaneous_Functions;
using DataModels;
using Dimethyl_Quantification.utils;
using MathNet.Numerics;

namespace Dimethyl_Quantification
{
    public class Program
    {
        /// <summary>
        /// Set by Main before any quantification method runs; the peak detection constructors read
        /// ElutionTimeWindow and MassAccuracy from it, so calling those methods first would
        /// dereference null.
        /// </summary>
        private static ReadQuantState parameters;
        /// <summary>
        /// Holds the parsed files.txt entries; Main reads mzML paths, times and BWE values from its
        /// filecontents in list order, and the result writer receives the whole object.
        /// </summary>
        private static ReadFiletxt filestxtInfo;
        /// <summary>
        /// Maps each mzML path to the base peak abundance read when a PeakDetection is built for
        /// that file; QuantifyPeptides fills it and the result writer receives it.
        /// </summary>
        static Dictionary<string, float> basePeaks = new Dictionary<string, float>();
        /// <summary>
        /// Returns 0 when every step finishes, and -1 when the inputs are rejected or any step
        /// throws; an exception is printed with its message and stack trace rather than rethrown.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                // check inputs, Please provide an input text file.\nYour command should look like:\n> d2ome.exe files.txt\n"


                Console.WriteLine("\tDimethyl Quantification Started");
                Console.WriteLine("\t_________________________________\n");
                Console.WriteLine("1. Checking inputs \n");
                // Besides validating the argument, this changes the process's current directory to
                // the folder of files.txt, which the quant.state path below depends on.
                if (!checkInputsAndSetWorkingDirectory(args))
                {
                    return -1;
                }

                // read files.txt file
                Console.WriteLine("2. Reading files.txt\n");

                filestxtInfo = new ReadFiletxt(args[0]);
                filestxtInfo.readFile();

                // read quant.state
                Console.WriteLine("3. Reading quant.state\n");
                // Resolved against the directory set by checkInputsAndSetWorkingDirectory, so
                // quant.state must sit next to files.txt.
                string stateFilepath = Path.Combine(Directory.GetCurrentDirectory(), "quant.state");

                parameters = new ReadQuantState(stateFilepath);


                // read all the mzid files provided  in files.txt

                Console.WriteLine("4. Reading MzID files\n");
                ExperimentCollection allExperiments = new ExperimentCollection();
                allExperiments.ExperimentsList = new List<ProteinCollection>();
                // Each entry appends two collections in a fixed order, the unlabeled copy and then
                // the labeled copy, so three entries give six experiments: indexes 0, 2, 4
                // unlabeled and 1, 3, 5 labeled.
                foreach (var file in filestxtInfo.filecontents)
                {
                    // Quote characters become spaces and Trim drops the outer ones, so
                    // "\"run1.mzid\"" becomes "run1.mzid".
                    readMzIdFileExtractExperiments(file.mzid_path.Replace('"', ' ').Trim(),
                                                       file.mzML_path.Replace('"', ' ').Trim(),
                                                       file.time, file.BWE,
                                                       allExperiments);
                }


                // Keyed by protein accession; filled during step 5 with the experiments and files
                // in which each protein was identified.
                Dictionary<string, ProteinDetailInfo> proteinsIndex = new Dictionary<string, ProteinDetailInfo>();
                // Keyed by the unique peptide key from BasicFunctions, so one entry covers a
                // peptide sequence with a given charge, mass and modification set across all
                // experiments.
                Dictionary<string, PeptideDetailInfo> peptidesIndex = new Dictionary<string, PeptideDetailInfo>();
                Console.WriteLine("5. preparing Start and Elution Time of Peptides\n");

                //prepare the start and end Elution Time of Peptides,
                getStartEndElutionTimeOfPeptides(allExperiments, proteinsIndex, peptidesIndex);

                Console.WriteLine("6. calling alignment\n");

                // Alignment works on the mzML paths, unquoted as above, and times in files.txt
                // order, and its result is keyed by int.
                Dictionary<int, List<ConsistentPeptidesHelper.TraversalResult2>> allPairwiseProcess =
                RTAlignment.RTAlignment_correlation_optimized_warping(
                    filestxtInfo.filecontents.Select(x => x.mzML_path.Replace('"', ' ').Trim()).ToList(),
                    filestxtInfo.filecontents.Select(x => x.time).ToList());

                Console.WriteLine("7. Match Between Runs\n");


                // Receives the pairwise alignment results together with both experiment indexes,
                // and the same unquoted mzML paths and times in files.txt order that were given to
                // the alignment step.
                RTAlignment.MBR(allPairwiseProcess, allExperiments, proteinsIndex, peptidesIndex,
                                      filestxtInfo.filecontents.Select(x => x.mzML_path.Replace('"', ' ').Trim()).ToList(),
                                        filestxtInfo.filecontents.Select(x => x.time).ToList(), parameters);


                Console.WriteLine("8. Peak detection and quantification\n");

                // Relies on step 5 having filled fTheoreticIsotopes and cleared bPeptidePassed on
                // repeated identifications; only peptides still marked as passed are quantified.
                QuantifyPeptides(allExperiments, proteinsIndex, peptidesIndex);

                Console.WriteLine("9. writing  quantification output files\n");

                // The BWE given to the writer is the one on the last files.txt entry; the other
                // entries' BWE values reach the experiments individually through
                // readMzIdFileExtractExperiments.
                QuantificationResultWriter.writeQuantAndRateConstFiles(allExperiments, proteinsIndex, peptidesIndex, parameters,
                                                                              filestxtInfo.filecontents.LastOrDefault().BWE, basePeaks, filestxtInfo);


                Console.WriteLine("\tDimethyl Quantification Completed successfully");
                Console.WriteLine("\t_________________________________\n");
                return 0;

            }
            catch (Exception ex)
            {
                Console.WriteLine("\tDimethyl Quantification Failed!!!");
                Console.WriteLine("\t_________________________________\n");
                // Message and stack trace are joined by a comma on one line, and the -1 return
                // matches the input-failure code.
                Console.WriteLine(ex.Message + "," + ex.StackTrace);
                return -1;

            }
        }

        /// <summary>
        /// A second pipeline that calls RTAlignment.getAlignment and then quantifies while
        /// grouping, instead of grouping, aligning, running MBR and quantifying in separate steps.
        /// It returns nothing and catches nothing, so exceptions leave the method. Its local
        /// filestxtInfo hides the static field, and that field stays unset.
        /// </summary>
        public static void method_workingfine_noalignment(string[] args)
        {
            Console.WriteLine("\tDimethyl Quantification Started");
            Console.WriteLine("\t_________________________________\n");
            Console.WriteLine("1. Checking inputs \n");
            // Same check and directory change as in Main; on rejection the method just returns.
            if (!checkInputsAndSetWorkingDirectory(args))
            {
                return;
            }

            // read files.txt file
            Console.WriteLine("2. Reading files.txt\n");

            var filestxtInfo = new ReadFiletxt(args[0]);
            filestxtInfo.readFile();

            // read quant.state
            Console.WriteLine("3. Reading quant.state\n");

            // Assigns the static parameters, which the grouping and peak detection methods read
            // later.
            parameters = new ReadQuantState(Path.Combine(Directory.GetCurrentDirectory(), "quant.state"));


            // read all the mzid files provided  in files.txt

            Console.WriteLine("4. Reading MzID files\n");
            ExperimentCollection allExperiments = new ExperimentCollection();
            allExperiments.ExperimentsList = new List<ProteinCollection>();
            foreach (var file in filestxtInfo.filecontents)
            {
                readMzIdFileExtractExperiments(file.mzid_path.Replace('"', ' ').Trim(),
                                                   file.mzML_path.Replace('"', ' ').Trim(),
                                                   file.time, file.BWE,
                                                   allExperiments);
            }


            Dictionary<string, ProteinDetailInfo> proteinsIndex = new Dictionary<string, ProteinDetailInfo>();
            Dictionary<string, PeptideDetailInfo> peptidesIndex = new Dictionary<string, PeptideDetailInfo>();
            Console.WriteLine("5. preparing Start and Elution Time of Peptides\n");

            //prepare the start and end Elution Time of Peptides,
            getStartEndElutionTimeOfPeptides(allExperiments, proteinsIndex, peptidesIndex);

            Console.WriteLine("6. calling alignment\n");
            // Gets the experiment collection, both indexes, the unquoted mzML paths, the times and
            // the parameters, so both indexes must already be filled by step 5.
            RTAlignment.getAlignment(allExperiments, proteinsIndex, peptidesIndex,
                                               filestxtInfo.filecontents.Select(x => x.mzML_path.Replace('"', ' ').Trim()).ToList(),
                                                                           filestxtInfo.filecontents.Select(x => x.time).ToList(),parameters);

            Console.WriteLine("7. Peak detection and quantification\n");

            // Does not touch basePeaks, so the writer below receives that dictionary as earlier
            // code left it.
            getStartEndElutionTimeAndQuantifyPeptides(allExperiments, proteinsIndex, peptidesIndex);
            checkProteinPeptideConsistency(allExperiments, proteinsIndex, peptidesIndex, 3, 3);

            Console.WriteLine("8. writing  quantification output files\n");

            QuantificationResultWriter.writeQuantAndRateConstFiles(allExperiments, proteinsIndex, peptidesIndex, parameters,
                                                                          filestxtInfo.filecontents.LastOrDefault().BWE, basePeaks, filestxtInfo);

        }




        public static void checkProteinPeptideConsistency(ExperimentCollection allExperiments, Dictionary<string, ProteinDetailInfo> proteinsIndex,
                                                                  Dictionary<string, PeptideDetailInfo> peptidesIndex, int peptideConsistency, int proteinConsistency)
        {

        }

        /// <summary>
        /// Creates the accession entry the first time it is seen, named by the accession, then
        /// appends one value to each of four lists: experiment time, experiment index, protein
        /// position and mzML path. Each call appends exactly one value to each list, so equal
        /// positions across the lists describe the same identification. A protein found in
        /// experiments 0 and 1 at position 3 ends up with experiment indexes [0, 1], protein
        /// indexes [3, 3] and times [0, t].
        /// </summary>
        public static void updateProtienContainerDect(ExperimentCollection allExperiments, Dictionary<string, ProteinDetailInfo> proteinsIndex,
                                                             int experimentIndex, int proteinIndex)
        {
            string accession = allExperiments.ExperimentsList[experimentIndex].ProteinsList[proteinIndex].accession;
            if (!proteinsIndex.ContainsKey(accession))
            {
                proteinsIndex[accession] = new ProteinDetailInfo();
                proteinsIndex[accession].name = accession;
            }
            proteinsIndex[accession].identifiedExperimentstime.Add(allExperiments.ExperimentsList[experimentIndex].fExperimentTime);
            proteinsIndex[accession].identifiedExperimentsIndex.Add(experimentIndex);
            proteinsIndex[accession].identifiedExperiments_protienIndex.Add(proteinIndex);
            proteinsIndex[accession].nonZeroScoreIdentificationFiles.Add(allExperiments.ExperimentsList[experimentIndex].smzML);
        }


        /// <summary>
        /// Creates the peptide entry the first time its unique key is seen, storing sequence,
        /// charge, mass, NEH, the six theoretical isotope fractions and a weighted total. It then
        /// links peptide and protein both ways without duplicates and appends one value per
        /// identification to six parallel lists. The caller must register the accession through
        /// updateProtienContainerDect first, because proteinsIndex[accession] is read without a
        /// presence check. fTheoreticIsotopes needs at least six values, since M0 to M5 read
        /// indexes 0 to 5.
        /// </summary>
        public static void updatePeptideContainerDect(ExperimentCollection allExperiments, Dictionary<string, ProteinDetailInfo> proteinsIndex,
                                                             Dictionary<string, PeptideDetailInfo> peptidesIndex, int experimentIndex, int proteinIndex,
                                                             int peptideIndex, int  NEH, float[] fTheoreticIsotopes)
        {

            PeptideHolder currPeptide = allExperiments.ExperimentsList[experimentIndex].ProteinsList[proteinIndex].Peptides[peptideIndex];
            string peptideSeq = BasicFunctions.getPeptideSeq(currPeptide);
            string accession = allExperiments.ExperimentsList[experimentIndex].ProteinsList[proteinIndex].accession;
            string uniquePeptideKey = BasicFunctions.getUniquePeptideKey(currPeptide);


            if (!peptidesIndex.ContainsKey(uniquePeptideKey))
            {
                peptidesIndex[uniquePeptideKey] = new PeptideDetailInfo();
                peptidesIndex[uniquePeptideKey].Sequence = peptideSeq;
                peptidesIndex[uniquePeptideKey].charge = currPeptide.nCharge;
                peptidesIndex[uniquePeptideKey].seqMass = currPeptide.SeqMass;
                peptidesIndex[uniquePeptideKey].NEH = NEH;
                peptidesIndex[uniquePeptideKey].M0 = fTheoreticIsotopes[0];
                peptidesIndex[uniquePeptideKey].M1 = fTheoreticIsotopes[1];
                peptidesIndex[uniquePeptideKey].M2 = fTheoreticIsotopes[2];
                peptidesIndex[uniquePeptideKey].M3 = fTheoreticIsotopes[3];
                peptidesIndex[uniquePeptideKey].M4 = fTheoreticIsotopes[4];
                peptidesIndex[uniquePeptideKey].M5 = fTheoreticIsotopes[5];
                peptidesIndex[uniquePeptideKey].TotalLabeling = 0;
                // TotalLabeling is the isotope index weighted by abundance: fractions [0.5, 0.3,
                // 0.15, 0.05, 0, 0] give 0×0.5 + 1×0.3 + 2×0.15 + 3×0.05 = 0.75.
                for(int i =0; i < fTheoreticIsotopes.Length; i++)
                {
                    peptidesIndex[uniquePeptideKey].TotalLabeling += i * fTheoreticIsotopes[i];

                }
                

            }

            // Both membership checks keep the protein-peptide links free of duplicates even though
            // this method runs once per identification.
            if (!proteinsIndex[accession].peptides.Contains(uniquePeptideKey))
                proteinsIndex[accession].peptides.Add(uniquePeptideKey);

            if (!peptidesIndex[uniquePeptideKey].protiens.Contains(accession))
                peptidesIndex[uniquePeptideKey].protiens.Add(accession);



            // These six lists grow on every call, including repeat calls for a key seen before, so
            // a peptide found in both the unlabeled and the labeled copy of one file gets two
            // entries, with experiment times 0 and t.
            peptidesIndex[uniquePeptideKey].identifiedProteinsIndex.Add(proteinIndex);
            peptidesIndex[uniquePeptideKey].identifiedPeptidesIndex.Add(peptideIndex);
            peptidesIndex[uniquePeptideKey].identifiedExperimentsIndex.Add(experimentIndex);
            peptidesIndex[uniquePeptideKey].identifiedExperimentstime.Add(allExperiments.ExperimentsList[experimentIndex].fExperimentTime);
            peptidesIndex[uniquePeptideKey].identifiedExperimentstime_RT.Add(currPeptide.dRetTime);
            peptidesIndex[uniquePeptideKey].nonZeroScoreIdentificationFiles.Add(allExperiments.ExperimentsList[experimentIndex].smzML);

        }



        /// <summary>
        /// Same grouping and quantification as getStartEndElutionTimeAndQuantifyPeptides, but the
        /// grouping key is built inline instead of through BasicFunctions.getUniquePeptideKey.
        /// Grouping only merges neighbours, so it finds every duplicate only when the list is
        /// sorted by a key that agrees with this one.
        /// </summary>
        public static void getStartEndElutionTimeAndQuantifyPeptides2(ExperimentCollection allExperiments, Dictionary<string, ProteinDetailInfo> proteinsIndex,
                                                                                                                        Dictionary<string, PeptideDetailInfo> peptidesIndex)
        {



            MassIsotopomers massIsotopomersObj = new MassIsotopomers();
            TheoreticalIsotopeCalculator theoreticalMassCalculator = new TheoreticalIsotopeCalculator();
            PeakDetection peakDetection = null;
            for (int i = 0; i < allExperiments.ExperimentsList.Count; i++)
            {
                // Consecutive experiments from one file share an mzML path, because
                // readMzIdFileExtractExperiments appends the unlabeled and labeled copies
                // together. The PeakDetection object is therefore built once per file pair and
                // reused for the second copy.
                if (peakDetection == null || peakDetection.mzml.sFilemzml != allExperiments.ExperimentsList[i].smzML)
                {
                    peakDetection = new PeakDetection(allExperiments.ExperimentsList[i].smzML, (float)parameters.ElutionTimeWindow,
                                                                    parameters.MassAccuracy);
                }

                for (int jj = 0; jj < allExperiments.ExperimentsList[i].ProteinsList.Count; jj++)
                {
                    // Proteins are kept even when none of their peptides passed validation, so
                    // empty ones are skipped here and never registered in the protein index.
                    if (allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides.Count == 0)
                        continue;

                    updateProtienContainerDect(allExperiments, proteinsIndex, i, jj);

                    // kk walks the sorted peptide list one run of identical keys at a time; the
                    // inner loop measures the run length m and the outer loop jumps by it.
                    int kk =0;
                    while (kk < allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides.Count)
                    {
                        PeptideHolder currPeptide = allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk];

                        //get all the peptide with same index.
                        string uniquePeptideKey_1 = string.Format("{0}_{1}_{2}_{3}_{4}", currPeptide.Peptide, currPeptide.nCharge, Math.Truncate(currPeptide.SeqMass * 100000) * (1e-05),
                                                                                        string.Join("_", currPeptide.ModLocations),
                                                                                        string.Join("_", currPeptide.dModMasses.Select(t => Math.Truncate(t * 1000))));




                        // The window starts as the single retention time of the first
                        // identification and widens as duplicates are merged.
                        currPeptide.fStartElution = currPeptide.dRetTime;
                        currPeptide.fEndElution = currPeptide.dRetTime;
                        int m = 1;
                        while (kk + m < allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides.Count)
                        {
                            PeptideHolder currPeptide_withinLoop = allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m];
                            string uniquePeptideKey_2 = string.Format("{0}_{1}_{2}_{3}_{4}", currPeptide_withinLoop.Peptide, currPeptide_withinLoop.nCharge, Math.Truncate(currPeptide_withinLoop.SeqMass * 100000) * (1e-05),
                                                                                        string.Join("_", currPeptide_withinLoop.ModLocations),
                                                                                        string.Join("_", currPeptide_withinLoop.dModMasses.Select(t => Math.Truncate(t * 1000))));



                            // The list is sorted, so the first differing key ends the run: with
                            // keys A, A, B the run at kk = 0 has m = 2 and the next pass starts at
                            // B.
                            if (uniquePeptideKey_1 != uniquePeptideKey_2)
                                break;

                            // Retention times 30.2, 31.0 and 30.5 for one key give a window of
                            // 30.2 to 31.0 on the first holder, which also keeps the highest ion
                            // score.
                            currPeptide.fEndElution = Math.Max(currPeptide.fEndElution, allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].dRetTime);
                            currPeptide.fStartElution = Math.Min(currPeptide.fStartElution, allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].dRetTime);
                            currPeptide.dIonscore=   Math.Max(currPeptide.dIonscore, allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].dIonscore);
                            // Clearing the flag on every later duplicate leaves only the first
                            // holder of each run for QuantifyPeptides, which filters on this flag.
                            allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].bPeptidePassed = false;

                            m++;

                        }

                        // A fresh six-element array per representative peptide;
                        // updatePeptideContainerDect reads all six values as M0 to M5.
                        currPeptide.fTheoreticIsotopes = new float[6];
                        theoreticalMassCalculator.StartToComputeSequenceIsotopes(currPeptide.Peptide, currPeptide.fTheoreticIsotopes);
                        int NEH = massIsotopomersObj.NumberOfExchangeableHydrogens(currPeptide.Peptide);


                        //theoretical and experimental

                        float[] fExperimentalIsotopeDistribution = new float[6];

                        // Derives the expected isotope distribution from the theoretical one, this
                        // experiment's BWE and the peptide's NEH; unlabeled experiments carry a
                        // BWE of 0.
                        massIsotopomersObj.CalculateMIDynamics(currPeptide.fTheoreticIsotopes, fExperimentalIsotopeDistribution,
                                                                allExperiments.ExperimentsList[i].fBWE, NEH);

                        
                            
                        peakDetection.getQuantification(currPeptide, fExperimentalIsotopeDistribution, allExperiments.ExperimentsList[i].fExperimentTime,0);
                        // kk is the position of the run's first holder, the one carrying the
                        // merged window, so the index records point at the representative and not
                        // at the cleared duplicates.
                        updatePeptideContainerDect(allExperiments, proteinsIndex, peptidesIndex, i, jj, kk, NEH, currPeptide.fTheoreticIsotopes);


                        //move kk forward by m
                        kk += m;
                    }
                }
            }
        }



     




        /// <summary>
        /// For each experiment, quantifies only the peptides still marked as passed, using the
        /// theoretical isotopes stored earlier and the experiment's BWE. Experiments with time 0,
        /// which include every unlabeled copy, go through the longer getQuantification overload
        /// that also receives the whole collection, NEH and BWE. Others use the shorter overload
        /// with the experiment index.
        /// </summary>
        public static void QuantifyPeptides(ExperimentCollection allExperiments, Dictionary<string, ProteinDetailInfo> proteinsIndex,
                                                                                                                        Dictionary<string, PeptideDetailInfo> peptidesIndex)
        {


            MassIsotopomers massIsotopomersObj = new MassIsotopomers();
            PeakDetection peakDetection = null;
            for (int i = 0; i < allExperiments.ExperimentsList.Count; i++)
            {
                if (peakDetection == null || peakDetection.mzml.sFilemzml != allExperiments.ExperimentsList[i].smzML)
                {
                    peakDetection = new PeakDetection(allExperiments.ExperimentsList[i].smzML, (float)parameters.ElutionTimeWindow,
                                                                    parameters.MassAccuracy);
                    // Recorded only when a new PeakDetection is built, so each mzML path gets one
                    // base peak value per run of consecutive experiments using it; a later
                    // non-adjacent repeat of the same path overwrites it.
                    basePeaks[allExperiments.ExperimentsList[i].smzML] = peakDetection.mzml.fCurrentBasePeak_Ab;
                }

                for (int jj = 0; jj < allExperiments.ExperimentsList[i].ProteinsList.Count; jj++)
                {
                    if (allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides.Count == 0)
                        continue;

                    // Where keeps the representatives left by grouping, and ToList builds that
                    // filtered set before the loop body runs.
                    foreach (PeptideHolder peptide in allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides.Where(x=>x.bPeptidePassed).ToList())
                    {
                        int NEH = massIsotopomersObj.NumberOfExchangeableHydrogens(peptide.Peptide);

                        //theoretical and experimental
                        float[] fExperimentalIsotopeDistribution = new float[6];

                        // peptide.fTheoreticIsotopes must already be filled by
                        // getStartEndElutionTimeOfPeptides, otherwise this call receives whatever
                        // the holder holds for that field.
                        massIsotopomersObj.CalculateMIDynamics(peptide.fTheoreticIsotopes, fExperimentalIsotopeDistribution,
                                                                allExperiments.ExperimentsList[i].fBWE, NEH);


                        // Progress output, one line per quantified peptide, with accession,
                        // sequence, charge, mass and experiment time.
                        Console.WriteLine(string.Format("{0},{1}, {2},{3} Time: {4}", allExperiments.ExperimentsList[i].ProteinsList[jj].accession, peptide.Peptide,
                                                                                       peptide.nCharge, peptide.SeqMass,
                                                                                       allExperiments.ExperimentsList[i].fExperimentTime));

                        // Time 0 marks the unlabeled copies that readMzIdFileExtractExperiments
                        // creates, and also a labeled file whose own time in files.txt is 0, which
                        // then takes the same branch.
                        if (allExperiments.ExperimentsList[i].fExperimentTime != 0)
                        {

                            peakDetection.getQuantification(peptide, fExperimentalIsotopeDistribution, 
                                                                     allExperiments.ExperimentsList[i].fExperimentTime, i);

                        }
                        else
                        {

                            peakDetection.getQuantification(peptide, fExperimentalIsotopeDistribution,
                                                                    allExperiments.ExperimentsList[i].fExperimentTime,
                                                                      i, allExperiments, NEH, 
                                                                      allExperiments.ExperimentsList[i].fBWE);
                        }

                    }

                }
            }
        }
        /// <summary>
        /// Groups repeated identifications of each peptide into one elution window and quantifies
        /// the representative in the same pass. Proteins and peptides are registered in the indexes
        /// as it goes. The grouping key is the same BasicFunctions.getUniquePeptideKey used to sort
        /// peptides in readMzIdFileExtractExperiments, so every duplicate in a protein list is
        /// adjacent and gets merged.
        /// </summary>
        public static void getStartEndElutionTimeAndQuantifyPeptides (ExperimentCollection allExperiments, Dictionary<string, ProteinDetailInfo> proteinsIndex,
                                                                                                                        Dictionary<string, PeptideDetailInfo> peptidesIndex)
        {



            MassIsotopomers massIsotopomersObj = new MassIsotopomers();
            TheoreticalIsotopeCalculator theoreticalMassCalculator = new TheoreticalIsotopeCalculator();
            PeakDetection peakDetection = null;
            for (int i = 0; i < allExperiments.ExperimentsList.Count; i++)
            {
                if (peakDetection == null || peakDetection.mzml.sFilemzml != allExperiments.ExperimentsList[i].smzML)
                {
                    peakDetection = new PeakDetection(allExperiments.ExperimentsList[i].smzML, (float)parameters.ElutionTimeWindow,
                                                                    parameters.MassAccuracy);
                }

                for (int jj = 0; jj < allExperiments.ExperimentsList[i].ProteinsList.Count; jj++)
                {
                    if (allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides.Count == 0)
                        continue;

                    // Must run before updatePeptideContainerDect below, which reads
                    // proteinsIndex[accession] without creating it.
                    updateProtienContainerDect(allExperiments, proteinsIndex, i, jj);

                    int kk =0;
                    while (kk < allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides.Count)
                    {
                        PeptideHolder currPeptide = allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk];

                        //get all the peptide with same index.
                        string uniquePeptideKey_1 = BasicFunctions.getUniquePeptideKey(currPeptide);




                        currPeptide.fStartElution = currPeptide.dRetTime;
                        currPeptide.fEndElution = currPeptide.dRetTime;
                        int m = 1;
                        while (kk + m < allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides.Count)
                        {
                            PeptideHolder x = allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m];
                            string uniquePeptideKey_2 = BasicFunctions.getUniquePeptideKey(x);



                            if (uniquePeptideKey_1 != uniquePeptideKey_2)
                                break;

                            // The merged window and best ion score are written to the run's first
                            // holder only; the other holders in the run keep their single
                            // retention times.
                            currPeptide.fEndElution = Math.Max(currPeptide.fEndElution, allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].dRetTime);
                            currPeptide.fStartElution = Math.Min(currPeptide.fStartElution, allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].dRetTime);
                            currPeptide.dIonscore=   Math.Max(currPeptide.dIonscore, allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].dIonscore);
                            allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].bPeptidePassed = false;

                            m++;

                        }

                        currPeptide.fTheoreticIsotopes = new float[6];
                        theoreticalMassCalculator.StartToComputeSequenceIsotopes(currPeptide.Peptide, currPeptide.fTheoreticIsotopes);
                        int NEH = massIsotopomersObj.NumberOfExchangeableHydrogens(currPeptide.Peptide);


                        //theoretical and experimental

                        float[] fExperimentalIsotopeDistribution = new float[6];

                        massIsotopomersObj.CalculateMIDynamics(currPeptide.fTheoreticIsotopes, fExperimentalIsotopeDistribution,
                                                                allExperiments.ExperimentsList[i].fBWE, NEH);

                        

                        // The trailing 0 fills the overload's index argument for every experiment
                        // here, whereas QuantifyPeptides passes the experiment index.
                        peakDetection.getQuantification(currPeptide, fExperimentalIsotopeDistribution, 
                            allExperiments.ExperimentsList[i].fExperimentTime,0);
                        updatePeptideContainerDect(allExperiments, proteinsIndex, peptidesIndex, i, jj, kk, NEH, currPeptide.fTheoreticIsotopes);


                        //move kk forward by m
                        kk += m;
                    }
                }
            }
        }




        /// <summary>
        /// Step 5 of Main: the same run-by-run grouping as the quantifying variants but without
        /// peak detection, so no spectra are loaded. For each run it sets the elution window and
        /// the best score on the first holder, clears the pass flag on the rest, and stores the
        /// theoretical isotopes and NEH. It then registers the protein and the peptide in the two
        /// indexes. QuantifyPeptides depends on the isotopes and flags left here.
        /// </summary>
        public static void getStartEndElutionTimeOfPeptides(ExperimentCollection allExperiments, Dictionary<string, ProteinDetailInfo> proteinsIndex,
                                                            Dictionary<string, PeptideDetailInfo> peptidesIndex)
        {



            MassIsotopomers massIsotopomersObj = new MassIsotopomers();
            TheoreticalIsotopeCalculator theoreticalMassCalculator = new TheoreticalIsotopeCalculator();
            for (int i = 0; i < allExperiments.ExperimentsList.Count; i++)
            {

                for (int jj = 0; jj < allExperiments.ExperimentsList[i].ProteinsList.Count; jj++)
                {
                    if (allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides.Count == 0)
                        continue;

                    // Registered once per experiment and protein that still has peptides, so the
                    // protein's lists gain one entry per experiment in which it appears.
                    updateProtienContainerDect(allExperiments, proteinsIndex, i, jj);

                    int kk = 0;
                    while (kk < allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides.Count)
                    {
                        PeptideHolder currPeptide = allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk];

                        //get all the peptide with same index.
                        string uniquePeptideKey_1 = BasicFunctions.getUniquePeptideKey(currPeptide);




                        currPeptide.fStartElution = currPeptide.dRetTime;
                        currPeptide.fEndElution = currPeptide.dRetTime;
                        int m = 1;
                        while (kk + m < allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides.Count)
                        {
                            string uniquePeptideKey_2 = BasicFunctions.getUniquePeptideKey(allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m]);
                            



                            if (uniquePeptideKey_1 != uniquePeptideKey_2)
                                break;

                            currPeptide.fEndElution = Math.Max(currPeptide.fEndElution, allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].dRetTime);
                            currPeptide.fStartElution = Math.Min(currPeptide.fStartElution, allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].dRetTime);
                            currPeptide.dIonscore = Math.Max(currPeptide.dIonscore, allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].dIonscore);
                            // A cleared flag is the only mark a duplicate carries; later steps
                            // find the representatives through it.
                            allExperiments.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].bPeptidePassed = false;

                            m++;

                        }



                        // Stored on the holder because QuantifyPeptides reads these isotopes again
                        // instead of recomputing them.
                        currPeptide.fTheoreticIsotopes = new float[6];
                        theoreticalMassCalculator.StartToComputeSequenceIsotopes(currPeptide.Peptide, currPeptide.fTheoreticIsotopes);
                        int NEH = massIsotopomersObj.NumberOfExchangeableHydrogens(currPeptide.Peptide);


                        // Receives kk, the first holder of the run, so the index points at the
                        // holder that now carries the merged elution window.
                        updatePeptideContainerDect(allExperiments, proteinsIndex, peptidesIndex, i, jj, kk, NEH, currPeptide.fTheoreticIsotopes);


                        //move kk forward by m
                        kk += m;
                    }
                }
            }
        }


        /// <summary>
        /// Variant for two separate collections, such as those built by the two-collection
        /// readMzIdFileExtractExperiments: grouping and quantification run over the unlabeled
        /// collection only. The protein is registered from both collections at the same experiment
        /// and protein positions. It therefore requires the labeled collection to have the same
        /// shape, a protein at every [i][jj] that exists in the unlabeled one.
        /// </summary>
        public static void getStartEndElutionTimeAndQuantifyPeptides(ExperimentCollection allExperiments_unlabled,  ExperimentCollection allExperiments_labled, Dictionary<string, ProteinDetailInfo> proteinsIndex,
                                                                                                                        Dictionary<string, PeptideDetailInfo> peptidesIndex)
        {



            MassIsotopomers massIsotopomersObj = new MassIsotopomers();
            TheoreticalIsotopeCalculator theoreticalMassCalculator = new TheoreticalIsotopeCalculator();
            PeakDetection peakDetection = null;
            for (int i = 0; i < allExperiments_unlabled.ExperimentsList.Count; i++)
            {
                if (peakDetection == null || peakDetection.mzml.sFilemzml != allExperiments_unlabled.ExperimentsList[i].smzML)
                {
                    peakDetection = new PeakDetection(allExperiments_unlabled.ExperimentsList[i].smzML, (float)parameters.ElutionTimeWindow,
                                                                    parameters.MassAccuracy);
                }

                for (int jj = 0; jj < allExperiments_unlabled.ExperimentsList[i].ProteinsList.Count; jj++)
                {
                    if (allExperiments_unlabled.ExperimentsList[i].ProteinsList[jj].Peptides.Count == 0)
                        continue;

                    updateProtienContainerDect(allExperiments_unlabled, proteinsIndex, i, jj);
                    // Adds the labeled copy's time and mzML path to the same accession, so each
                    // protein entry gets two records per experiment position.
                    updateProtienContainerDect(allExperiments_labled, proteinsIndex, i, jj);

                    int kk = 0;
                    while (kk < allExperiments_unlabled.ExperimentsList[i].ProteinsList[jj].Peptides.Count)
                    {
                        PeptideHolder currPeptide = allExperiments_unlabled.ExperimentsList[i].ProteinsList[jj].Peptides[kk];

                        //get all the peptide with same index.
                        string uniquePeptideKey_1 = BasicFunctions.getUniquePeptideKey(currPeptide);




                        currPeptide.fStartElution = currPeptide.dRetTime;
                        currPeptide.fEndElution = currPeptide.dRetTime;
                        int m = 1;
                        while (kk + m < allExperiments_unlabled.ExperimentsList[i].ProteinsList[jj].Peptides.Count)
                        {
                            string uniquePeptideKey_2 = BasicFunctions.getUniquePeptideKey( allExperiments_unlabled.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m]);



                            if (uniquePeptideKey_1 != uniquePeptideKey_2)
                                break;

                            currPeptide.fEndElution = Math.Max(currPeptide.fEndElution, allExperiments_unlabled.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].dRetTime);
                            currPeptide.fStartElution = Math.Min(currPeptide.fStartElution, allExperiments_unlabled.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].dRetTime);
                            currPeptide.dIonscore = Math.Max(currPeptide.dIonscore, allExperiments_unlabled.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].dIonscore);
                            allExperiments_unlabled.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].bPeptidePassed = false;
                            allExperiments_unlabled.ExperimentsList[i].ProteinsList[jj].Peptides[kk + m].bPeptidePassed = false;

                            m++;

                        }

                        // currPeptide is this same element, so these assignments keep the values
                        // already set on it.
                        allExperiments_unlabled.ExperimentsList[i].ProteinsList[jj].Peptides[kk].fStartElution = currPeptide.fStartElution;
                        allExperiments_unlabled.ExperimentsList[i].ProteinsList[jj].Peptides[kk].fEndElution = currPeptide.fEndElution;
                        allExperiments_unlabled.ExperimentsList[i].ProteinsList[jj].Peptides[kk].dIonscore = currPeptide.dIonscore;
                        currPeptide.fTheoreticIsotopes = new float[6];
                        theoreticalMassCalculator.StartToComputeSequenceIsotopes(currPeptide.Peptide, currPeptide.fTheoreticIsotopes);
                        int NEH = massIsotopomersObj.NumberOfExchangeableHydrogens(currPeptide.Peptide);


                        //theoretical and experimental

                        float[] fExperimentalIsotopeDistribution = new float[6];

                        massIsotopomersObj.CalculateMIDynamics(currPeptide.fTheoreticIsotopes, fExperimentalIsotopeDistribution,
                                                                allExperiments_unlabled.ExperimentsList[i].fBWE, NEH);

                        // Every experiment read here is an unlabeled copy with BWE 0, and the
                        // quantification call uses the time stored on it.
                        peakDetection.getQuantification(currPeptide, fExperimentalIsotopeDistribution,
                            allExperiments_unlabled.ExperimentsList[i].fExperimentTime, 0);
                        updatePeptideContainerDect(allExperiments_unlabled, proteinsIndex, peptidesIndex, i, jj, kk, NEH, currPeptide.fTheoreticIsotopes);


                        //move kk forward by m
                        kk += m;
                    }
                }
            }
        }






        /// <summary>
        /// Accepts exactly one argument containing "files.txt" and uses the text before it as the
        /// working folder: "C:\run\files.txt" gives "C:\run\", and a bare "files.txt" gives an
        /// empty string, which falls back to the current directory. Also refuses to run if that
        /// folder already holds any file with extension ".csv". The extension comparison is exact,
        /// so ".CSV" files are not counted.
        /// </summary>
        public static bool checkInputsAndSetWorkingDirectory(string[] args)
        {
            // A path such as "files.txt.bak" also passes, because the test is Contains and not a
            // suffix match.
            if ((args.Length != 1) || (!args[0].Contains("files.txt")))
            {
                Console.WriteLine("please provide an input text file.\nYour command should look like:\n> d2ome.exe files.txt\n");
                return false;
            }
            // set current directory to be wherever the input filename directory is with an ending "\"
            string inputDirectory = args[0].Replace("files.txt", "").Trim();
            // Prints the length of the derived folder and then the folder itself, which shows when
            // the empty-string fallback is about to be taken.
            Console.WriteLine("new path" + inputDirectory.Length.ToString());
            Console.WriteLine(inputDirectory);
            if(inputDirectory.Length==0)
            {
                inputDirectory = Directory.GetCurrentDirectory();
            }
            // Changing the process directory is what lets later relative paths such as quant.state
            // resolve next to files.txt.
            Directory.SetCurrentDirectory(inputDirectory);

            // check whether .csv exists
            DirectoryInfo hdDirectoryInWhichToSearch = new DirectoryInfo(inputDirectory);
            // Output .csv files would mix with earlier results, so the run stops before reading
            // anything when any are present.
            if (hdDirectoryInWhichToSearch.GetFiles().ToList().Where(x => x.Extension == ".csv").Count() > 0)
            {
                Console.WriteLine("\n\n================\nPlease remove all the *.csv files from this directory and run again!\n================\n\n");
                return false;

            }
            return true;
        }


        /// <summary>
        /// Copies the identification fields into a new holder; the entry's bpassThreshold becomes
        /// bPeptide_ID_FDR. The modification masses and locations are copied into new lists, so the
        /// two holders made from one entry do not share them. This matters because the
        /// labeling-channel updates rewrite dModMasses on one holder and must leave the other
        /// alone.
        /// </summary>
        public static PeptideHolder getPeptideHolder(PeptideEntry peptideEntry)
        {
            PeptideHolder peptideHolder = new PeptideHolder();

            peptideHolder.dIonscore = peptideEntry.dIonscore;
            peptideHolder.bUniquePeptide = peptideEntry.bUniquePeptide;
            peptideHolder.dRetTime = peptideEntry.dRetTime;
            peptideHolder.Peptide = peptideEntry.Peptide;
            peptideHolder.nScan = peptideEntry.nScan;
            peptideHolder.nCharge = peptideEntry.nCharge;
            peptideHolder.SeqMass = peptideEntry.SeqMass;
            peptideHolder.SpecMass = peptideEntry.SpecMass;
            peptideHolder.dExpect = peptideEntry.dExpect;
            peptideHolder.bPeptide_ID_FDR = peptideEntry.bpassThreshold;



            // Allocated empty, with two rows of six isotope values.
            peptideHolder.dIsotopes = new double[2, 6];
            peptideHolder.w = new double[12];

            peptideHolder.dModMasses = new List<double>();
            peptideHolder.ModLocations = new List<int>();
            foreach (var x in peptideEntry.dModMasses)
                peptideHolder.dModMasses.Add(x);
            foreach (var y in (peptideEntry.ModLocations))
                peptideHolder.ModLocations.Add(y);

            // Every holder starts as passed; only the grouping steps clear the flag, on repeated
            // identifications.
            peptideHolder.bPeptidePassed = true;
            return peptideHolder;

        }
        /// <summary>
        /// Copies the protein-level fields and gives each set its own empty peptide list, so the
        /// unlabeled and labeled sets made from one entry fill separate lists.
        /// </summary>
        public static ProteinSet getProteinSet(ProteinEntry proteinEntry)
        {
            ProteinSet proteinSet = new ProteinSet()
            {
                Peptides = new List<PeptideHolder>(),
                accession = proteinEntry.accession,
                description = proteinEntry.description,
                ProteinScore = proteinEntry.ProteinScore,
                SeqCoverage = proteinEntry.SeqCoverage,
                nSpectralCount = proteinEntry.nSpectralCount,
                nDistinctSequences = proteinEntry.nDistinctSequences,
                nSeqLength = proteinEntry.nSeqLength,
                ProteinMass = proteinEntry.ProteinMass,
                bProteinPassed = true

            };
            return proteinSet;

        }

        /// <summary>
        /// Works out which dimethyl channel the identified mass belongs to by computing the bare
        /// sequence m/z and testing it plus each channel's per-charge mass against the unlabeled
        /// SeqMass within 15 ppm, in the order light, intermediate, heavy. A light match lifts the
        /// labeled holder to the intermediate mass. An intermediate or heavy match lowers the
        /// unlabeled holder to the light mass. With no match both holders are left unchanged. The
        /// first channel that matches decides the case.
        /// </summary>
        public static void updateMassValuesOfaPeptideBasedOnLabelingChannel0(PeptideHolder unlabled, PeptideHolder labled)
        {
            int precisionInPPm = 15;
            /*
            The only labeling in peptides are 0,4,8
            Light 28.0313 (*2)
            Intermediate 32.0564 (*2)
            Heavy 36.0757 (*2)
            SILAC 4.0251 (*2)

            mass difference in PPM
            LightChannel 0
            IntermediateChannel = 1142.86
            HeavyChannel=  2285.796553666530
            */



            double f1 = BasicFunctions.computeMassOfDimethylLabelingChannels(Constants.Dimethyl_labeling_Channel.Light) / labled.nCharge;
            // Dividing by charge turns each channel mass into an m/z shift, the same scale as the
            // sequence m/z computed below.
            double f2 = BasicFunctions.computeMassOfDimethylLabelingChannels(Constants.Dimethyl_labeling_Channel.Intermediate) / labled.nCharge;
            double f3 = BasicFunctions.computeMassOfDimethylLabelingChannels(Constants.Dimethyl_labeling_Channel.Heavy) / labled.nCharge;

            Peptide p = new Peptide();
            p.Compute_Peptide_Sequence_mass(unlabled.Peptide, unlabled.nCharge);
            double fsm = p.d_mz;
            if (BasicFunctions.getMassDiffInPPM(fsm + f1, unlabled.SeqMass) <= precisionInPPm)  // get unlabled:: LightChannel
            {
                labled.SeqMass += (f2 - f1);
                labled.SpecMass += (f2 - f1);
            }
            else if (BasicFunctions.getMassDiffInPPM(fsm + f2, unlabled.SeqMass) <= precisionInPPm) // get unlabled:: IntermediateChannel
            {
                unlabled.SeqMass -= (f2 - f1);
                unlabled.SpecMass -= (f2 - f1);

            }
            else if (BasicFunctions.getMassDiffInPPM(fsm + f3, unlabled.SeqMass) <= precisionInPPm) // get unlabled:: HeavyChannel
            {

                unlabled.SeqMass -= (f3 - f1);
                unlabled.SpecMass -= (f3 - f1);

            }





        }


        /// <summary>
        /// Finds the first modification mass within 10 ppm of a channel mass, testing light, then
        /// intermediate, then heavy for each modification before moving on. Only that one
        /// modification and the masses are adjusted: a light match moves the labeled holder to
        /// intermediate, and an intermediate or heavy match moves the unlabeled holder to light.
        /// With no match nothing changes.
        /// </summary>
        public static void updateMassValuesOfaPeptideBasedOnLabelingChannel1(PeptideHolder unlabled, PeptideHolder labled)
        {
            double lc = BasicFunctions.computeMassOfDimethylLabelingChannels(Constants.Dimethyl_labeling_Channel.Light);
            double ic = BasicFunctions.computeMassOfDimethylLabelingChannels(Constants.Dimethyl_labeling_Channel.Intermediate);
            double hc = BasicFunctions.computeMassOfDimethylLabelingChannels(Constants.Dimethyl_labeling_Channel.Heavy);

            bool lcMatch = false;
            bool icMatch = false;
            bool hcMatch = false;

            int matchindex = -1;
            for (int jj = 0; jj < labled.dModMasses.Count; jj++)
            {
                if (BasicFunctions.getMassDiffInPPM(labled.dModMasses[jj],lc) < 10)
                {
                    lcMatch = true;
                    matchindex = jj;
                    break;
                }
                else if (BasicFunctions.getMassDiffInPPM(labled.dModMasses[jj], ic) < 10)
                {
                    icMatch = true;
                    matchindex = jj;
                    break;
                }
                else if (BasicFunctions.getMassDiffInPPM(labled.dModMasses[jj], hc) < 10)
                {
                    hcMatch = true;
                    matchindex = jj;
                    break;
                }

            }

            if(lcMatch)
            {
                // The shift is divided by charge because SeqMass and SpecMass are on the m/z
                // scale: a doubly charged peptide moves by half the channel difference.
                labled.SeqMass += (ic - lc) / (labled.nCharge);
                labled.SpecMass += (ic - lc) / (labled.nCharge);
                labled.dModMasses[matchindex] = ic;

            }
            else  if (icMatch)
            {
                unlabled.SeqMass -= (ic - lc) / (labled.nCharge);
                unlabled.SpecMass -= (ic - lc) / (labled.nCharge);
                // matchindex was found in the labeled holder's list and applied to the unlabeled
                // one, which is only valid when both lists match, as they do when both holders
                // come from the same entry through getPeptideHolder.
                unlabled.dModMasses[matchindex] = lc;
            }
            else if (hcMatch)
            {
                unlabled.SeqMass -= (hc - lc) / (labled.nCharge);
                unlabled.SpecMass -= (hc - lc) / (labled.nCharge);
                unlabled.dModMasses[matchindex] = lc;

            }


        }


        /// <summary>
        /// Decides the channel from the first modification mass within 5 ppm. Every modification in
        /// that channel is then moved: the labeled holder goes from light to intermediate, or the
        /// unlabeled holder goes from intermediate or heavy to light. Each moved site shifts
        /// SeqMass and SpecMass by the mass difference divided by charge. For a doubly charged
        /// peptide labeled at the N-terminus and on a lysine, both light with channel difference Δ,
        /// the labeled mass rises by Δ/2 twice, Δ in total. Returns false when there are no
        /// modifications or the first matches no channel.
        /// </summary>
        public static bool updateMassValuesOfaPeptideBasedOnLabelingChannel(PeptideHolder unlabled, PeptideHolder labled)
        {
            int precisionInPPm = 5;
            /*
            The only labeling in peptides are 0,4,8
            Light 28.0313 (*2)
            Intermediate 32.0564 (*2)
            Heavy 36.0757 (*2)
            SILAC 4.0251 (*2)

            mass difference in PPM
            LightChannel 0
            IntermediateChannel = 1142.86
            HeavyChannel=  2285.796553666530
            */
            //check whether label is present or not, the first modification is 
            bool LightLabled = false; bool IntermediateLabled = false; bool HeavyLabled = false;
            // With no modifications all three flags stay false, and the single-collection reader
            // drops the peptide.
            if (labled.ModLocations.Count() > 0)
            {
                // in Unmapped case, modmass remains the same, and , Locations = 0, Only Sequence Estimation for labled[SeqMass] changes, as dimetle labled has positive modification mass. So, we have to remove this dimetle mass modification from the labled sequence mass.

                if (BasicFunctions.getMassDiffInPPM(labled.dModMasses[0], Constants.massDiff_LightChannel_mascot) < precisionInPPm)
                {
                    LightLabled = true;

                    // Only modifications in the same channel as the first are converted; a
                    // modification in another channel keeps its mass and adds no shift.
                    for (int y = 0; y < labled.dModMasses.Count(); y++)
                    {
                        if (BasicFunctions.getMassDiffInPPM(labled.dModMasses[y], Constants.massDiff_LightChannel_mascot) < precisionInPPm)
                        {//convert current Modification Mass to Intermediate level
                            labled.dModMasses[y] = Constants.massDiff_IntermediateChannel_mascot;

                            //a= a - ModMass(intermediate) + ModMass(Light), as Peptide is a combinations of AA masses and constant H2O. H2O stays unchanged so, Amino acids Masses need to be updatede.
                            labled.SeqMass += ((Constants.massDiff_IntermediateChannel_mascot - Constants.massDiff_LightChannel_mascot) / labled.nCharge);
                            labled.SpecMass += ((Constants.massDiff_IntermediateChannel_mascot - Constants.massDiff_LightChannel_mascot) / labled.nCharge);
                        }
                    }
                }
                else if (BasicFunctions.getMassDiffInPPM(labled.dModMasses[0], Constants.massDiff_IntermediateChannel_mascot) < precisionInPPm)
                {

                    IntermediateLabled = true;
                    for (int y = 0; y < labled.dModMasses.Count(); y++)
                    {
                        if (BasicFunctions.getMassDiffInPPM(labled.dModMasses[y], Constants.massDiff_IntermediateChannel_mascot) < precisionInPPm)
                        {
                            // Index y comes from the labeled list and is applied to the unlabeled
                            // list, relying on the two holders carrying identical modification
                            // lists when this runs.
                            unlabled.dModMasses[y] = Constants.massDiff_LightChannel_mascot;
                            unlabled.SeqMass -= (Constants.massDiff_IntermediateChannel_mascot - Constants.massDiff_LightChannel_mascot) / labled.nCharge;
                            unlabled.SpecMass -= (Constants.massDiff_IntermediateChannel_mascot - Constants.massDiff_LightChannel_mascot) / labled.nCharge;

                        }
                    }

                }
                else if (BasicFunctions.getMassDiffInPPM(labled.dModMasses[0], Constants.massDiff_HeavyChannel_mascot) < precisionInPPm)
                {
                    HeavyLabled = true;

                    for (int y = 0; y < labled.dModMasses.Count(); y++)
                    {
                        if (BasicFunctions.getMassDiffInPPM(labled.dModMasses[y], Constants.massDiff_HeavyChannel_mascot) < precisionInPPm)
                        {
                            //convert the heavy modification mass to the light one for unlabled
                            unlabled.dModMasses[y] = Constants.massDiff_LightChannel_mascot;

                            //Updating Sequence mass (after updating staists)
                            unlabled.SeqMass -= (Constants.massDiff_HeavyChannel_mascot - Constants.massDiff_LightChannel_mascot) / labled.nCharge;
                            unlabled.SpecMass -= (Constants.massDiff_HeavyChannel_mascot - Constants.massDiff_LightChannel_mascot) / labled.nCharge;

                        }
                    }
                }
            }
            // At most one flag can be true because the branches are exclusive, so the result is
            // just whether any channel was recognised.
            return LightLabled | IntermediateLabled | HeavyLabled;

        }

        /// <summary>
        /// Accepts an entry only if it has a modification at location 0 and the mass at index 0 of
        /// dModMasses is within 15 ppm of one of the three channel masses. If the sequence has a K
        /// anywhere, it also needs a modification at the location equal to the sequence length,
        /// that location last in the list, and a channel mass at the matching index. For "PEPTIDEK"
        /// (length 8) locations [0, 8] with two channel masses pass, and [0] alone fails. Any
        /// exception, such as an empty mass list, counts as rejection.
        /// </summary>
        public static bool isVaidPeptideEntry(PeptideEntry peptideEntry)
        {
            try
            {
                //make Ture if there is any Modification for N-terminus

                bool n_term_mod_at_nterm = peptideEntry.ModLocations.Contains(0);
                n_term_mod_at_nterm &= (((BasicFunctions.getMassDiffInPPM(peptideEntry.dModMasses[0], Constants.massDiff_LightChannel_mascot) < 15) ||
                                        (BasicFunctions.getMassDiffInPPM(peptideEntry.dModMasses[0], Constants.massDiff_IntermediateChannel_mascot) < 15)) ||
                                        (BasicFunctions.getMassDiffInPPM(peptideEntry.dModMasses[0], Constants.massDiff_HeavyChannel_mascot) < 15));

                //make true if there is any Modification for C-terminus
                if (peptideEntry.Peptide.Contains("K"))
                {
                    // The check uses the full sequence length whatever the position of the K:
                    // "AKPR" (length 4) also needs a modification at location 4.
                    n_term_mod_at_nterm &= peptideEntry.ModLocations.Contains(peptideEntry.Peptide.Length);
                    n_term_mod_at_nterm &= peptideEntry.ModLocations[peptideEntry.ModLocations.Count() - 1] == peptideEntry.Peptide.Length;
                    n_term_mod_at_nterm &= (((BasicFunctions.getMassDiffInPPM(peptideEntry.dModMasses[peptideEntry.ModLocations.Count() - 1],
                                           Constants.massDiff_LightChannel_mascot) < 15) ||
                           (BasicFunctions.getMassDiffInPPM(peptideEntry.dModMasses[peptideEntry.ModLocations.Count() - 1],
                                           Constants.massDiff_IntermediateChannel_mascot) < 15)) ||
                           (BasicFunctions.getMassDiffInPPM(peptideEntry.dModMasses[peptideEntry.ModLocations.Count() - 1],
                                           Constants.massDiff_HeavyChannel_mascot) < 15));

                }

                return n_term_mod_at_nterm;
            }
            catch (Exception)
            {
                // Indexing into an empty or shorter modification list throws here, and such
                // entries are simply rejected.
                return false;

            }


        }

        /// <summary>
        /// Parses one mzIdentML file and builds two parallel experiments from it, unlabeled and
        /// labeled, with the same proteins in the same order. A peptide entry is kept only if it
        /// passes isVaidPeptideEntry and its labeling channel is recognised, and then in both sets
        /// at once, so the two sets stay aligned. Each peptide list is sorted by the unique peptide
        /// key, which the grouping loops need so that duplicates sit side by side. Both experiments
        /// are appended to the one collection, unlabeled first.
        /// </summary>
        public static void readMzIdFileExtractExperiments(string mzIdFilePath, string mzMlFilePath, float experimentTime, float bwe, ExperimentCollection allExperiments)
        {
            ProteinCollection experiment = new ProteinCollection();
            ProteinCollection experiment_b = new ProteinCollection();
            experiment.ProteinsList = new List<ProteinSet>();
            experiment_b.ProteinsList = new List<ProteinSet>();
            mzIdentML mzid = new mzIdentML(mzIdFilePath);
            // Must run before ProteinResultList is read; the loop below reads proteins and their
            // peptide entries from it.
            mzid.ReadProteins_mzIdent_2();
            //old logic was storing all the peptides under one protein group, this also allows peptides to be called unique  to protein group if they do not occur in other protein group as well.  

            for (int i = 0; i < mzid.ProteinResultList.Count; i++)
            {
                var protein = mzid.ProteinResultList[i];
                // Two separate sets from one protein entry, so adding a peptide to one never adds
                // it to the other.
                ProteinSet pro_unlabled = getProteinSet(protein);
                ProteinSet pro_labled = getProteinSet(protein);

                for (int j = 0; j < mzid.ProteinResultList[i].PeptideList.Count; j++)
                {
                    PeptideEntry peptideEntry = mzid.ProteinResultList[i].PeptideList[j];
                    if (isVaidPeptideEntry(peptideEntry))
                    {
                        PeptideHolder currPeptide_unlabled = getPeptideHolder(peptideEntry);
                        PeptideHolder currPeptide_labled = getPeptideHolder(peptideEntry);


                        currPeptide_unlabled.Protein = protein.accession;
                        currPeptide_labled.Protein = protein.accession;


                        // Adjusts the two holders' masses toward the light and intermediate
                        // channels and keeps them only when a channel was recognised, so
                        // unrecognised peptides are dropped from both sets together.
                        if(updateMassValuesOfaPeptideBasedOnLabelingChannel(currPeptide_unlabled, currPeptide_labled))
                        {
                              pro_unlabled.Peptides.Add(currPeptide_unlabled);
                              pro_labled.Peptides.Add(currPeptide_labled);

                        }
                    }






                }

                //idLevel_experimentPeptideHolder
                pro_unlabled.ProteinIDnumber = -1; //will be updated in default constructor for peptides
                pro_labled.ProteinIDnumber = -1; //will be updated in default constructor for peptides

                //order the peptide, just to have better readablity
                pro_unlabled.Peptides = pro_unlabled.Peptides.OrderBy(x =>  BasicFunctions.getUniquePeptideKey(x)).ToList();
                pro_labled.Peptides = pro_labled.Peptides.OrderBy(x => BasicFunctions.getUniquePeptideKey(x)).ToList();

                // A protein is added even when none of its peptides survived; later loops skip
                // proteins with empty peptide lists.
                experiment.ProteinsList.Add(pro_unlabled);
                experiment_b.ProteinsList.Add(pro_labled);



            }

            // add some file specific information to experiment "meta data"

            //experiment_0 in this case correspond to unlabled experiment.
            experiment.sExperimentFile = mzIdFilePath;
            experiment.smzML = mzMlFilePath;
            // Time 0 is what QuantifyPeptides tests to send a peptide to the longer quantification
            // overload, and BWE 0 gives this copy no labeling in CalculateMIDynamics.
            experiment.fExperimentTime = 0;
            experiment.fBWE = 0;


            // add some file specific information to experiment_b
            experiment_b.sExperimentFile = mzIdFilePath;

            //for peakDetection, it contains the information about scan by retetion time,  We can not acesss this through mzid file.
            experiment_b.smzML = mzMlFilePath;
            // The labeled copy takes the time and BWE given for this file in files.txt.
            experiment_b.fExperimentTime = experimentTime;
            experiment_b.fBWE = bwe;

            // Unlabeled then labeled, one after the other with the same mzML path; the quantifying
            // loops depend on this to reuse one PeakDetection for both.
            allExperiments.ExperimentsList.Add(experiment);
            allExperiments.ExperimentsList.Add(experiment_b);


        }

        /// <summary>
        /// Two-collection variant: builds the same pair of experiments but appends them to separate
        /// collections, so a file's unlabeled and labeled experiments share one index across the
        /// two collections. It does not call isVaidPeptideEntry, and keeps every peptide whatever
        /// the channel test returns. Unrecognised peptides therefore keep their original masses in
        /// both copies.
        /// </summary>
        public static void readMzIdFileExtractExperiments(string mzIdFilePath, string mzMlFilePath, float experimentTime, float bwe, ExperimentCollection allExperiments_unlabled,  ExperimentCollection allExperiments_labled)
        {
            ProteinCollection experiment = new ProteinCollection();
            ProteinCollection experiment_b = new ProteinCollection();
            experiment.ProteinsList = new List<ProteinSet>();
            experiment_b.ProteinsList = new List<ProteinSet>();
            mzIdentML mzid = new mzIdentML(mzIdFilePath);
            mzid.ReadProteins_mzIdent_2();
            //old logic was storing all the peptides under one protein group, this also allows peptides to be called unique  to protein group if they do not occur in other protein group as well.  

            for (int i = 0; i < mzid.ProteinResultList.Count; i++)
            {
                var protein = mzid.ProteinResultList[i];
                ProteinSet pro_unlabled = getProteinSet(protein);
                ProteinSet pro_labled = getProteinSet(protein);

                for (int j = 0; j < mzid.ProteinResultList[i].PeptideList.Count; j++)
                {
                    PeptideEntry peptideEntry_labled = mzid.ProteinResultList[i].PeptideList[j];
                            PeptideHolder currPeptide_unlabled = getPeptideHolder(peptideEntry_labled);
                            PeptideHolder currPeptide_labled = getPeptideHolder(peptideEntry_labled);


                            currPeptide_unlabled.Protein = protein.accession;
                            currPeptide_labled.Protein = protein.accession;


                            // Called for its mass adjustments only; both branches add the same two
                            // holders.
                            if (updateMassValuesOfaPeptideBasedOnLabelingChannel(currPeptide_unlabled, currPeptide_labled))
                            {
                                pro_unlabled.Peptides.Add(currPeptide_unlabled);
                                pro_labled.Peptides.Add(currPeptide_labled);

                            }
                            else
                            {
                                pro_unlabled.Peptides.Add(currPeptide_unlabled);
                                pro_labled.Peptides.Add(currPeptide_labled);
                            }
                            



                }

                //idLevel_experimentPeptideHolder
                pro_unlabled.ProteinIDnumber = -1; //will be updated in default constructor for peptides
                pro_labled.ProteinIDnumber = -1; //will be updated in default constructor for peptides

                //order the peptide, just to have better readablity
                pro_unlabled.Peptides = pro_unlabled.Peptides.OrderBy(x => BasicFunctions.getUniquePeptideKey(x)).ToList();
                pro_labled.Peptides = pro_labled.Peptides.OrderBy(x => BasicFunctions.getUniquePeptideKey(x)).ToList();

                experiment.ProteinsList.Add(pro_unlabled);
                experiment_b.ProteinsList.Add(pro_labled);



            }

            // add some file specific information to experiment "meta data"

            //experiment_0 in this case correspond to unlabled experiment.
            experiment.sExperimentFile = mzIdFilePath;
            experiment.smzML = mzMlFilePath;
            experiment.fExperimentTime = 0;
            experiment.fBWE = 0;


            // add some file specific information to experiment_b
            experiment_b.sExperimentFile = mzIdFilePath;

            //for peakDetection, it contains the information about scan by retetion time,  We can not acesss this through mzid file.
            experiment_b.smzML = mzMlFilePath;
            experiment_b.fExperimentTime = experimentTime;
            experiment_b.fBWE = bwe;

            // Each collection grows by one experiment per file, so experiment i in one pairs with
            // experiment i in the other.
            allExperiments_unlabled.ExperimentsList.Add(experiment);
            allExperiments_labled.ExperimentsList.Add(experiment_b);


        }

    }
}
