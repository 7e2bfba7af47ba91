/*
 * Simulates a whole labelling experiment on disk and runs the program's entry point over it. For
 * each labelling time, run() draws MS1 scans where every peptide elutes as a Gaussian, with a
 * natural isotope envelope in the light channel and a labelled one in the intermediate channel.
 * search() writes light-channel identifications for the same run. The test writes these, with
 * files.txt and quant.state, to a fresh folder and calls Main. It then checks each protein's
 * fitted rate and the Quant.csv rows of the peptide left out of the second run's search.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using IsotopomerDynamics;
using PeptideMassAndFragments;
using Xunit;

namespace Dimethyl_Quantification.Tests
{
    /// <summary>
    /// Runs the program as a user does on a synthetic experiment: four runs a day apart in
    /// labelling time, each a labelled sample mixed with its time-0 reference.
    /// </summary>
    public class EndToEndTests
    {
        /// <summary>
        /// RateConstant is the k that drives a peptide's label uptake, RetTime is its apex in
        /// minutes before drift is added, and Abundance is the height of its elution peak.
        /// </summary>
        class SyntheticPeptide
        {
            public string Accession, Sequence;
            public double RateConstant, RetTime, Abundance;
        }

        /// <summary>
        /// Written as every run's BWE in files.txt, and used in run() as the plateau that pxt rises
        /// toward.
        /// </summary>
        const double Bwe = 0.05;
        /// <summary>
        /// Labelling time of each run; it also names the run's files day1, day3, day7 and day14.
        /// </summary>
        static readonly float[] Times = { 1, 3, 7, 14 };
        /// <summary>
        /// Minutes added to each run's apexes and search times; the largest, 0.3, equals the
        /// ElutionTimeWindow written to quant.state.
        /// </summary>
        static readonly double[] Drift = { 0, 0.3, -0.2, 0.15 };
        static readonly SyntheticPeptide[] Peptides =
        {
            new SyntheticPeptide() { Accession = "P10001", Sequence = "TLSGFVYLK", RateConstant = 0.3, RetTime = 2.0, Abundance = 2e6 },
            new SyntheticPeptide() { Accession = "P10001", Sequence = "LTFGYIVR", RateConstant = 0.3, RetTime = 4.1, Abundance = 1e6 },
            new SyntheticPeptide() { Accession = "P20002", Sequence = "VWLTFGSK", RateConstant = 0.1, RetTime = 6.0, Abundance = 1.5e6 },
            new SyntheticPeptide() { Accession = "P20002", Sequence = "FLTYGLVR", RateConstant = 0.1, RetTime = 7.9, Abundance = 1e6 },
            new SyntheticPeptide() { Accession = "P20002", Sequence = "ITGFLWYK", RateConstant = 0.1, RetTime = 9.7, Abundance = 3e6 },
        };
        /// <summary>
        /// The peptide left out of the second run's search results.
        /// </summary>
        const string Missing = "FLTYGLVR";

        /// <summary>
        /// One label on the N-terminus plus one for a final K, so TLSGFVYLK gives 2 and LTFGYIVR
        /// gives 1.
        /// </summary>
        static int labels(string sequence)
        {
            return sequence.EndsWith("K") ? 2 : 1;
        }

        /// <summary>
        /// Charge-2 m/z of the peptide plus its labels' mass spread over two charges; search()
        /// reports this same value.
        /// </summary>
        static double lightMz(string sequence)
        {
            Peptide peptide = new Peptide();
            peptide.Compute_Peptide_Sequence_mass(sequence, 2);
            return peptide.d_mz + labels(sequence) * Constants.massDiff_LightChannel_mascot / 2;
        }

        static List<TestFiles.Scan> run(int r)
        {
            MassIsotopomers isotopomers = new MassIsotopomers();
            var envelopes = Peptides.Select(p =>
            {
                float[] natural = new float[6], labelled = new float[6];
                new TheoreticalIsotopeCalculator().StartToComputeSequenceIsotopes(p.Sequence, natural);
                // pxt rises toward Bwe as 1 - exp(-k t): for k = 0.3 at time 1 it is about 0.013,
                // and for k = 0.1 at time 14 about 0.038.
                double pxt = Bwe * (1 - Math.Exp(-p.RateConstant * Times[r]));
                isotopomers.CalculateMIDynamics(natural, labelled, (float)pxt, isotopomers.NumberOfExchangeableHydrogens(p.Sequence));
                // The intermediate envelope sits above the light one by the per-label mass
                // difference, times the label count, over charge 2, and carries the labelled
                // fractions.
                double intermediateMz = lightMz(p.Sequence) + labels(p.Sequence) * (Constants.massDiff_IntermediateChannel_mascot - Constants.massDiff_LightChannel_mascot) / 2;
                return new[] { Tuple.Create(p, lightMz(p.Sequence), natural), Tuple.Create(p, intermediateMz, labelled) };
            }).SelectMany(x => x).ToList();

            List<TestFiles.Scan> scans = new List<TestFiles.Scan>();
            // 601 scans 0.02 minutes apart span 0 to 12 minutes, which is past the latest drifted
            // apex of 9.7 + 0.3 = 10.0.
            for (int i = 0; i <= 600; i++)
            {
                double time = i * 0.02;
                // A fixed peak at m/z 1999 keeps every scan non-empty.
                List<double[]> points = new List<double[]>() { new[] { 1999.0, 1000.0 } };
                foreach (var envelope in envelopes)
                {
                    // Gaussian of width 0.06 minutes. Tails below 10 are dropped; for an abundance
                    // of 1e6 this happens about 4.8 widths, or 0.29 minutes, from the apex.
                    double elution = envelope.Item1.Abundance * Math.Exp(-0.5 * Math.Pow((time - envelope.Item1.RetTime - Drift[r]) / 0.06, 2));
                    if (elution < 10)
                        continue;
                    for (int m = 0; m < 6; m++)
                    {
                        // Peaks are deltaC13 / 2 apart at charge 2, and each is a centre point
                        // with half-height points 0.008 either side of it.
                        double centre = envelope.Item2 + m * Constants.deltaC13 / 2;
                        points.Add(new[] { centre - 0.008, 0.5 * elution * envelope.Item3[m] });
                        points.Add(new[] { centre, elution * envelope.Item3[m] });
                        points.Add(new[] { centre + 0.008, 0.5 * elution * envelope.Item3[m] });
                    }
                }
                // Points from overlapping envelopes arrive out of order, so they are sorted by
                // m/z.
                points = points.OrderBy(x => x[0]).ToList();
                scans.Add(new TestFiles.Scan() { RetTime = time, MoverZ = points.Select(x => x[0]).ToArray(), Intensity = points.Select(x => x[1]).ToArray() });
            }
            return scans;
        }

        /// <summary>
        /// Rank-1 matches of the light channel, three per peptide around its apex, retention times
        /// in seconds.
        /// </summary>
        static string search(int r)
        {
            StringBuilder text = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<MzIdentML xmlns=\"http://psidev.info/psi/pi/mzIdentML/1.1\" id=\"s\" version=\"1.1.0\">\n<SequenceCollection>\n");
            foreach (string accession in Peptides.Select(x => x.Accession).Distinct())
                text.AppendFormat("<DBSequence id=\"DB_{0}\" accession=\"{0}\" length=\"300\" searchDatabase_ref=\"SDB\"/>\n", accession);
            foreach (SyntheticPeptide p in Peptides)
            {
                // The K label's location equals the sequence length, which is the last residue,
                // matching labels().
                text.AppendFormat("<Peptide id=\"{0}\"><PeptideSequence>{0}</PeptideSequence><Modification location=\"0\" monoisotopicMassDelta=\"28.0313\"/>", p.Sequence);
                if (labels(p.Sequence) == 2)
                    text.AppendFormat("<Modification location=\"{0}\" residues=\"K\" monoisotopicMassDelta=\"28.0313\"/>", p.Sequence.Length);
                text.AppendFormat("</Peptide>\n<PeptideEvidence id=\"PE_{0}\" peptide_ref=\"{0}\" dBSequence_ref=\"DB_{1}\" isDecoy=\"false\"/>\n", p.Sequence, p.Accession);
            }
            text.Append("</SequenceCollection>\n<DataCollection><AnalysisData><SpectrumIdentificationList id=\"SIL\">\n");
            int n = 0;
            // r = 1 omits Missing, which leaves it identified in three of the four runs.
            foreach (SyntheticPeptide p in Peptides.Where(x => r != 1 || x.Sequence != Missing))
            {
                // Three matches sit -0.04, 0 and +0.05 minutes around the drifted apex and are
                // written in seconds: TLSGFVYLK's middle match in the second run is at 60 x (2.0 +
                // 0.3) = 138.
                foreach (double offset in new[] { -0.04, 0, 0.05 })
                {
                    n++;
                    text.AppendFormat(CultureInfo.InvariantCulture, "<SpectrumIdentificationResult id=\"SIR_{0}\" spectrumID=\"controllerType=0 controllerNumber=1 scan={0}\" spectraData_ref=\"SD\">" +
                        "<SpectrumIdentificationItem id=\"SII_{0}\" rank=\"1\" chargeState=\"2\" calculatedMassToCharge=\"{1}\" experimentalMassToCharge=\"{1}\" passThreshold=\"true\" peptide_ref=\"{2}\">" +
                        "<PeptideEvidenceRef peptideEvidence_ref=\"PE_{2}\"/><cvParam cvRef=\"PSI-MS\" accession=\"MS:1001171\" name=\"Mascot:score\" value=\"45\"/></SpectrumIdentificationItem>" +
                        "<cvParam cvRef=\"PSI-MS\" accession=\"MS:1000016\" name=\"scan start time\" value=\"{3}\" unitName=\"second\"/></SpectrumIdentificationResult>\n",
                        n, lightMz(p.Sequence), p.Sequence, 60 * (p.RetTime + Drift[r] + offset));
                }
            }
            text.Append("</SpectrumIdentificationList></AnalysisData></DataCollection>\n</MzIdentML>\n");
            return text.ToString();
        }

        [Fact]
        public void programFitsEachProteinsRateAndQuantifiesThePeptideMatchedBetweenRuns()
        {
            // The directory is restored in finally, so a change made while Main runs cannot reach
            // later tests.
            string current = Directory.GetCurrentDirectory();
            try
            {
                string folder = TestFiles.newFolder();
                List<string> lines = new List<string>();
                for (int r = 0; r < Times.Length; r++)
                {
                    string name = Path.Combine(folder, "day" + Times[r]);
                    TestFiles.writeMzML(name + ".mzML", run(r));
                    File.WriteAllText(name + ".mzid", search(r));
                    // The first run's paths are quoted, as files.txt allows.
                    lines.Add(string.Format(CultureInfo.InvariantCulture, r == 0 ? "{0} \"{1}.mzML\" \"{1}.mzid\" {2}" : "{0} {1}.mzML {1}.mzid {2}", Times[r], name, Bwe));
                }
                File.WriteAllLines(Path.Combine(folder, "files.txt"), lines);
                // With both consistency values at 3, Missing, seen in three of the four runs, sits
                // exactly at the limit.
                File.WriteAllLines(Path.Combine(folder, "quant.state"), new[]
                {
                    "ElutionTimeWindow = 0.3   // minutes",
                    "MassAccuracy = 20 ppm",
                    "ProteinConsistency = 3",
                    "PeptideConsistency = 3",
                });

                Assert.Equal(0, InputTests.runMain(new[] { Path.Combine(folder, "files.txt") }));

                foreach (var protein in Peptides.GroupBy(x => x.Accession))
                {
                    Assert.True(File.Exists(Path.Combine(folder, protein.Key + ".Quant.csv")));
                    // The last row's second column is the fitted rate, which must lie within 30%
                    // of the true k: 0.21 to 0.39 for P10001 and 0.07 to 0.13 for P20002.
                    string[] proteinRow = File.ReadAllLines(Path.Combine(folder, protein.Key + ".RateConst.csv")).Last().Split(',');
                    double rate = double.Parse(proteinRow[1], CultureInfo.InvariantCulture);
                    Assert.InRange(rate, 0.7 * protein.First().RateConstant, 1.3 * protein.First().RateConstant);
                }

                // Both channels of the second run hold the missing peptide, placed with no ion score.
                List<string[]> placed = File.ReadAllLines(Path.Combine(folder, "P20002.Quant.csv")).Select(x => x.Split(','))
                                            .Where(x => x[0] == Missing && x[3].EndsWith("day3.mzML")).ToList();
                // Column 0 is the sequence and column 3 the mzML path; for both rows, column 6
                // must read 0 and column 7 must be positive.
                Assert.Equal(2, placed.Count);
                Assert.All(placed, x => Assert.Equal("0", x[6]));
                Assert.All(placed, x => Assert.True(double.Parse(x[7], CultureInfo.InvariantCulture) > 0));
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }
    }
}
