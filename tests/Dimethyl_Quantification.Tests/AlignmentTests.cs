/*
 * Tests retention-time alignment and match-between-runs. One test writes two synthetic mzML runs
 * offset by a known shift and maps a time in each direction. Another builds an alignment map by
 * hand and checks interpolation and the fallback to the mean of the source times. A third runs MBR
 * over eight experiments and checks where the missing peptides are placed. Times go into
 * findCorrespondingRetTime in seconds, while alignment points are in minutes, so each expected
 * value is a minute figure times 60.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using d2ome_Miscellaneous_Functions;
using DataModels;
using Dimethyl_Quantification.utils;
using Xunit;

namespace Dimethyl_Quantification.Tests
{
    public class AlignmentTests
    {
        /// <summary>
        /// Apex times in minutes of the unshifted run; neighbouring peaks are between 0.6 and 1.8
        /// min apart.
        /// </summary>
        static readonly double[] PeakTimes = { 2.1, 3.4, 4.0, 5.6, 7.3, 8.1, 9.5, 11.2, 12.6, 13.3, 15.0, 16.8, 18.2 };

        /// <summary>
        /// A 20-minute run, a scan every 0.02 min, whose total ion current is a row of Gaussian
        /// peaks shifted by the given minutes.
        /// </summary>
        static List<TestFiles.Scan> shiftedChromatogram(double shift)
        {
            // 1001 scans 0.02 min apart, so times run from 0 to exactly 20 min.
            return Enumerable.Range(0, 1001).Select(i =>
            {
                double time = i * 0.02;
                // A baseline of 100, plus one Gaussian per apex with sigma 0.06 min and heights
                // cycling 1e5, 2e5, 3e5 by index; e.g. the peak at 9.5 (index 6) has height 1e5
                // and the one at 8.1 (index 5) has 3e5.
                double current = 100 + PeakTimes.Select((x, j) => (1 + j % 3) * 1e5 * Math.Exp(-0.5 * Math.Pow((time - x - shift) / 0.06, 2))).Sum();
                // Every scan carries a single m/z of 600, whose intensity is the whole current.
                return new TestFiles.Scan() { RetTime = time, MoverZ = new[] { 600.0 }, Intensity = new[] { current } };
            }).ToList();
        }

        [Fact]
        public void warpingRecoversTheShiftBetweenTwoRunsInBothDirections()
        {
            string current = Directory.GetCurrentDirectory();
            // The current directory is switched to the new folder, so anything written relative to
            // it lands there; the finally block restores it for other tests.
            try
            {
                string folder = TestFiles.newFolder();
                Directory.SetCurrentDirectory(folder);
                List<string> runs = new List<string>() { Path.Combine(folder, "day1.mzML"), Path.Combine(folder, "day3.mzML") };
                TestFiles.writeMzML(runs[0], shiftedChromatogram(0));
                // Day3 is the same run, 0.36 min (21.6 s) later.
                TestFiles.writeMzML(runs[1], shiftedChromatogram(0.36));

                Chromatographic_alignment.alignChromatograms(runs);
                // The float list gives each run's time, 1 and 3, in the order of runs.
                var map = Chromatographic_alignment.PrepareHashMap(Chromatographic_alignment.ReadAlignmentFiles(runs, new List<float>() { 1, 3 }));

                // The test expects the alignment to leave no CSV file in the folder.
                Assert.Empty(Directory.GetFiles(folder, "*.csv"));
                // 9.5 min in day1 elutes at 9.86 min in day3, and back; a scan is 1.2 s.
                float inDay3 = Chromatographic_alignment.findCorrespondingRetTime(map, new List<float>() { 1 }, new List<float>() { 570 }, 3, " ",
                                                                                  new List<string>() { Path.Combine(folder, "day1") });
                // The ±2.4 s window allows two scans either way.
                Assert.InRange(inDay3, 591.6 - 2.4, 591.6 + 2.4);
                float inDay1 = Chromatographic_alignment.findCorrespondingRetTime(map, new List<float>() { 3 }, new List<float>() { 591.6f }, 1, " ",
                                                                                  new List<string>() { Path.Combine(folder, "day3") });
                Assert.InRange(inDay1, 570 - 2.4, 570 + 2.4);
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        [Fact]
        public void retentionTimesMapThroughMatchingAlignmentsOrFallBackToTheirMean()
        {
            ConsistentPeptidesHelper.TraversalResult2 day1ToDay7 = new ConsistentPeptidesHelper.TraversalResult2()
            {
                sSourceRun = "day1", fSourceTime = 1, sTargetRun = "day7", fTargetTime = 7,
                fSourceRetTimes = new List<float>() { 0, 10, 20 },
                fTargetRetTimes = new List<float>() { 0, 11, 20 },
            };
            ConsistentPeptidesHelper.TraversalResult2 day3ToDay7 = new ConsistentPeptidesHelper.TraversalResult2()
            {
                sSourceRun = "day3", fSourceTime = 3, sTargetRun = "day7", fTargetTime = 7,
                fSourceRetTimes = new List<float>() { 0, 20 },
                fTargetRetTimes = new List<float>() { 1, 21 },
            };
            // Both alignments target day7, time 7; none targets time 14.
            var map = Chromatographic_alignment.PrepareHashMap(new List<ConsistentPeptidesHelper.TraversalResult2>() { day1ToDay7, day3ToDay7 });
            List<string> known = new List<string>() { "/data/day1", "/data/day3" };

            // day1: 5 min maps to 5.5 min; day3: 6 min maps to 7 min; their mean is 6.25 min.
            float mapped = Chromatographic_alignment.findCorrespondingRetTime(map, new List<float>() { 1, 3 }, new List<float>() { 300, 360 }, 7, " ", known);
            // 300 s is 5 min on the day1 curve and 360 s is 6 min on the day3 curve; the expected
            // 6.25 min is 375 s.
            Assert.Equal(375, mapped, 2);

            // No alignment into a run of time 14, and none from an unknown run: the mean is used.
            Assert.Equal(330, Chromatographic_alignment.findCorrespondingRetTime(map, new List<float>() { 1, 3 }, new List<float>() { 300, 360 }, 14, " ", known), 2);
            // day5 appears in no alignment, so its single 450 s, the mean of one value, comes back
            // unchanged.
            Assert.Equal(450, Chromatographic_alignment.findCorrespondingRetTime(map, new List<float>() { 5 }, new List<float>() { 450 }, 7, " ",
                                                                                 new List<string>() { "/data/day5" }), 2);
        }

        /// <summary>
        /// A two-point line from 0 to 20 min, moved by a constant number of minutes. The target
        /// time comes from the run name after "day", e.g. "day14" gives 14. The source time is left
        /// at 0.
        /// </summary>
        static ConsistentPeptidesHelper.TraversalResult2 shift(string source, string target, float minutes)
        {
            return new ConsistentPeptidesHelper.TraversalResult2()
            {
                sSourceRun = source, sTargetRun = target, fTargetTime = float.Parse(target.Substring(3)),
                fSourceRetTimes = new List<float>() { 0, 20 }, fTargetRetTimes = new List<float>() { minutes, 20 + minutes },
            };
        }

        /// <summary>
        /// Four runs; SAGEVLDLR of P1 is identified at 600 s in day1 and day3 only, LTFGYIVR,
        /// shared by P2 and P3, at 600 s in every run but day7.
        /// </summary>
        [Fact]
        public void matchBetweenRunsAveragesEveryIdentifyingRunAndNoEarlierPlacement()
        {
            // Experiments come in pairs per run: e and e+1 share times[e / 2]. The even one has
            // experiment time 0 and the odd one the run's time, so experiments 4 and 5 are day7
            // and 6 and 7 are day14.
            float[] times = { 1, 3, 7, 14 };
            ExperimentCollection experiments = new ExperimentCollection() { ExperimentsList = new List<ProteinCollection>() };
            for (int e = 0; e < 8; e++)
            {
                float time = times[e / 2];
                List<ProteinSet> proteins = new List<ProteinSet>();
                // SAGEVLDLR is added only to day1 and day3, experiments 0 to 3.
                if (time < 7)
                    proteins.Add(new ProteinSet() { accession = "P1", Peptides = new List<PeptideHolder>() { ResultWriterTests.holder("SAGEVLDLR", 494.277) } });
                // LTFGYIVR is added under both P2 and P3 in every run but day7.
                if (time != 7)
                    foreach (string accession in new[] { "P2", "P3" })
                        proteins.Add(new ProteinSet() { accession = accession, Peptides = new List<PeptideHolder>() { ResultWriterTests.holder("LTFGYIVR", 484.786) } });
                experiments.ExperimentsList.Add(new ProteinCollection()
                {
                    smzML = "/data/day" + time + ".mzML", sExperimentFile = "/data/day" + time + ".mzid", ProteinsList = proteins, fExperimentTime = e % 2 == 0 ? 0 : time,
                });
            }
            Dictionary<string, ProteinDetailInfo> proteinsIndex = new Dictionary<string, ProteinDetailInfo>();
            Dictionary<string, PeptideDetailInfo> peptidesIndex = new Dictionary<string, PeptideDetailInfo>();
            // Both indexes start empty, are passed here and to MBR, and the lookups below read
            // peptidesIndex.
            Program.getStartEndElutionTimeOfPeptides(experiments, proteinsIndex, peptidesIndex);
            string state = Path.Combine(TestFiles.newFolder(), "quant.state");
            // Only the two consistency keys are set; ReadQuantState leaves ElutionTimeWindow and
            // MassAccuracy at 0.
            File.WriteAllLines(state, new[] { "ProteinConsistency = 2", "PeptideConsistency = 2" });
            // Shifts are in minutes. The day7 to day14 shift of 10 min would show if a day7
            // placement were used: 630 s would map to 1230 s, and the day14 mean would be 850 s
            // rather than 660 s.
            var map = Chromatographic_alignment.PrepareHashMap(new List<ConsistentPeptidesHelper.TraversalResult2>()
            {
                shift("day1", "day7", 0.5f), shift("day3", "day7", 0.5f), shift("day14", "day7", 1.5f),
                shift("day1", "day14", 1), shift("day3", "day14", 1), shift("day7", "day14", 10),
            });

            // MBR runs with the hand-built map and with limits of 2 for protein and peptide
            // consistency.
            RTAlignment.MBR(map, experiments, proteinsIndex, peptidesIndex, null, null, new ReadQuantState(state));

            Func<string, int, float> placed = (sequence, experiment) =>
            {
                // Single requires exactly one peptide record per sequence, even though two
                // proteins share LTFGYIVR.
                PeptideDetailInfo peptide = peptidesIndex.Values.Single(x => x.Sequence == sequence);
                // The three identified lists are read in parallel: one position gives the
                // experiment, the protein within it and the peptide within that protein. IndexOf
                // takes the first position for the experiment.
                int i = peptide.identifiedExperimentsIndex.IndexOf(experiment);
                return experiments.ExperimentsList[experiment].ProteinsList[peptide.identifiedProteinsIndex[i]].Peptides[peptide.identifiedPeptidesIndex[i]].dRetTime;
            };
            // day1 and day3 map 600 s to 630 s in day7 and to 660 s in day14; the day7 placement
            // is no identification to map from.
            Assert.Equal(new[] { 630f, 630f, 660f, 660f }, Enumerable.Range(4, 4).Select(x => placed("SAGEVLDLR", x)));
            // day14 maps 600 s to 690 s in day7, so with day1 and day3 the mean is 650 s.
            Assert.Equal(650, placed("LTFGYIVR", 4), 2);
        }
    }
}
