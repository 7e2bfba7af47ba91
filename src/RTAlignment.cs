/*
 * Pairs peptide identifications across experiments by retention time and fills in identifications
 * for experiments where a consistent peptide was not observed. alignmentTest fits a straight line
 * between the mid-elution times of confident peptides seen in both experiment 0 and experiment 2,
 * and prints its fit statistics. RTAlignment_correlation_optimized_warping runs chromatogram
 * alignment over the mzML files and returns an int-keyed map of the type MBR takes. MBR then
 * places copies of existing peptide records into the missing experiments, changing allExperiments,
 * proteinsIndex and peptidesIndex in place, so the parallel index lists it appends to must stay
 * aligned.
 */
using DataModels;
using d2ome_Miscellaneous_Functions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dimethyl_Quantification
{
    public class RTAlignment
    {
        public RTAlignment() { }
        
        /// <summary>
        /// Uses fixed thresholds: proteins and peptides must pass consistency 4, and only hits with
        /// an ion score of at least 25 contribute times. Returns nothing; its only output is the
        /// console line.
        /// </summary>
        public static void alignmentTest(ExperimentCollection allExperiments, Dictionary<string, ProteinDetailInfo> proteinsIndex, Dictionary<string, PeptideDetailInfo> peptidesIndex)
        {
            int proteinConsistency = 4;
            int peptideConsistency = 4;

            // Keeps protein keys without "sp" that pass consistency, then takes the 30 with the
            // most peptides; fewer than 30 candidates yields all of them.
            List<string> proteinList = proteinsIndex.Keys.Where(x => !x.Contains("sp") && proteinsIndex[x].passedConsistency(proteinConsistency)).OrderByDescending(x => proteinsIndex[x].peptides.Count()).Take(30).ToList();
            /*
             * obtain confident peptide identifications
             */
            List<PeptideDetailInfo> commonPeptides = new List<PeptideDetailInfo>();
            foreach (string prot in proteinList)
            {
                // A peptide listed under two selected proteins is added twice; the dictionary
                // below absorbs the repeat, because the same key is simply written again.
                commonPeptides.AddRange(peptidesIndex.Where(x => proteinsIndex[prot].peptides.Contains(x.Key)).Select(x => x.Value).Where(x => x.passedConsistency(peptideConsistency)).ToList());
            }
            /*
             * prepare x and Y variables
             */
            Dictionary<(string, float), float> pep_RTlist = new Dictionary<(string, float), float>();
            foreach (PeptideDetailInfo p in commonPeptides)
            {
                for (int index_i = 0; index_i < p.identifiedExperimentsIndex.Count(); index_i++)
                {
                    PeptideHolder pep = allExperiments.ExperimentsList[p.identifiedExperimentsIndex[index_i]].ProteinsList[p.identifiedProteinsIndex[index_i]].Peptides[p.identifiedPeptidesIndex[index_i]];
                    if (pep.dIonscore >= 25)
                    {
                        string seq = BasicFunctions.getUniquePeptideKey(pep);
                        // Later hits for the same peptide key and experiment overwrite earlier
                        // ones. Value is the middle of the elution window, e.g. start 10, end 12
                        // gives 11.
                        pep_RTlist[( seq, p.identifiedExperimentsIndex[index_i])] = pep.fStartElution + ((pep.fEndElution - pep.fStartElution) / 2);
                    }
                }
            }
            
            // Keys carry the experiment index as a float, so 0 and 2 here are experiment
            // positions, not times. Experiment 0 supplies x and experiment 2 supplies y.
            List<KeyValuePair<(string, float), float>> temp_pep_x = pep_RTlist.Where(x => x.Key.Item2 == 0).OrderBy(x => x.Key.Item1).ToList();
            List<KeyValuePair<(string, float), float>> temp_pep_y = pep_RTlist.Where(x => x.Key.Item2 == 2 && temp_pep_x.Select(y => y.Key.Item1).ToList().Contains(x.Key.Item1)).ToList();
            // Narrowed to the experiment-0 entries of the peptides that experiment 2 also holds.
            temp_pep_x = pep_RTlist.Where(x => x.Key.Item2 == 0 && temp_pep_y.Select(y => y.Key.Item1).ToList().Contains(x.Key.Item1)).ToList();
            List<float> exp_times = new List<float>();
            List<float> internal_times = new List<float>();
            foreach (var pep in temp_pep_x)
            {
                exp_times.Add(pep.Value);
                // First cannot fail here, because temp_pep_x was narrowed to the peptides present
                // in temp_pep_y.
                internal_times.Add(temp_pep_y.Where(x => x.Key.Item1 == pep.Key.Item1 && x.Key.Item2 == 2).First().Value);
            }

            /*
             * Compute linear regression from x,y
             */
            double xMean = exp_times.Average();
            double yMean = internal_times.Average();
            double sum = exp_times.Zip(internal_times, (xVal, yVal) => (xVal - xMean) * (yVal - yMean)).Sum();
            double sqrSum = exp_times.Select(xVal => Math.Pow(xVal - xMean, 2)).Sum();
            double Slope = sum / sqrSum;
            double Intercept = yMean - (Slope * xMean);
            List<double> testY = exp_times.Select(x => PredictRT(x, Slope,  Intercept)).ToList();
            // Reports R2, Pearson correlation and RMSE of the fitted values against the
            // experiment-2 times; RMSE is the square root of RSS divided by the number of pairs.
            Console.WriteLine(string.Format("\tR2 = {0}\n \tPearsonCorr = {1}\n \tRMSE = {2}\n", BasicFunctions.getRsquared(internal_times.Select(x => (double)x).ToList(), testY), BasicFunctions.getPearsonCorrelation(internal_times.Select(x => (double)x).ToList(), testY), Math.Sqrt(BasicFunctions.getRSS(internal_times.Select(x => (double)x).ToList(), testY) / testY.Count())));
        }

        /// <summary>
        /// Aligns the chromatograms first, then reads the alignment files for the same file list
        /// together with experimentTime and turns them into the int-keyed map.
        /// </summary>
        public static Dictionary<int, List<ConsistentPeptidesHelper.TraversalResult2>> RTAlignment_correlation_optimized_warping(List<string> mzmlFileList, List<float> experimentTime)
        {
            d2ome_Miscellaneous_Functions.Chromatographic_alignment.alignChromatograms(mzmlFileList);
            return d2ome_Miscellaneous_Functions.Chromatographic_alignment.PrepareHashMap(d2ome_Miscellaneous_Functions.Chromatographic_alignment.ReadAlignmentFiles(mzmlFileList, experimentTime));
        }


        /// <summary>
        /// Runs the alignment, then walks the proteins and peptides passing the consistency
        /// thresholds from parameters and works out, for each peptide, the experiment positions
        /// where it was not identified.
        /// </summary>
        public static void getAlignment(ExperimentCollection allExperiments, Dictionary<string, ProteinDetailInfo> proteinsIndex, Dictionary<string, PeptideDetailInfo> peptidesIndex, List<string> mzmlFileList, List<float> experimentTime, Dimethyl_Quantification.utils.ReadQuantState parameters)
        {
            int proteinConsistency = parameters.ProteinConsistency;
            int peptideConsistency = parameters.PeptideConsistency;

            RTAlignment_correlation_optimized_warping(mzmlFileList, experimentTime);
            foreach (var prot in proteinsIndex.Keys)
            {
                ProteinDetailInfo p = proteinsIndex[prot];
                if (p.passedConsistency(proteinConsistency))
                {
                    foreach (var pep in p.peptides)
                    {
                        PeptideDetailInfo peptide = peptidesIndex[pep];
                        if (peptide.passedConsistency(peptideConsistency))
                        {
                            // For example, with 4 experiments and identifications in 0 and 2,
                            // unfilled is [1, 3].
                            List<int> unfilled = Enumerable.Range(0, allExperiments.ExperimentsList.Count()).ToList().Except(peptide.identifiedExperimentsIndex).ToList();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates the line y = intercept + slope * x; with slope 1 and intercept 2, x = 10 gives
        /// 12.
        /// </summary>
        public static double PredictRT(double x, double slope, double intercept)
        {
            return intercept + (slope * x);
        }

        /// <summary>
        /// For every peptide that passes the peptide threshold inside a protein that passes the
        /// protein threshold, adds copies of its records to experiments where it is missing, two
        /// experiments at a time. The peptide must be identified in at least two experiments, since
        /// the copies come from its first and second identifications.
        /// </summary>
        public static void MBR(Dictionary<int, List<ConsistentPeptidesHelper.TraversalResult2>> retTimeHashmap, ExperimentCollection allExperiments, Dictionary<string, ProteinDetailInfo> proteinsIndex, Dictionary<string, PeptideDetailInfo> peptidesIndex, List<string> mzmlFileList, List<float> experimentTime, Dimethyl_Quantification.utils.ReadQuantState parameters)
        {
            // all_exp_times is indexed by experiment position, the same positions that expIndex
            // holds.
            List<float> all_exp_times = allExperiments.ExperimentsList.Select(x => x.fExperimentTime).ToList();
            // Positions of experiments whose time is not zero; for example, times [0, 1, 3] give
            // [1, 2].
            List<int> experiments_with_nonezero_index = allExperiments.ExperimentsList.Select((value, index) => new { exp_time = value.fExperimentTime, index }).Where(x => x.exp_time != 0).Select(x => x.index).ToList();

            foreach (var prot in proteinsIndex.Keys)
            {
                ProteinDetailInfo p = proteinsIndex[prot];
                if (p.passedConsistency(parameters.ProteinConsistency))
                {
                    foreach (var pep in p.peptides)
                    {
                        PeptideDetailInfo peptide = peptidesIndex[pep];
                        if (peptide.passedConsistency(parameters.PeptideConsistency))
                        {
                            // Copies, so the experiments filled below are not taken as identified
                            // on the next pass.
                            List<int> observed_Exp_index = peptide.identifiedExperimentsIndex.ToList();
                            // Range followed by Except keeps ascending order, so expIndex lists
                            // the missing experiments from lowest to highest.
                            List<int> expIndex = Enumerable.Range(0, allExperiments.ExperimentsList.Count()).ToList().Except(observed_Exp_index).ToList();
                            List<float> observed_Exp_times = peptide.identifiedExperimentstime.ToList();
                            List<float> exp_times_doneExp = expIndex.Select(x => all_exp_times[x]).ToList();
                            // Steps through the missing experiments in pairs, so an odd one left
                            // at the end gets nothing. Example: with 5 experiments and
                            // identifications in 0 and 1, expIndex is [2, 3, 4]; only i = 0 runs,
                            // filling 2 and 3, and 4 stays empty.
                            for (int i = 0; i < exp_times_doneExp.Count() - 1; i = i + 2)
                            {

                                // Keeps the identifications made in experiments whose time is not
                                // zero; index is the position in the peptide's own lists.
                                var knownExps = observed_Exp_index.Select((value, index) => new { value, index }).Where(x => experiments_with_nonezero_index.Contains(x.value)).ToList();
                                List<float> knownExp_time = knownExps.Select(x => observed_Exp_times[x.index]).ToList();
                                List<float> knownExp_retTime = knownExps.Select(x => peptide.identifiedExperimentstime_RT[x.index]).ToList();
                                // The run name is the last backslash-separated part of the file
                                // path with ".mzid" removed; for example, "data\run1.mzid" gives
                                // "run1".
                                List<string> knonwn_exp_names = knownExps.Select(x => allExperiments.ExperimentsList[x.value].sExperimentFile.Split('\\').Last().Replace(".mzid", "")).ToList();

                                // The lookup uses the time of the second experiment in the pair,
                                // cast to int, so 2.5 becomes 2. Both experiments in the pair
                                // receive this same retention time.
                                float ret_time = d2ome_Miscellaneous_Functions.Chromatographic_alignment.findCorrespondingRetTime(retTimeHashmap, knownExp_time, knownExp_retTime, (int)exp_times_doneExp[i + 1], " ", knonwn_exp_names);

                                // Copies the peptide record from its first identification; the
                                // score is set to 0 and the elution window collapses to a single
                                // point at ret_time.
                                PeptideHolder sample_1 = BasicFunctions.copyPeptideHolder(allExperiments.ExperimentsList[peptide.identifiedExperimentsIndex[0]].ProteinsList[peptide.identifiedProteinsIndex[0]].Peptides[peptide.identifiedPeptidesIndex[0]]);
                                sample_1.dRetTime = ret_time;  // according to alignment
                                sample_1.dIonscore = 0;
                                sample_1.fStartElution = ret_time;
                                sample_1.fEndElution = ret_time;
                                sample_1.bPeptidePassed = true;

                                // The second copy comes from the peptide's second identification
                                // and goes to the second experiment of the pair.
                                PeptideHolder sample_2 = BasicFunctions.copyPeptideHolder(allExperiments.ExperimentsList[peptide.identifiedExperimentsIndex[1]].ProteinsList[peptide.identifiedProteinsIndex[1]].Peptides[peptide.identifiedPeptidesIndex[1]]);
                                sample_2.dRetTime = ret_time;  // according to alignment
                                sample_2.dIonscore = 0;
                                sample_2.fStartElution = ret_time;
                                sample_2.fEndElution = ret_time;
                                sample_2.bPeptidePassed = true;

                                // Each filled experiment is recorded with its own time, as in the
                                // protein lists below.
                                peptide.identifiedExperimentstime.Add(exp_times_doneExp[i]);
                                peptide.identifiedExperimentstime.Add(exp_times_doneExp[i + 1]);

                                // The peptide's experiment, time and RT lists each get two entries
                                // here, and the protein and peptide position lists get one each
                                // below, so all five lists stay aligned per experiment in pair
                                // order.
                                peptide.identifiedExperimentsIndex.Add(expIndex[i]);
                                peptide.identifiedExperimentsIndex.Add(expIndex[i + 1]);

                                peptide.identifiedExperimentstime_RT.Add(ret_time);
                                peptide.identifiedExperimentstime_RT.Add(ret_time);

                                // The protein's experiment list and protein-position list are
                                // parallel; IndexOf gives the first match, which locates this
                                // protein within that experiment.
                                if (p.identifiedExperimentsIndex.Contains(expIndex[i]))
                                {
                                    int idx = p.identifiedExperimentsIndex.IndexOf(expIndex[i]);
                                    int proteinIdx = p.identifiedExperiments_protienIndex[idx];
                                    allExperiments.ExperimentsList[expIndex[i]].ProteinsList[proteinIdx].Peptides.Add(sample_1);

                                    // The new copy was appended, so its position is the last index
                                    // of that peptide list.
                                    peptide.identifiedPeptidesIndex.Add(allExperiments.ExperimentsList[expIndex[i]].ProteinsList[proteinIdx].Peptides.Count() - 1);
                                    peptide.identifiedProteinsIndex.Add(proteinIdx);
                                }
                                else
                                {
                                    // When the protein is absent from this experiment, a copy of
                                    // its protein set from its first listed experiment is
                                    // appended. The protein's own lists then record the new
                                    // experiment, time and position, so a later peptide of this
                                    // protein takes the branch above.
                                    ProteinSet prot2 = BasicFunctions.copyProteinSet(allExperiments.ExperimentsList[p.identifiedExperimentsIndex[0]].ProteinsList[p.identifiedExperiments_protienIndex[0]]);
                                    prot2.Peptides.Add(sample_1);
                                    allExperiments.ExperimentsList[expIndex[i]].ProteinsList.Add(prot2);
                                    peptide.identifiedProteinsIndex.Add(allExperiments.ExperimentsList[expIndex[i]].ProteinsList.Count() - 1);
                                    peptide.identifiedPeptidesIndex.Add(prot2.Peptides.Count() - 1);

                                    p.identifiedExperimentsIndex.Add(expIndex[i]);
                                    p.identifiedExperimentstime.Add(exp_times_doneExp[i]);
                                    p.identifiedExperiments_protienIndex.Add(allExperiments.ExperimentsList[expIndex[i]].ProteinsList.Count() - 1);
                                }

                                // Applies the same placement as above to the second experiment of
                                // the pair.
                                if (p.identifiedExperimentsIndex.Contains(expIndex[i + 1]))
                                {
                                    int idx = p.identifiedExperimentsIndex.IndexOf(expIndex[i + 1]);
                                    int proteinIdx = p.identifiedExperiments_protienIndex[idx];
                                    allExperiments.ExperimentsList[expIndex[i + 1]].ProteinsList[proteinIdx].Peptides.Add(sample_2);

                                    peptide.identifiedPeptidesIndex.Add(allExperiments.ExperimentsList[expIndex[i + 1]].ProteinsList[proteinIdx].Peptides.Count() - 1);
                                    peptide.identifiedProteinsIndex.Add(proteinIdx);
                                }
                                else
                                {
                                    ProteinSet prot2 = BasicFunctions.copyProteinSet(allExperiments.ExperimentsList[p.identifiedExperimentsIndex[0]].ProteinsList[p.identifiedExperiments_protienIndex[0]]);
                                    prot2.Peptides.Add(sample_2);
                                    allExperiments.ExperimentsList[expIndex[i + 1]].ProteinsList.Add(prot2);
                                    peptide.identifiedProteinsIndex.Add(allExperiments.ExperimentsList[expIndex[i + 1]].ProteinsList.Count() - 1);
                                    peptide.identifiedPeptidesIndex.Add(prot2.Peptides.Count() - 1);

                                    p.identifiedExperimentsIndex.Add(expIndex[i + 1]);
                                    p.identifiedExperimentstime.Add(exp_times_doneExp[i + 1]);
                                    p.identifiedExperiments_protienIndex.Add(allExperiments.ExperimentsList[expIndex[i + 1]].ProteinsList.Count() - 1);
                                }
                            }
                        }
                    }
                }
            }
        }

    }
}
