/*
 * Builds a labelling experiment in memory from a real files.txt and quant.state and runs the
 * rate-constant and quant writers on it. Each files.txt line yields a reference experiment at time
 * 0 and a labelled one at its time. Reference isotopes are set from the peptide's natural M0–M3,
 * and labelled M0 follows get_I0_t for rate k. The time-3 line is left unquantified, and
 * TAPGEIVNAK appears under one line only. The assertions then read the fitted rate, error columns
 * and row counts back from the CSV files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataModels;
using Dimethyl_Quantification.utils;
using Xunit;

namespace Dimethyl_Quantification.Tests
{
    public class ResultWriterTests
    {
        /// <summary>
        /// Row 1 of the 2×6 dIsotopes array is the one the test fills, and w[0] carries its weight.
        /// Each holder has one light-channel modification at position 0.
        /// </summary>
        internal static PeptideHolder holder(string sequence, double mz)
        {
            return new PeptideHolder()
            {
                Peptide = sequence, nCharge = 2, SeqMass = mz, dRetTime = 600, dIonscore = 40, bUniquePeptide = true, bPeptidePassed = true,
                ModLocations = new List<int>() { 0 }, dModMasses = new List<double>() { Constants.massDiff_LightChannel_mascot },
                dIsotopes = new double[2, 6], w = new double[12],
            };
        }

        /// <summary>
        /// Four files.txt lines; SAGEVLDLR is in every experiment, with I0 made by get_I0_t, the
        /// last line's raised by 0.1 %, and the labelled holder of the second line left
        /// unquantified; TAPGEIVNAK is only in the first file.
        /// </summary>
        [Fact]
        public void fitRecoversTheRateOfItsPointsSkipsUnquantifiedLinesAndInconsistentPeptides()
        {
            // The writer puts its CSV files in the current directory, so the test switches to a
            // fresh folder and restores the original in finally.
            string current = Directory.GetCurrentDirectory();
            try
            {
                string folder = TestFiles.newFolder();
                Directory.SetCurrentDirectory(folder);
                float[] times = { 1, 3, 7, 14 };
                const float bwe = 0.05f;
                const double k = 0.2;
                // Each line reads "time mzML mzid 0.05", for example "7 /data/day7.mzML
                // /data/day7.mzid 0.05".
                File.WriteAllLines("files.txt", times.Select(x => string.Format("{0} /data/day{0}.mzML /data/day{0}.mzid 0.05", x)));
                File.WriteAllLines("quant.state", new[] { "protein_consistency = 2", "peptide_consistency = 2" });
                ReadFiletxt filesTxt = new ReadFiletxt("files.txt");
                filesTxt.readFile();

                ExperimentCollection experiments = new ExperimentCollection() { ExperimentsList = new List<ProteinCollection>() };
                Dictionary<string, float> basePeaks = new Dictionary<string, float>();
                // Eight experiments. Even e is a line's reference, with time and fBWE both 0. Odd
                // e is the labelled run at times[e / 2], and both share that line's mzML.
                for (int e = 0; e < 2 * times.Length; e++)
                {
                    string mzml = filesTxt.filecontents[e / 2].mzML_path;
                    basePeaks[mzml] = 1e7f;
                    ProteinSet protein = new ProteinSet() { accession = "sp/P1/TEST", Peptides = new List<PeptideHolder>() { holder("SAGEVLDLR", 494.277) } };
                    // TAPGEIVNAK is added only for e 0 and 1, the first files.txt line.
                    if (e < 2)
                        protein.Peptides.Add(holder("TAPGEIVNAK", 528.308));
                    experiments.ExperimentsList.Add(new ProteinCollection()
                    {
                        smzML = mzml, sExperimentFile = filesTxt.filecontents[e / 2].mzid_path, ProteinsList = new List<ProteinSet>() { protein },
                        fExperimentTime = e % 2 == 0 ? 0 : times[e / 2], fBWE = e % 2 == 0 ? 0 : bwe,
                    });
                }
                Dictionary<string, ProteinDetailInfo> proteins = new Dictionary<string, ProteinDetailInfo>();
                Dictionary<string, PeptideDetailInfo> peptides = new Dictionary<string, PeptideDetailInfo>();
                Program.getStartEndElutionTimeOfPeptides(experiments, proteins, peptides);

                // M0–M3 and NEH are taken from the detail info that
                // getStartEndElutionTimeOfPeptides built, not computed here.
                PeptideDetailInfo quantified = peptides.Values.Single(x => x.Sequence == "SAGEVLDLR");
                float[] natural = { quantified.M0, quantified.M1, quantified.M2, quantified.M3 };
                // Fraction of M0 in the natural M0–M3 envelope, which scales get_I0_t into a
                // labelled M0.
                double referenceM0 = natural[0] / natural.Sum();
                for (int line = 0; line < times.Length; line++)
                {
                    PeptideHolder reference = experiments.ExperimentsList[2 * line].ProteinsList[0].Peptides[0];
                    for (int j = 0; j < 4; j++)
                        reference.dIsotopes[1, j] = 1e6 * natural[j];
                    reference.w[0] = 1e5;
                    // The time-3 labelled holder keeps all-zero isotopes, so that line has no
                    // measured value.
                    if (line == 1)
                        continue;
                    PeptideHolder labelled = experiments.ExperimentsList[2 * line + 1].ProteinsList[0].Peptides[0];
                    // Only the time-14 point is raised by 0.1 %, so the fit cannot be exact and
                    // RMSE is nonzero.
                    double m0 = referenceM0 * BasicFunctions.get_I0_t(times[line], k, quantified.NEH, bwe) * (line == 3 ? 1.001 : 1);
                    labelled.dIsotopes[1, 0] = 1e6 * m0;
                    // M0 and M1 are split so that together they total 1e6.
                    labelled.dIsotopes[1, 1] = 1e6 * (1 - m0);
                    labelled.w[0] = 1e5;
                }

                QuantificationResultWriter.writeQuantAndRateConstFiles(experiments, proteins, peptides, new ReadQuantState("quant.state"), bwe, basePeaks, filesTxt);

                // Skips the header. One row for SAGEVLDLR and one for the protein remain.
                List<string[]> rates = File.ReadAllLines("sp_P1_TEST.RateConst.csv").Skip(1).Select(x => x.Split(',')).ToList();
                Assert.Equal(2, rates.Count);
                string[] row = rates[0];
                Assert.Equal("SAGEVLDLR", row[0]);
                Assert.Equal(k, double.Parse(row[5]), 3);
                Assert.Equal("3", row[14]);
                Assert.Equal(0.01, double.Parse(row[15]), 6);
                // Columns 16 to 23 hold value pairs for times 1, 3, 7 and 14, so column 18 is the
                // unquantified time-3 point.
                Assert.Equal("NaN", row[18]);
                // Time 7 was not perturbed, so its column-20 value is exactly get_I0_t at 7.
                Assert.Equal(BasicFunctions.get_I0_t(7, k, quantified.NEH, bwe), double.Parse(row[20]), 6);
                // RMSE and sigma come from the three measured points; sigma's asymptote is that
                // of I0, which starts at 1.
                int[] measured = { 16, 20, 22 };
                double squares = measured.Sum(i => Math.Pow(double.Parse(row[i]) - double.Parse(row[i + 1]), 2));
                double asymptote = Math.Pow(1 - bwe / 0.99984426, quantified.NEH);
                // Each time is paired with its column pair's second value measured from the
                // asymptote. Times 1, 7 and 14 match columns 16, 20 and 22.
                double spread = measured.Select((i, t) => Math.Pow(new[] { 1, 7, 14 }[t] * (double.Parse(row[i + 1]) - asymptote), 2)).Sum();
                Assert.Equal(1, double.Parse(row[12]) / Math.Sqrt(squares / 3), 6);
                // Sigma divides the squares by 2, which is three points minus one fitted rate, and
                // by the time-weighted spread.
                Assert.Equal(1, double.Parse(row[13]) / Math.Sqrt(squares / 2 / spread), 6);
                Assert.Equal("sp/P1/TEST", rates[1][0]);
                Assert.Equal(k, double.Parse(rates[1][1]), 3);
                // Column 4 of the protein row is 1, with SAGEVLDLR the only peptide listed.
                Assert.Equal("1", rates[1][4]);

                List<string> quant = File.ReadAllLines("sp_P1_TEST.Quant.csv").Skip(1).ToList();
                Assert.Equal(8, quant.Count);
                // Eight data rows, none for TAPGEIVNAK, which occurs in one files.txt line while
                // peptide_consistency is 2.
                Assert.DoesNotContain(quant, x => x.StartsWith("TAPGEIVNAK"));
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }
    }
}
