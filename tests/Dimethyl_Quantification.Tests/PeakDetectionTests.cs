/*
 * Checks peak integration against an mzML built in memory: 101 scans carry two charge-2 peptides
 * shaped by Envelope, and one M1 peak is removed from a single scan. The broad peptide is searched
 * first. Then the labelled one is quantified, and its M0 sum is recomputed from the same scan
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataModels;
using Xunit;

namespace Dimethyl_Quantification.Tests
{
    public class PeakDetectionTests
    {
        /// <summary>
        /// Relative abundances of M0 to M5, summing to 1.0. They shape the synthetic peaks and are
        /// passed as the theoretical isotopes.
        /// </summary>
        static readonly float[] Envelope = { 0.4f, 0.3f, 0.15f, 0.08f, 0.05f, 0.02f };

        static PeptideHolder holder(double mz)
        {
            return new PeptideHolder()
            {
                Peptide = "SAGEVLDLR", nCharge = 2, SeqMass = mz, fStartElution = 300, fEndElution = 300,
                fTheoreticIsotopes = Envelope, w = new double[12],
            };
        }

        /// <summary>
        /// Gaussian M0 intensity centred at 5 min with width 0.06 min and height 4e5. At 5.04 min
        /// it is 4e5·exp(-0.222), about 3.2e5.
        /// </summary>
        static double apexM0(double time)
        {
            return 1e6 * Envelope[0] * Math.Exp(-0.5 * Math.Pow((time - 5) / 0.06, 2));
        }

        /// <summary>
        /// A labelled peptide at m/z 600 elutes around 5 min, except that its M1 is missing from
        /// the scan at 5.04 min; a broad peptide at m/z 700 is searched first and accepts every
        /// scan. Only the first peptide's accepted scans inside its elution window are summed.
        /// </summary>
        [Fact]
        public void integrationSumsOnlyTheScansAcceptedForThePeptideInsideItsElutionWindow()
        {
            // Scan i is at 4 + 0.02·i min, giving 4.00 to 6.00 min, so scan 52 sits at 5.04 min.
            List<TestFiles.Scan> scans = Enumerable.Range(0, 101).Select(i =>
            {
                double time = 4 + i * 0.02;
                List<double[]> points = new List<double[]>() { new[] { 1999.0, 1000.0 } };
                for (int m = 0; m < 6; m++)
                {
                    // Only scan 52 loses the m/z 600 peptide's M1. Charge 2 spaces the isotopes by
                    // half of deltaC13.
                    if (m != 1 || i != 52)
                        points.Add(new[] { 600 + m * Constants.deltaC13 / 2, apexM0(time) * Envelope[m] / Envelope[0] });
                    // The m/z 700 peptide has the same height in every scan, so it has no apex in
                    // time.
                    points.Add(new[] { 700 + m * Constants.deltaC13 / 2, 1e5 * Envelope[m] });
                }
                // Sorts points so the m/z array ascends, keeping each intensity paired with its
                // m/z.
                points = points.OrderBy(x => x[0]).ToList();
                return new TestFiles.Scan() { RetTime = time, MoverZ = points.Select(x => x[0]).ToArray(), Intensity = points.Select(x => x[1]).ToArray() };
            }).ToList();
            string path = Path.Combine(TestFiles.newFolder(), "day1.mzML");
            TestFiles.writeMzML(path, scans);
            PeakDetection peakDetection = new PeakDetection(path, 0.3f, 20.0);
            PeptideHolder peptide = holder(600);

            Assert.Equal(31, peakDetection.getIsotopeProfiles(holder(700)).Count);
            peakDetection.getQuantification(peptide, Envelope, 1);

            // The elution bounds are stored in seconds. Dividing by 60 puts them on the scans'
            // minute scale.
            float start = peptide.fStartElution / 60, end = peptide.fEndElution / 60;
            Assert.InRange(end - start, 0.1, 0.3);
            // Casts to float so the stored times and intensities match precision. Scan 52 is
            // excluded by reference, and the result must match to the nearest integer.
            double expected = scans.Where(x => (float)x.RetTime >= start && (float)x.RetTime <= end && x != scans[52]).Sum(x => (double)(float)apexM0(x.RetTime));
            Assert.Equal(expected, peptide.dIsotopes[1, 0], 0);
        }
    }
}
