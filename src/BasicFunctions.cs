/*
 * Static helpers for dimethyl-labeling turnover analysis. They cover peptide mass and ppm error
 * checks, peptide keys, isotope-labeling estimates, elution-profile smoothing, goodness-of-fit
 * statistics, the exponential decay model of the monoisotopic fraction, and confidence intervals
 * for fitted rates. Peptide records (DataModels.PeptideHolder) are read by the mass, key and
 * labeling methods, and getPeptideSeq and getPeptideMass both feed getUniquePeptideKey. Fitted
 * points from get_I0_t go into sigma, which gives a rate standard error.
 * getPeptideRateConfidenceInterval scales that error by t quantiles, and computeProteinRateCI
 * combines peptide sigmas through getHarmonicMean. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MathNet.Numerics;

namespace Dimethyl_Quantification
{
    public static class BasicFunctions
    {
        /// <summary>
        /// Native non-negative least squares solver used by getNetLabeling; it receives a
        /// 36-element array filled row by row (a[i*6+j]) with m = n = 6, and writes its solution
        /// into x. Its return value is ignored by the caller.
        /// </summary>
        [DllImport("NNLS.dll")]
        public static extern Int32 NonNegativeLeastSquares_3(double[] a, int m, int n, double[] b, double[] x);

        /// <summary>
        /// Signed error in ppm between the sequence-derived mass and the observed mass, relative to
        /// the sequence value.
        /// </summary>
        public static double getMassError(DataModels.PeptideHolder peptide)
        {
            int Charge = peptide.nCharge;
            double d_massSequ = peptide.SeqMass;
            double d_massSpec = peptide.SpecMass;

            //convert to m/z
            d_massSequ = (d_massSequ - Constants.mProton) * Charge + Constants.mProton;
            d_massSpec = (d_massSpec - Constants.mProton) * Charge + Constants.mProton;

            // Positive when the sequence mass is larger. For example, 1000.000 against 999.999
            // gives +1 ppm.
            double massError = (d_massSequ - d_massSpec) / d_massSequ * Math.Pow(10, 6);

            return massError;
        }

        /// <summary>
        /// Reads row 1 of the peptide's dIsotopes and returns a weighted average isotope position,
        /// normalised by the total intensity it uses.
        /// </summary>
        public static double getTotalLabeling(DataModels.ExperimentCollection allExperiments, int experimentIndex, int proteinIndex, int peptideIndex)
        {
            //compute total labeling of peptide for one experiment
            double[] Weight = new double[6];    // Weight[i]: contribution of isotope i to the total labeling
            double TotalLabeling = 0;
            double Total = 0;

            // If M0 and M1 of row 1 are both zero, all six isotopes count. Otherwise only M0 and
            // M1 are used, and the result reduces to I1 / (I0 + I1). For example, I0 = 3 and I1 =
            // 1 give 0.25.
            if (allExperiments.ExperimentsList[experimentIndex].ProteinsList[proteinIndex].Peptides[peptideIndex].dIsotopes[1, 0] == 0 &&
                allExperiments.ExperimentsList[experimentIndex].ProteinsList[proteinIndex].Peptides[peptideIndex].dIsotopes[1, 1] == 0)
            {
                Weight[0] = Weight[1] = Weight[2] = Weight[3] = Weight[4] = Weight[5] = 1;
            }
            else
            {
                Weight[2] = Weight[3] = Weight[4] = Weight[5] = 0;
                Weight[0] = Weight[1] = 1;
            }

            //Compute total intensity
            for (int j = 0; j < 6; j++)
            {
                Total = Total + Weight[j] * allExperiments.ExperimentsList[experimentIndex].ProteinsList[proteinIndex].Peptides[peptideIndex].dIsotopes[1, j];
            }

            // The same test picks the position weights. In the all-isotope case the result is the
            // mean shift. For example, I2 = 2 and I3 = 2 give (2*2 + 3*2) / 4 = 2.5.
            if (allExperiments.ExperimentsList[experimentIndex].ProteinsList[proteinIndex].Peptides[peptideIndex].dIsotopes[1, 0] == 0 &&
                allExperiments.ExperimentsList[experimentIndex].ProteinsList[proteinIndex].Peptides[peptideIndex].dIsotopes[1, 1] == 0)
            {
                Weight[0] = 0.0;
                Weight[1] = 1.0;
                Weight[2] = 2.0;
                Weight[3] = 3.0;
                Weight[4] = 4.0;
                Weight[5] = 5.0;
            }
            else
            {
                Weight[2] = Weight[3] = Weight[4] = Weight[5] = 0;
                Weight[0] = 0.0;
                Weight[1] = 1.0;
            }
            //When total sequence labeling is desired weight[1]=1 else weight[1] to weight[5] is 0
            if (Total == 0)
                TotalLabeling = 0;
            else
            {
                for (int j = 0; j < 6; j++)
                {
                    TotalLabeling = TotalLabeling + Weight[j] * (allExperiments.ExperimentsList[experimentIndex].ProteinsList[proteinIndex].Peptides[peptideIndex].dIsotopes[1, j] / Total);
                }
            }
            return TotalLabeling;
        }

        /// <summary>
        /// Explains the measured isotope pattern as a non-negative mix of the theoretical pattern
        /// shifted by 0 to 5 positions. It returns the share of that mix that is not unshifted, 1 -
        /// X[0] / sum(X).
        /// </summary>
        public static double getNetLabeling(DataModels.PeptideHolder peptide)
        {
            double[,] C = new double[6, 6];
            double[] M = new double[6];
            double[] X = new double[6];

            double Total = 0;
            float TotalTheoretic = 0;
            //normalize experimental data so the sum of data is equal to one
            for (int i = 0; i < 6; i++)
            {
                Total = Total + peptide.dIsotopes[1, i];
                TotalTheoretic = TotalTheoretic + peptide.fTheoreticIsotopes[i];
            }
            // Scales the experimental intensities in row 1 so they sum to one, matching the
            // normalised theoretical row below.
            for (int i = 0; i < 6; i++)
            {
                M[i] = peptide.dIsotopes[1, i] / Total;
            }

            // Row k of C is the normalised theoretical distribution moved k positions to the
            // right. Entries pushed past index 5 are dropped, so the rows form an upper-triangular
            // band with C[0,0] on the diagonal.
            C[0, 0] = (double)peptide.fTheoreticIsotopes[0] / TotalTheoretic;
            C[0, 1] = (double)peptide.fTheoreticIsotopes[1] / TotalTheoretic;
            C[0, 2] = (double)peptide.fTheoreticIsotopes[2] / TotalTheoretic;
            C[0, 3] = (double)peptide.fTheoreticIsotopes[3] / TotalTheoretic;
            C[0, 4] = (double)peptide.fTheoreticIsotopes[4] / TotalTheoretic;
            C[0, 5] = (double)peptide.fTheoreticIsotopes[5] / TotalTheoretic;
            C[1, 0] = 0;
            C[1, 1] = C[0, 0];
            C[1, 2] = C[0, 1];
            C[1, 3] = C[0, 2];
            C[1, 4] = C[0, 3];
            C[1, 5] = C[0, 4];
            C[2, 0] = 0;
            C[2, 1] = 0;
            C[2, 2] = C[0, 0];
            C[2, 3] = C[0, 1];
            C[2, 4] = C[0, 2];
            C[2, 5] = C[0, 3];
            C[3, 0] = 0;
            C[3, 1] = 0;
            C[3, 2] = 0;
            C[3, 3] = C[0, 0];
            C[3, 4] = C[0, 1];
            C[3, 5] = C[0, 2];
            C[4, 0] = 0;
            C[4, 1] = 0;
            C[4, 2] = 0;
            C[4, 3] = 0;
            C[4, 4] = C[0, 0];
            C[4, 5] = C[0, 1];
            C[5, 0] = 0;
            C[5, 1] = 0;
            C[5, 2] = 0;
            C[5, 3] = 0;
            C[5, 4] = 0;
            C[5, 5] = C[0, 0];

            // Calculate for each sequence the contribution of non-enriched C, N, O, S
            double[] a = new double[36];
            for (int i = 0; i < 6; i++)
            {
                for (int j = 0; j < 6; j++)
                {
                    a[i * 6 + j] = C[i, j];
                }
            }
            // X is filled in place by the native call. Its six entries are the weights of the six
            // shifted patterns.
            NonNegativeLeastSquares_3(a, 6, 6, M, X);

            //compute sum 
            double Sum = 0.0;
            for (int i = 0; i < 6; i++)
            {
                Sum = Sum + X[i];
            }
            // An all-zero solution gives 0 labeling, which avoids 0/0.
            if (Sum == 0)
                return 0;
            return 1.0 - X[0] / Sum;
        }

        /// <summary>
        /// Builds the peptide string with modified residues in lower case. ModLocations are
        /// 1-based, so residue i matches location i + 1. A location equal to Length + 1 lowers only
        /// the last residue. For example, "PEPTIDE" with {2} gives "PePTIDE", and with {8} gives
        /// "PEPTIDe".
        /// </summary>
        public static string getPeptideSeq(DataModels.PeptideHolder peptide)
        {
            string Seq = "";

            for (int i = 0; i < peptide.Peptide.Length; i++)
            {
                bool bDynamicSilac = false;
                bool bProteinNTerminus = false;

                for (int j = 0; j < peptide.ModLocations.Count; j++)
                {
                    if (peptide.ModLocations[j] == i + 1) //Phospho, Oxidation, TMT
                    {
                        bDynamicSilac = true;
                        break;
                    }
                    else if (peptide.ModLocations[j] == peptide.Peptide.Length + 1) //Acetyl only
                    {
                        bProteinNTerminus = true;
                        break;
                    }
                }
                if (bDynamicSilac)
                    Seq = Seq + Char.ToLower(peptide.Peptide[i]);
                else if (bProteinNTerminus && i == peptide.Peptide.Length - 1) //Acetyl only
                {
                    Seq = Seq + Char.ToLower(peptide.Peptide[i]);           // Cterminus
                }
                else
                    Seq = Seq + peptide.Peptide[i];
            }

            return Seq;
        }

        /// <summary>
        /// Unsigned ppm difference, relative to mass1. For example, 1000 and 1000.01 give 10 ppm.
        /// </summary>
        public static double getMassDiffInPPM(double mass1, double mass2)
        {
            return (1e6 * Math.Abs(mass1 - mass2)) / mass1;
        }

        /// <summary>
        /// Writes a progress message to the console.
        /// </summary>
        public static void showConsoleMessage(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Mass added by one dimethyl label: two hydrogens are removed and two methyl groups are
        /// added. Light gives 2*12 + 4*1.007825 ≈ 28.0313. Intermediate gives 24 + 4*2.014102 ≈
        /// 32.0564. Heavy gives 2*13.003355 + 6*2.014102 - 2*1.007825 ≈ 36.0757. Any other enum
        /// value returns 0.
        /// </summary>
        public static double computeMassOfDimethylLabelingChannels(Constants.Dimethyl_labeling_Channel channel)
        {
            double mH = Constants.mHydrogen;
            double mC13 = Constants.mC13;
            double mC12 = Constants.mC12;
            double mDeuterium = Constants.mDeuterium;

            switch (channel)
            {
                case Constants.Dimethyl_labeling_Channel.Light:
                    return -2 * mH + 2 * mC12 + 6 * mH;
                case Constants.Dimethyl_labeling_Channel.Intermediate:
                    return -2 * mH + 2 * mC12 + 2 * mH + 4 * mDeuterium;
                case Constants.Dimethyl_labeling_Channel.Heavy:
                    return -2 * mH + 2 * mC13 + 6 * mDeuterium;
                default:
                    return 0.0;
            }
        }

        /// <summary>
        /// Returns the d_mz that PeptideMassAndFragments.Peptide computes for the bare sequence.
        /// The charge is narrowed to ushort.
        /// </summary>
        public static double getPeptideMass(string peptide, int charge)
        {
            PeptideMassAndFragments.Peptide pep = new PeptideMassAndFragments.Peptide();
            pep.Compute_Peptide_Sequence_mass(peptide, (ushort) charge);
            return pep.d_mz;
        }

        /// <summary>
        /// Starts from the bare-sequence m/z. When excludeDimethylLabelingChannelMass is true, it
        /// adds each modification mass except those within 15 ppm of a dimethyl channel shift. When
        /// false, it returns the bare m/z unchanged.
        /// </summary>
        public static double getPeptideMass(DataModels.PeptideHolder peptide, bool excludeDimethylLabelingChannelMass = true)
        {
            PeptideMassAndFragments.Peptide pep = new PeptideMassAndFragments.Peptide();
            pep.Compute_Peptide_Sequence_mass(peptide.Peptide, peptide.nCharge);

            if (!excludeDimethylLabelingChannelMass)
                return pep.d_mz;

            double d_mz = pep.d_mz;

            foreach (double modmass in peptide.dModMasses)
            {
                // A modification counts as a dimethyl label if it lies within 15 ppm of any of the
                // three channel masses, measured relative to the modification mass. Only
                // modifications that match none of them are added.
                if (
                    !(BasicFunctions.getMassDiffInPPM(modmass, Constants.massDiff_LightChannel) < 15) &&
                    !(BasicFunctions.getMassDiffInPPM(modmass, Constants.massDiff_IntermediateChannel) < 15) &&
                    !(BasicFunctions.getMassDiffInPPM(modmass, Constants.massDiff_HeavyChannel) < 15)
                    )
                {
                    // A modification's mass adds its share per charge to the m/z value.
                    d_mz = d_mz + modmass / peptide.nCharge;
                }
                    
            }

            return d_mz;
        }

        /// <summary>
        /// The key is sequence_charge_mass_count_locations. The mass excludes dimethyl shifts and
        /// is truncated to three decimals. For example, "PePTIDE_2_400.123_1_2". Two records with
        /// the same sequence case pattern but different modification masses can still differ in the
        /// mass part.
        /// </summary>
        public static string getUniquePeptideKey(DataModels.PeptideHolder peptide)
        {
            string seq = BasicFunctions.getPeptideSeq(peptide);
            return String.Format("{0}_{1}_{2}_{3}_{4}",
                seq, peptide.nCharge, Math.Truncate(BasicFunctions.getPeptideMass(peptide) * 1000) * 0.001, peptide.ModLocations.Count(), string.Join("_", peptide.ModLocations));
        }

        /// <summary>
        /// Smooths the M0 intensity trace with a normalised weighted moving average, applied three
        /// times in all. Profiles under 10 points use weights 1,2,1 over offsets -1..1. Longer ones
        /// use 1,1,2,1,1 over -2..2. An empty list gives an empty array.
        /// </summary>
        public static float[] getmovingAverageSmoothMonoIsotopeProfile(List<IsotopeProfile> Elution_Profile)
        {
            float[] arrsmoothed = new float[Elution_Profile.Count()];
            float u = Elution_Profile.Count() < 10 ? 3 : 5;

            float[] w_i = Elution_Profile.Count < 10 ? new float[] { 1, 2, 1 } : new float[] { 1, 1, 2, 1, 1 };
            int[] g_i = Elution_Profile.Count < 10 ? new int[] { -1, 0, 1 } : new int[] { -2, -1, 0, 1, 2 };
            int index = 0;

            for (int i = 0; i < Elution_Profile.Count; i++)
            {
                float val = 0;        // y_i_tilda
                float weights = 0;

                for (int j = 0; j < u; j++)
                {
                    index = i + g_i[j];
                    // At the edges only the in-range neighbours count, and the sum is divided by
                    // their weights alone. For example, [0,4,0] gives 4/3, 8/4 = 2 and 4/3 on the
                    // first pass.
                    if (index >= 0 && index < Elution_Profile.Count)
                    {
                        val += w_i[j] * Elution_Profile[index].Intensity_M0;
                        weights += w_i[j];
                    }
                }

                arrsmoothed[i] = val / weights;
            }

            // add two additional times
            for (int a = 0; a < 2; a++) 
            {
                float[] smoothed = new float[Elution_Profile.Count()];

                // after the first smoothing we do another smooth with the previous smoothed value2

                for (int i = 0; i < Elution_Profile.Count; i++)
                {
                    float val = 0;        // y_i_tilda
                    float weights = 0;

                    for (int j = 0; j < u; j++)
                    {
                        index = i + g_i[j];
                        if (index >= 0 && index < Elution_Profile.Count)
                        {
                            val += w_i[j] * arrsmoothed[index];
                            weights += w_i[j];
                        }
                    }
                    smoothed[i] = val / weights;
                }

                arrsmoothed = smoothed;
            }

            return arrsmoothed;
        }

        /// <summary>
        /// Coefficient of determination 1 - SSres/SStot, computed over indices where the
        /// experimental value is not NaN. fitvalue is read at the same indices, so it must be at
        /// least as long. The result is NaN when SStot is zero, for example when every value is
        /// equal.
        /// </summary>
        public static double getRsquared(List<double> experimentalValue, List<double> fitvalue)
        {
            // calculate Rsquared value of the peptide's isotopic distribution
            double meanExperimentalValue = experimentalValue.Where(x => !double.IsNaN(x)).Average();

            double SStot = 0;
            double SSres = 0;
            double Rsquared = double.NaN;
            //calculate
            for (int i = 0; i < experimentalValue.Count; i++)
            {
                if (!double.IsNaN(experimentalValue[i]))
                {
                    SStot = SStot + Math.Pow(experimentalValue[i] - meanExperimentalValue, 2);
                    SSres = SSres + Math.Pow(experimentalValue[i] - fitvalue[i], 2);
                }
            }

            if (SStot != 0)
                Rsquared = 1 - SSres / SStot;
            return Rsquared;
        }

        /// <summary>
        /// Returns NaN for a null or empty list. The input list is not reordered. For example,
        /// {3,1,4,2} sorts to 1,2,3,4 and gives (2 + 3) / 2 = 2.5.
        /// </summary>
        public static double getMedian(List<double> sourceNumbers)
        {
            if (sourceNumbers == null || sourceNumbers.Count == 0)
                return double.NaN;

            //make sure the list is sorted, but use a new array
            double[] sortedPNumbers = sourceNumbers.OrderBy(x => x).ToArray();

            //get the median
            int size = sortedPNumbers.Length;
            int mid = size / 2;
            return (size % 2 != 0) ? sortedPNumbers[mid] : (sortedPNumbers[mid] + sortedPNumbers[mid - 1]) / 2;
        }

        /// <summary>
        /// Population standard deviation (divides by n, not n - 1), written as an extension method.
        /// Enumerable.Average throws on an empty sequence.
        /// </summary>
        public static double getStandardDeviation(this IEnumerable<double> values)
        {
            var avg = values.Average();
            return Math.Sqrt(values.Average(v => Math.Pow(v - avg, 2)));
        }

        /// <summary>
        /// Returns the mean of the squared element-wise differences, not their sum. The loop runs
        /// over FirstArr, so SecondArr must be at least as long.
        /// </summary>
        public static double getRSS(List<double> FirstArr, List<double> SecondArr)
        {
            List<double> allSquaredDifferneces = new List<double>();

            for (int i = 0; i < FirstArr.Count; i++)
            {
                allSquaredDifferneces.Add(Math.Pow(Math.Abs(FirstArr[i] - SecondArr[i]),2));
            }

            return allSquaredDifferneces.Average();
        }

        /// <summary>
        /// Mean absolute element-wise difference. Both lists are read up to FirstArr.Count, and an
        /// empty input throws from Average.
        /// </summary>
        public static double getMeanDifference(List<double> FirstArr, List<double> SecondArr)
        {
            List<double> allDifferneces = new List<double>();

            for (int i = 0; i < FirstArr.Count; i++)
            {
                allDifferneces.Add(Math.Abs(FirstArr[i] - SecondArr[i]));
            }

            return allDifferneces.Average();
        }

        /// <summary>
        /// Median absolute element-wise difference, so getMedian gives NaN for empty input.
        /// </summary>
        public static double getMedianDifference(List<double> FirstArr, List<double> SecondArr)
        {
            List<double> allDifferneces = new List<double>();

            for (int i = 0; i < FirstArr.Count; i++)
            {
                allDifferneces.Add(Math.Abs(FirstArr[i] - SecondArr[i]));
            }

            return BasicFunctions.getMedian(allDifferneces);
        }

        /// <summary>
        /// Population standard deviation of the absolute element-wise differences.
        /// </summary>
        public static double getSDDifference(List<double> FirstArr, List<double> SecondArr)
        {
            List<double> allDifferneces = new List<double>();

            for (int i = 0; i < FirstArr.Count; i++)
            {
                allDifferneces.Add(Math.Abs(FirstArr[i] - SecondArr[i]));
            }

            return allDifferneces.getStandardDeviation(); 
        }

        /// <summary>
        /// Pearson correlation over the indices where FirstArr is not NaN; SecondArr is not checked
        /// for NaN. It returns -2, a value outside [-1, 1], when either centred sum of squares is
        /// below 1e-8.
        /// </summary>
        public static double getPearsonCorrelation(List<double> FirstArr, List<double> SecondArr)
        {
            int n = FirstArr.Count;
            double avgx,avgy,xy_sum,xx_sum,yy_sum,total;
            
            total = xy_sum = avgx = avgy = xx_sum = yy_sum =0.0;

            for (int i = 0; i < n; i++)
            {
                
                    if (!double.IsNaN(FirstArr[i]))
                    {
                        avgx += FirstArr[i];
                        avgy += SecondArr[i];
                        total++;
                    }
                
            }

            // If every FirstArr value is NaN, total is 0 and the means become NaN. The second loop
            // then adds nothing, so the function returns -2.
            avgx/=total;
            avgy/=total;

            xx_sum=yy_sum=0.0;
            for (int i = 0; i < n; i++)
            {   
                if (!double.IsNaN(FirstArr[i]))
	            {
                    xx_sum += (avgx - FirstArr[i]) * (avgx - FirstArr[i]);
                    yy_sum += (avgy - SecondArr[i]) * (avgy - SecondArr[i]);
                    xy_sum += (avgx - FirstArr[i]) * (avgy - SecondArr[i]);
                }
            }

            if (xx_sum < 1e-8 || yy_sum < 1e-8)
                return -2;

            xy_sum /= Math.Sqrt(xx_sum * yy_sum);
            return xy_sum;
        }

        public static double getRMSE(List<double> estimated_points, List<double> theoretical_points)
        {
            double sum = 0;
            for (int i = 0; i < estimated_points.Count(); i++)
            {
                if (!double.IsNaN(estimated_points[i]))
                    sum += Math.Pow(estimated_points[i] - theoretical_points[i], 2);
            }
            return Math.Sqrt(sum / estimated_points.Count(x => !double.IsNaN(x)));
        }


        /// <summary>
        /// Decay model of the monoisotopic fraction. The asymptote is (1 - bwe / 0.99984426)^NEH,
        /// and the result is asymptote + (1 - asymptote) * e^(-k t). It equals 1 at t = 0 and
        /// approaches the asymptote as t grows. For bwe = 0 it is 1 at all times. Any mode other
        /// than Dimethyl returns 0.
        /// </summary>
        public static double get_I0_t(float time, double turnoverRate, float I0_asymp, float I0_0, Constants.TurnoverRateComputationMode mode, double NEH,float bwe)
        {
            if (mode == Constants.TurnoverRateComputationMode.Dimethyl)
            {
                double asymptoteIntensity = Math.Pow((1.0 - bwe / 0.99984426), NEH);
                return asymptoteIntensity + (1.0 - asymptoteIntensity) * Math.Exp(-turnoverRate * time);
            }

            return 0;
        }

        /// <summary>
        /// Same model as get_I0_t, but the bwe argument is replaced by the BWE of the first file
        /// entry whose time exactly equals the given time. The list file is read again on every
        /// call.
        /// </summary>
        public static double get_I0_t_rmse_Test(float time, double turnoverRate,  float I0_asymp, float I0_0, Constants.TurnoverRateComputationMode mode, double NEH,float bwe)
        {
            ReadFiletxt txtReader = new ReadFiletxt("H:\\workplace2\\AnalysisForPaper\\DimethylLabeling Final\\QunatificationOutputFinal\\_dimethyl_all_test\\files.txt");
            txtReader.readFile();
            if (mode == Constants.TurnoverRateComputationMode.Dimethyl)
            {
                float changingbwe = txtReader.filecontents.Where(x => x.time == time).FirstOrDefault().BWE;
                double asymptoteIntensity = Math.Pow((1.0 - changingbwe / 0.99984426), NEH);
                return asymptoteIntensity + (1.0 - asymptoteIntensity) * Math.Exp(-turnoverRate * time);
            }

            return 0;
        }

        /// <summary>
        /// Mode-free form of the same decay curve. The confidence-interval code uses it to rebuild
        /// fitted points.
        /// </summary>
        public static double get_I0_t(float time, double turnoverRate, double NEH,float bwe)
        {
            double asymptoteIntensity = Math.Pow((1.0 - bwe / 0.99984426), NEH);
            return asymptoteIntensity + (1.0 - asymptoteIntensity) * Math.Exp(-turnoverRate * time);
        }

        /// <summary>
        /// Builds a new holder from the identification fields. The isotope intensities (2x6) and w
        /// (12) start as new zero arrays. The modification lists are rebuilt entry by entry, so
        /// later edits to either holder's lists do not touch the other. bPeptidePassed is set true
        /// whatever the source says.
        /// </summary>
        public static DataModels.PeptideHolder copyPeptideHolder(DataModels.PeptideHolder peptideEntry)
        {
            DataModels.PeptideHolder peptidenew = new DataModels.PeptideHolder(); 
            peptidenew.dIonscore = peptideEntry.dIonscore;
            peptidenew.bUniquePeptide = peptideEntry.bUniquePeptide;
            peptidenew.dRetTime = peptideEntry.dRetTime;
            peptidenew.Peptide = peptideEntry.Peptide;
            peptidenew.nScan = peptideEntry.nScan;
            peptidenew.nCharge = peptideEntry.nCharge;
            peptidenew.SeqMass = peptideEntry.SeqMass;
            peptidenew.SpecMass = peptideEntry.SpecMass;
            peptidenew.dExpect = peptideEntry.dExpect;
            peptidenew.bPeptide_ID_FDR = peptideEntry.bPeptide_ID_FDR;
            peptidenew.dIsotopes = new double[2, 6];
        
            peptidenew.w = new double[12];
            peptidenew.dModMasses = new List<double>();
            peptidenew.ModLocations = new List<int>();
            peptidenew.fTheoreticIsotopes = peptideEntry.fTheoreticIsotopes;
            peptidenew.Protein = peptideEntry.Protein;
            foreach (double ModMass in peptideEntry.dModMasses)
            {
                peptidenew.dModMasses.Add(ModMass);
            }

            foreach (int ModLocation in peptideEntry.ModLocations)
            {
                peptidenew.ModLocations.Add(ModLocation);
            }

            peptidenew.bPeptidePassed = true;
            return peptidenew;
        }

        /// <summary>
        /// Copies protein-level metadata with an empty peptide list and marks the protein as
        /// passed. Callers must add peptides themselves.
        /// </summary>
        public static DataModels.ProteinSet copyProteinSet(DataModels.ProteinSet proteinEntry)
        {
            DataModels.ProteinSet newProtein = new DataModels.ProteinSet();
            newProtein.Peptides = new List<DataModels.PeptideHolder>();
            newProtein.accession = proteinEntry.accession;
            newProtein.description = proteinEntry.description;
            newProtein.ProteinScore = proteinEntry.ProteinScore;
            newProtein.SeqCoverage = proteinEntry.SeqCoverage;
            newProtein.nSpectralCount = proteinEntry.nSpectralCount;
            newProtein.nDistinctSequences = proteinEntry.nDistinctSequences;
            newProtein.nSeqLength = proteinEntry.nSeqLength;
            newProtein.ProteinMass = proteinEntry.ProteinMass;
            newProtein.bProteinPassed = true; 
            return newProtein;
        }

        /// <summary>
        /// Scales I0_0 by the same power term as the decay asymptote. For example, bwe = 0 returns
        /// I0_0 unchanged.
        /// </summary>
        public static double get_I0_asymp_d2ome(float bwe,float I0_0,float NEH)
        {
            return I0_0*Math.Pow(1.0 - bwe / 0.99984426, NEH);
            
        }

        /// <summary>
        /// Gives a standard error for the rate: the square root of the residual variance (n-1 dof)
        /// divided by the sum of t^2*(fit - asymptote)^2. M0 is a percentage, so the asymptote
        /// is scaled by 1/100. Any exception yields 0.
        /// </summary>
        public static double sigma(List<double> experimental_points, List<double> theoretical_points, double M0, double Exchangeable_Hydrogens, double bwe,List<float> experimentTime)
        {
            try
            {
                double sigma = 0;
                double allvariances = 0;
                double asymtotemean = (M0 / 100) * Math.Pow((1 - bwe / 0.99984426), Exchangeable_Hydrogens);
                // Enumerable.Average throws when every point is NaN, and the catch below then
                // returns 0.
                double experimental_mean = experimental_points.Where(x => !double.IsNaN(x)).Average(x => x);
                for (int i = 0; i < experimental_points.Count(); i++)
                {
                    if (!double.IsNaN(experimental_points[i]))
                    {
                        double fitted_point = theoretical_points[i];
                        sigma += Math.Pow(experimental_points[i] - fitted_point, 2);
                        allvariances += Math.Pow(experimentTime[i], 2) * Math.Pow(fitted_point - asymtotemean, 2);
                    }
                }
                // The residual sum is divided by the non-NaN count minus one. With one point this
                // divides by zero and gives infinity, not an exception. A zero denominator sum
                // gives NaN.
                return Math.Sqrt((allvariances == 0 ? double.NaN : sigma / (experimental_points.Count(x => !double.IsNaN(x)) - 1) / allvariances));
            }
            catch (Exception)
            {
                return 0;
                
            }
        }

        /// <summary>
        /// n divided by the sum of reciprocals. For example, {2,4} gives 2 / 0.75 ≈ 2.667. An empty
        /// list gives NaN, and a zero entry makes the result 0.
        /// </summary>
        public static double getHarmonicMean(List<double> values)
        {
            return values.Count() / values.Select(x => 1.0 / x).Sum();
        }

        /// <summary>
        /// Grubbs critical value (N - 1)/√N · √(t² / (N - 2 + t²)), where t comes from
        /// find_critical with N - 2 degrees of freedom and the given alpha.
        /// </summary>
        public static double Grubbs_critical(int N, double alpha)
        {
            double critical = find_critical(N - 2, alpha);
            double criticalSquared = Math.Pow(critical, 2);
            return (N - 1) / Math.Sqrt(N) * Math.Sqrt(criticalSquared / (N - 2 + criticalSquared));
        }

        /// <summary>
        /// Student t density with nu degrees of freedom. The gamma ratio is formed in log space
        /// with MathNet's GammaLn, so large nu does not overflow.
        /// </summary>
        public static double t_distribution(int nu, double x)
        {
            return Math.Exp(SpecialFunctions.GammaLn((nu + 1) / 2.0) - (SpecialFunctions.GammaLn(nu / 2.0))) * (Math.Pow((1 + x * x / nu), -(nu + 1) / 2.0)) / Math.Sqrt((3.14 * nu));
        }

        /// <summary>
        /// Walks x up from 0 in steps of 1e-4 and adds twice the density times the step (rectangle
        /// rule over the symmetric interval). It returns the first x where that area reaches 1 -
        /// alpha/2. For example, alpha = 0.05 stops at an area of 0.975. Larger results take
        /// proportionally more iterations.
        /// </summary>
        public static double find_critical(int nu, double alpha)
        {
            double h = 0.0001;
            double target = 1 - alpha / 2;
            double res = 0;
            double sum = 0;
            while (sum < target)
            {
                sum += 2 * t_distribution(nu, res) * h;
                res += h;
            }

            return res;
        }

        /// <summary>
        /// Protein-level rate interval. A single peptide result keeps its own bounds. Otherwise the
        /// interval is rate ± 2 × the harmonic mean of the non-negative peptide sigmas. For
        /// example, rate 0.3 with a harmonic sigma of 0.05 gives [0.2, 0.4].
        /// </summary>
        public static List<double> computeProteinRateCI(double rateconstant, List<TurnoverRateGOF> AllResults_cut)
        {
            double lowerbound_final = 0;
            double upperbound_final = 0;

            if (AllResults_cut.Count == 1)
            {
                lowerbound_final = AllResults_cut[0].rate_lowerbound;
                upperbound_final = AllResults_cut[0].rate_upperbound;
            }
            else
            {
                // Negative sigmas are dropped before averaging. A zero sigma makes the harmonic
                // mean 0 and collapses the interval onto the rate.
                List<double> allsigmas = AllResults_cut.Select(x => x.sigma).Where(x => x >= 0).ToList();
                double d_HarmValue = BasicFunctions.getHarmonicMean(allsigmas);
                // if there is only one peptide then CI = 0
                if (allsigmas.Count() == 1)
                {
                    // With exactly one usable sigma, the interval has zero width at the rate.
                    lowerbound_final = upperbound_final = rateconstant;
                }
                else
                {
                    lowerbound_final = (rateconstant - 2*d_HarmValue);
                    upperbound_final = (rateconstant + 2*d_HarmValue);
                }
            }

            // The lower bound is never negative. An empty result list reaches here as NaN bounds,
            // which the next lines turn into [0, 0].
            if (lowerbound_final < 0)
                lowerbound_final = 0;

            lowerbound_final = double.IsNaN(lowerbound_final) ? 0 : lowerbound_final;
            upperbound_final = double.IsNaN(upperbound_final) ? 0 : upperbound_final;

            return new List<double>() { lowerbound_final, upperbound_final};
        }

        /// <summary>
        /// Peptide rate interval: rate + sigma × t quantiles at 0.025 and 0.975 with NDP - 1
        /// degrees of freedom. When the lower bound comes out negative, sigma is recomputed from
        /// rebuilt fitted points and both bounds are redone. Any exception returns [0, 0].
        /// </summary>
        public static List<double> getPeptideRateConfidenceInterval(double rateconstant,double sigma_value, int NDP,  float[] fTheoreticalIsotopes,  List<double> experimentalValue,List<float> experimentaltime, float szNEH,float final_BWE)
        {
            try
            {
                double lowerbound = 0;
                double upperbound = 0;
                Dimethyl_Quantification.utils.TDistributionCaller tDistributionCaller = new Dimethyl_Quantification.utils.TDistributionCaller();
                //compute fraction of seq. specific C isotopes for each level
                float fractionSeqSpecificIsotopes = 100.0f * fTheoreticalIsotopes[0] / (fTheoreticalIsotopes[0] + fTheoreticalIsotopes[1] + fTheoreticalIsotopes[2] + fTheoreticalIsotopes[3] + fTheoreticalIsotopes[4] + fTheoreticalIsotopes[5]);
                
                //Ndp = 1 => the interval is equal to the turnover rate
                if (NDP <= 1)
                {
                    upperbound = lowerbound = rateconstant;
                    return new List<double>() { lowerbound, upperbound };
                }
             
                // if the peptide has less than 3 or 2 exp points its a good idea to shrink the parameters to give a better interval
                lowerbound = (rateconstant + sigma_value * (float)tDistributionCaller.invcdf_T(0.025, NDP - 1));
                upperbound = (rateconstant + sigma_value * (float)tDistributionCaller.invcdf_T(0.975, NDP - 1));

                // For rates between ln 2 (about 0.693) and 1, sigma is recomputed from the plain
                // decay curve. For rates of at least 1, or at most ln 2, one fitted point is
                // altered first.
                if(lowerbound < 0)
                {
                    //rate large enough that we need to compute the sigma again 
                    if (rateconstant >= 1 || (rateconstant < 1 & rateconstant > Math.Log(2)))
                    {
                        float sigma = 0;
                        List<double> theoripoints_new = new List<double>();

                        // 1<rateconstant<log(2)
                        double shrinkFactor = 1.0;
                        if (rateconstant < 1 & rateconstant > Math.Log(2))
                        {
                            shrinkFactor = shrinkFactor -0.1*shrinkFactor;
                            theoripoints_new = experimentaltime.Select(x => BasicFunctions.get_I0_t(x, rateconstant, szNEH,final_BWE)).ToList();
                            sigma = (float)BasicFunctions.sigma(experimentalValue,
                                    theoripoints_new, fractionSeqSpecificIsotopes, szNEH, final_BWE, experimentaltime);

                            lowerbound = (float)(rateconstant + sigma * tDistributionCaller.invcdf_T(0.025, NDP - 1));
                            upperbound = (float)(rateconstant + sigma * tDistributionCaller.invcdf_T(0.975, NDP - 1));
                        }
                        // compute sigma by filling in one BWE
                        else if (rateconstant >= 1 || lowerbound <= 0)
                        {
                            // The search starts at 1, so the first point is never altered. If no
                            // later point is non-NaN, index ends at Count and no point is
                            // replaced.
                            int index=1;
                            for (; index < experimentalValue.Count(); index++)
                            {
                                if(!double.IsNaN(experimentalValue[index]))
                                    break;
                            }

                            List<double> theoripoints = experimentaltime.Select(x => BasicFunctions.get_I0_t(x, rateconstant, szNEH,final_BWE)).ToList();
                        
                            for (int i = 0; i < theoripoints.Count(); i++)
                            {
                                if (i == index)
                                {
                                    // The chosen fitted point becomes the midpoint between the
                                    // first and last fitted values. For example, [1.0, 0.8, 0.6,
                                    // 0.5] with index 1 puts 1.0 - 0.25 = 0.75 in place of 0.8.
                                    theoripoints_new.Add(theoripoints[0] - ((theoripoints[0] - theoripoints[theoripoints.Count() - 1]) / 2));
                                }
                                else
                                    theoripoints_new.Add(theoripoints[i]);
                            }

                            sigma = (float)BasicFunctions.sigma(experimentalValue,
                                    theoripoints_new, fractionSeqSpecificIsotopes, szNEH, final_BWE, experimentaltime);

                            lowerbound = (float)(rateconstant + sigma * tDistributionCaller.invcdf_T(0.025, NDP - 1));
                            upperbound = (float)(rateconstant + sigma * tDistributionCaller.invcdf_T(0.975, NDP - 1));
                        }
                    }
                    else
                    {
                        // Rates of at most ln 2 use the same single-point replacement as the
                        // high-rate branch.
                        List<double> theoripoints_new = new List<double>();

                        int index = 1;
                        float sigma = 0;
                        for (; index < experimentalValue.Count(); index++)
                        {
                            if (!double.IsNaN(experimentalValue[index]))
                                break;
                        }


                        List<double> theoripoints = experimentaltime.Select(x => BasicFunctions.get_I0_t(x, rateconstant, szNEH,final_BWE)).ToList();
                        for (int i = 0; i < theoripoints.Count(); i++)
                        {
                            if (i == index)
                            {
                                theoripoints_new.Add(theoripoints[0] - ((theoripoints[0] - theoripoints[theoripoints.Count() - 1]) / 2));
                            }
                            else
                                theoripoints_new.Add(theoripoints[i]);
                        }

                        sigma = (float)BasicFunctions.sigma(experimentalValue,theoripoints_new, fractionSeqSpecificIsotopes, szNEH, 
                            final_BWE,experimentaltime);

                        lowerbound = (float)(rateconstant + sigma * tDistributionCaller.invcdf_T(0.025, NDP - 1));
                        upperbound = (float)(rateconstant + sigma * tDistributionCaller.invcdf_T(0.975, NDP - 1));
                    }
                }

                // Recomputed bounds are only clamped at zero here. NaN from sigma becomes 0 for
                // either bound.
                lowerbound = lowerbound < 0 ? 0 : lowerbound;

                lowerbound = double.IsNaN(lowerbound) ? 0 : lowerbound;
                upperbound = double.IsNaN(upperbound) ? 0 : upperbound;

                return new List<double>() { lowerbound, upperbound };
            }
            catch (Exception)
            {
                return new List<double>() {0, 0 };
            }
        }
    }
}
