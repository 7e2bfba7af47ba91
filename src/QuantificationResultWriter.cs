using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DataModels;
using Dimethyl_Quantification.utils;
using MathNet.Numerics;

namespace Dimethyl_Quantification
{
    /// <summary>
    /// Fits each consistent peptide's turnover rate constant from its relative M0 abundance over
    /// the files.txt time points and writes a Quant and a RateConst csv file per protein.
    /// </summary>
    public static class QuantificationResultWriter
    {
        /// <summary>
        /// The rate constant is searched in [0, dRateSearchRange / the earliest positive time], up
        /// to where the labelled M0 at that time is indistinguishable from its asymptote.
        /// </summary>
        const double dRateSearchRange = 20;

        /// <summary>
        /// Writes &lt;accession&gt;.Quant.csv and &lt;accession&gt;.RateConst.csv in the working
        /// directory for each protein that passes the protein consistency and has a peptide that
        /// passes the peptide consistency. bwe is the enrichment the fits use.
        /// </summary>
        public static void writeQuantAndRateConstFiles(ExperimentCollection allExperiments, Dictionary<string, ProteinDetailInfo> proteinsIndex,
                                                       Dictionary<string, PeptideDetailInfo> peptidesIndex, ReadQuantState parameters, float bwe,
                                                       Dictionary<string, float> basePeaks, ReadFiletxt filestxtInfo)
        {
            List<float> times = filestxtInfo.filecontents.Select(x => x.time).ToList();
            foreach (ProteinDetailInfo protein in proteinsIndex.Values.Where(x => x.passedConsistency(parameters.ProteinConsistency)))
            {
                List<string> quantRows = new List<string>();
                List<string> rateRows = new List<string>();
                List<TurnoverRateGOF> results = new List<TurnoverRateGOF>();
                foreach (string key in protein.peptides)
                {
                    PeptideDetailInfo peptide = peptidesIndex[key];
                    if (!peptide.passedConsistency(parameters.PeptideConsistency))
                        continue;

                    List<PeptideHolder> holders = Enumerable.Range(0, peptide.identifiedExperimentsIndex.Count)
                        .Select(i => allExperiments.ExperimentsList[peptide.identifiedExperimentsIndex[i]].ProteinsList[peptide.identifiedProteinsIndex[i]].Peptides[peptide.identifiedPeptidesIndex[i]]).ToList();
                    foreach (int i in Enumerable.Range(0, holders.Count).OrderBy(x => peptide.identifiedExperimentsIndex[x]))
                    {
                        ProteinCollection experiment = allExperiments.ExperimentsList[peptide.identifiedExperimentsIndex[i]];
                        PeptideHolder holder = holders[i];
                        quantRows.Add(getRow(peptide.Sequence, holder.nCharge, holder.SeqMass, experiment.smzML, experiment.fExperimentTime, experiment.fBWE, holder.dIonscore,
                                             holder.dIsotopes[1, 0], holder.dIsotopes[1, 1], holder.dIsotopes[1, 2], holder.dIsotopes[1, 3], holder.dIsotopes[1, 4], holder.dIsotopes[1, 5], holder.w[0]));
                    }

                    TurnoverRateGOF result = getRateConstant(allExperiments, peptide, holders, times, bwe, basePeaks);
                    results.Add(result);
                    List<object> row = new List<object>() { result.peptide, result.UniquePeptide, result.charge, peptide.NEH, result.seqMass, result.k,
                                                            result.rate_lowerbound, result.rate_upperbound, result.IO_asymp, result.fI0_IsotpeAccuracy,
                                                            result.RSquared, result.PearsonCorrelation, result.RMSE, result.sigma, result.NDP, result.abundance };
                    for (int t = 0; t < times.Count; t++)
                    {
                        row.Add(result.experiment_I0_t[t]);
                        row.Add(result.predicted_I0_t[t]);
                    }
                    rateRows.Add(getRow(row.ToArray()));
                }
                if (results.Count == 0)
                    continue;

                List<TurnoverRateGOF> fitted = results.Where(x => x.NDP >= 1).ToList();
                double rate = BasicFunctions.getMedian(fitted.Select(x => x.k).ToList());
                List<double> bounds = BasicFunctions.computeProteinRateCI(rate, fitted);
                rateRows.Add(getRow(protein.name, rate, bounds[0], bounds[1], fitted.Count));

                string fileName = string.Concat(protein.name.Select(x => Path.GetInvalidFileNameChars().Contains(x) ? '_' : x));
                quantRows.Insert(0, "Peptide,Charge,m/z,mzML,Time,BWE,IonScore,M0,M1,M2,M3,M4,M5,ApexM0");
                File.WriteAllLines(fileName + ".Quant.csv", quantRows);
                rateRows.Insert(0, "Peptide,UniquePeptide,Charge,NEH,m/z,RateConstant,LowerBound,UpperBound,Asymptote,IsotopeAccuracy,RSquared,PearsonCorrelation,RMSE,Sigma,NDP,Abundance"
                                   + string.Concat(times.Select(x => getRow("", "I0_" + getRow(x), "I0_fit_" + getRow(x)))));
                File.WriteAllLines(fileName + ".RateConst.csv", rateRows);
            }
        }

        /// <summary>
        /// One peptide's fit: a point per files.txt line, I0 = the M0 fraction of the labelled
        /// holder over that of the reference holder of the line, NaN where either was not
        /// quantified; then k >= 0 minimising the squared distance to get_I0_t, and the fit's
        /// statistics. holders[i] is the peptide's holder at position i of its identification lists.
        /// </summary>
        static TurnoverRateGOF getRateConstant(ExperimentCollection allExperiments, PeptideDetailInfo peptide, List<PeptideHolder> holders, List<float> times,
                                               float bwe, Dictionary<string, float> basePeaks)
        {
            float[] theoreticIsotopes = new float[] { peptide.M0, peptide.M1, peptide.M2, peptide.M3, peptide.M4, peptide.M5 };
            double theoreticM0 = theoreticIsotopes[0] / theoreticIsotopes.Sum();

            TurnoverRateGOF result = new TurnoverRateGOF();
            result.peptide = peptide.Sequence;
            result.UniquePeptide = holders[0].bUniquePeptide;
            result.charge = peptide.charge;
            result.seqMass = peptide.seqMass;
            result.IO_asymp = BasicFunctions.get_I0_asymp_d2ome(bwe, 1, peptide.NEH);
            result.timeCourseDate = times.Select(x => (double)x).ToList();

            List<double> referenceM0 = new List<double>();
            for (int line = 0; line < times.Count; line++)
            {
                double reference = getM0Fraction(holders, peptide, 2 * line);
                double labelled = getM0Fraction(holders, peptide, 2 * line + 1);
                result.experiment_I0_t.Add(labelled / reference);
                if (!double.IsNaN(reference))
                    referenceM0.Add(reference);
            }
            result.NDP = result.experiment_I0_t.Count(x => !double.IsNaN(x));
            result.fI0_IsotpeAccuracy = referenceM0.Select(x => Math.Abs(x - theoreticM0)).DefaultIfEmpty(double.NaN).Average();
            List<int> quantified = Enumerable.Range(0, holders.Count).Where(i => getRowSum(holders[i]) > 0).ToList();
            result.abundance = quantified.Select(i => holders[i].w[0] / basePeaks[allExperiments.ExperimentsList[peptide.identifiedExperimentsIndex[i]].smzML])
                                         .DefaultIfEmpty(double.NaN).Average();

            if (result.NDP == 0)
            {
                result.k = result.RSquared = result.PearsonCorrelation = result.RMSE = result.sigma = result.rate_lowerbound = result.rate_upperbound = double.NaN;
                result.predicted_I0_t = times.Select(x => double.NaN).ToList();
                return result;
            }

            double maxRate = dRateSearchRange / times.Where(x => x > 0).Min();
            result.k = FindMinimum.OfScalarFunctionConstrained(k => Enumerable.Range(0, times.Count).Where(i => !double.IsNaN(result.experiment_I0_t[i]))
                                    .Sum(i => Math.Pow(result.experiment_I0_t[i] - BasicFunctions.get_I0_t(times[i], k, peptide.NEH, bwe), 2)), 0, maxRate);
            result.predicted_I0_t = times.Select(x => BasicFunctions.get_I0_t(x, result.k, peptide.NEH, bwe)).ToList();
            result.RSquared = BasicFunctions.getRsquared(result.experiment_I0_t, result.predicted_I0_t);
            result.PearsonCorrelation = BasicFunctions.getPearsonCorrelation(result.experiment_I0_t, result.predicted_I0_t);
            result.RMSE = BasicFunctions.getRMSE(result.experiment_I0_t, result.predicted_I0_t);
            // I0 is relative to the reference, so it starts at 100 %.
            result.sigma = BasicFunctions.sigma(result.experiment_I0_t, result.predicted_I0_t, 100, peptide.NEH, bwe, times);
            List<double> bounds = BasicFunctions.getPeptideRateConfidenceInterval(result.k, result.sigma, result.NDP, theoreticIsotopes,
                                                                                  result.experiment_I0_t, times, peptide.NEH, bwe);
            result.rate_lowerbound = bounds[0];
            result.rate_upperbound = bounds[1];
            return result;
        }

        /// <summary>
        /// M0 over the sum of row 1 of the peptide's first holder in that experiment; NaN where it
        /// has none or it was not quantified.
        /// </summary>
        static double getM0Fraction(List<PeptideHolder> holders, PeptideDetailInfo peptide, int experimentIndex)
        {
            int i = peptide.identifiedExperimentsIndex.IndexOf(experimentIndex);
            if (i < 0 || getRowSum(holders[i]) <= 0)
                return double.NaN;
            return holders[i].dIsotopes[1, 0] / getRowSum(holders[i]);
        }

        static double getRowSum(PeptideHolder holder)
        {
            return Enumerable.Range(0, 6).Sum(j => holder.dIsotopes[1, j]);
        }

        /// <summary>
        /// The values joined by commas, numbers in the invariant culture.
        /// </summary>
        static string getRow(params object[] values)
        {
            return string.Join(",", values.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
        }
    }
}
