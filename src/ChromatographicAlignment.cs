using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Dimethyl_Quantification.utils;

namespace d2ome_Miscellaneous_Functions
{
    /// <summary>
    /// Results of the pairwise chromatogram alignment.
    /// </summary>
    public class ConsistentPeptidesHelper
    {
        /// <summary>
        /// How retention times of one run map onto another: matched retention times in minutes,
        /// in ascending order, between the source and the target run.
        /// </summary>
        public class TraversalResult2
        {
            /// <summary>
            /// Run names are the mzML file names without folder and extension; times are the
            /// files.txt times.
            /// </summary>
            public string sSourceRun, sTargetRun;
            public float fSourceTime, fTargetTime;
            public List<float> fSourceRetTimes = new List<float>();
            public List<float> fTargetRetTimes = new List<float>();
        }
    }

    /// <summary>
    /// Aligns the total-ion chromatograms of the runs pairwise by correlation optimized warping
    /// (Nielsen, Carstensen and Smedsgaard, 1998) and maps retention times between runs.
    /// </summary>
    public static class Chromatographic_alignment
    {
        /// <summary>
        /// Number of equal segments the chromatograms are cut into.
        /// </summary>
        const int nSegments = 20;
        /// <summary>
        /// How far an inner boundary of the sample may move from its nominal position, in segment
        /// lengths.
        /// </summary>
        const double dSlack = 1.0;
        /// <summary>
        /// How much a sample segment may stretch or shrink against its reference segment, as a
        /// fraction of the segment length.
        /// </summary>
        const double dMaxStretch = 0.5;
        /// <summary>
        /// The chromatograms are resampled onto a common grid of at most this many points, so the
        /// warping cost stays bounded for long runs.
        /// </summary>
        const int nMaxGridPoints = 2000;

        /// <summary>
        /// Aligns every pair of runs and writes each pair's matched boundary retention times to a
        /// text file in the current directory.
        /// </summary>
        public static void alignChromatograms(List<string> mzmlFileList)
        {
            List<float[][]> chromatograms = mzmlFileList.Select(x => getTotalIonChromatogram(x)).ToList();
            for (int i = 0; i < mzmlFileList.Count; i++)
            {
                for (int j = i + 1; j < mzmlFileList.Count; j++)
                {
                    Console.WriteLine(string.Format("\tAligning {0} and {1}", getRunName(mzmlFileList[i]), getRunName(mzmlFileList[j])));
                    List<float[]> boundaries = warp(chromatograms[i], chromatograms[j]);
                    File.WriteAllLines(getAlignmentFileName(mzmlFileList[i], mzmlFileList[j]),
                        boundaries.Select(x => string.Format(CultureInfo.InvariantCulture, "{0}\t{1}", x[0], x[1])));
                }
            }
        }

        /// <summary>
        /// Reads the files written by alignChromatograms into one result for each direction of
        /// each pair.
        /// </summary>
        public static List<ConsistentPeptidesHelper.TraversalResult2> ReadAlignmentFiles(List<string> mzmlFileList, List<float> experimentTime)
        {
            List<ConsistentPeptidesHelper.TraversalResult2> results = new List<ConsistentPeptidesHelper.TraversalResult2>();
            for (int i = 0; i < mzmlFileList.Count; i++)
            {
                for (int j = i + 1; j < mzmlFileList.Count; j++)
                {
                    ConsistentPeptidesHelper.TraversalResult2 forward = new ConsistentPeptidesHelper.TraversalResult2();
                    ConsistentPeptidesHelper.TraversalResult2 backward = new ConsistentPeptidesHelper.TraversalResult2();
                    forward.sSourceRun = backward.sTargetRun = getRunName(mzmlFileList[i]);
                    forward.fSourceTime = backward.fTargetTime = experimentTime[i];
                    forward.sTargetRun = backward.sSourceRun = getRunName(mzmlFileList[j]);
                    forward.fTargetTime = backward.fSourceTime = experimentTime[j];
                    foreach (string line in File.ReadAllLines(getAlignmentFileName(mzmlFileList[i], mzmlFileList[j])))
                    {
                        string[] fields = line.Split('\t');
                        forward.fSourceRetTimes.Add(float.Parse(fields[0], CultureInfo.InvariantCulture));
                        forward.fTargetRetTimes.Add(float.Parse(fields[1], CultureInfo.InvariantCulture));
                    }
                    backward.fSourceRetTimes = forward.fTargetRetTimes;
                    backward.fTargetRetTimes = forward.fSourceRetTimes;
                    results.Add(forward);
                    results.Add(backward);
                }
            }
            return results;
        }

        /// <summary>
        /// Groups the results by the target run's time, cast to int.
        /// </summary>
        public static Dictionary<int, List<ConsistentPeptidesHelper.TraversalResult2>> PrepareHashMap(List<ConsistentPeptidesHelper.TraversalResult2> results)
        {
            return results.GroupBy(x => (int)x.fTargetTime).ToDictionary(x => x.Key, x => x.ToList());
        }

        /// <summary>
        /// The retention time, in seconds, at which a peptide should elute in the run of
        /// targetTime: each known retention time (seconds) is mapped from its run through the
        /// alignment into that run, and the mapped times are averaged. Known runs are matched by
        /// the file-name part of knownNames. Without any alignment that fits, the mean of the known
        /// retention times is returned.
        /// </summary>
        public static float findCorrespondingRetTime(Dictionary<int, List<ConsistentPeptidesHelper.TraversalResult2>> map, List<float> knownTimes,
                                                     List<float> knownRetTimes, int targetTime, string label, List<string> knownNames)
        {
            List<double> mappedRetTimes = new List<double>();
            List<ConsistentPeptidesHelper.TraversalResult2> intoTarget;
            if (map.TryGetValue(targetTime, out intoTarget))
            {
                for (int k = 0; k < knownNames.Count; k++)
                {
                    string name = Path.GetFileName(knownNames[k]);
                    foreach (var alignment in intoTarget.Where(x => x.sSourceRun == name))
                    {
                        mappedRetTimes.Add(60.0 * interpolate(alignment.fSourceRetTimes, alignment.fTargetRetTimes, knownRetTimes[k] / 60.0));
                    }
                }
            }
            if (mappedRetTimes.Count == 0)
            {
                Console.WriteLine(string.Format("{0}No alignment into time {1}, the mean retention time is used", label, targetTime));
                return knownRetTimes.Average();
            }
            return (float)mappedRetTimes.Average();
        }

        /// <summary>
        /// Piecewise linear y at x through the points (xs, ys), xs ascending; held constant past
        /// either end.
        /// </summary>
        static double interpolate(List<float> xs, List<float> ys, double x)
        {
            if (x <= xs[0])
                return ys[0];
            for (int i = 1; i < xs.Count; i++)
            {
                if (x <= xs[i])
                    return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
            }
            return ys[ys.Count - 1];
        }

        static string getRunName(string mzmlPath)
        {
            return Path.GetFileNameWithoutExtension(mzmlPath);
        }

        static string getAlignmentFileName(string referencePath, string samplePath)
        {
            return getRunName(referencePath) + "_" + getRunName(samplePath) + ".alignment.txt";
        }

        /// <summary>
        /// Retention times (minutes) and summed intensities of the MS1 scans of a file.
        /// </summary>
        static float[][] getTotalIonChromatogram(string mzmlPath)
        {
            MzmlReader reader = new MzmlReader(mzmlPath);
            reader.read();
            return new float[][]
            {
                reader.MS1.Select(x => x.retTime).ToArray(),
                reader.MS1.Select(x => x.intensity.Sum()).ToArray()
            };
        }

        /// <summary>
        /// Warps the sample chromatogram onto the reference and returns the matched segment
        /// boundaries as (reference RT, sample RT) pairs in minutes.
        /// </summary>
        static List<float[]> warp(float[][] reference, float[][] sample)
        {
            // Both chromatograms go onto one uniform grid, at the reference's scan spacing or
            // coarser where the grid would grow past nMaxGridPoints.
            double start = Math.Min(reference[0].First(), sample[0].First());
            double end = Math.Max(reference[0].Last(), sample[0].Last());
            List<float> spacings = reference[0].Skip(1).Select((x, i) => x - reference[0][i]).OrderBy(x => x).ToList();
            double step = Math.Max(spacings.Count > 0 ? spacings[spacings.Count / 2] : 0, (end - start) / (nMaxGridPoints - 1));
            int nGrid = (int)Math.Round((end - start) / step) + 1;
            double[] referenceGrid = resample(reference, start, step, nGrid);
            double[] sampleGrid = resample(sample, start, step, nGrid);

            int[] referenceBoundaries = Enumerable.Range(0, nSegments + 1).Select(k => (int)Math.Round((double)k * (nGrid - 1) / nSegments)).ToArray();
            int segmentLength = (nGrid - 1) / nSegments;
            int slack = (int)(dSlack * segmentLength);
            int maxStretch = (int)(dMaxStretch * segmentLength);

            // best[k][u]: the largest correlation sum with boundary k of the sample at its nominal
            // position + u - slack; from[k][u] the offset index of boundary k - 1 on that path.
            double[][] best = new double[nSegments + 1][];
            int[][] from = new int[nSegments + 1][];
            for (int k = 0; k <= nSegments; k++)
            {
                best[k] = Enumerable.Repeat(double.NegativeInfinity, 2 * slack + 1).ToArray();
                from[k] = new int[2 * slack + 1];
            }
            best[0][slack] = 0;
            for (int k = 1; k <= nSegments; k++)
            {
                int referenceLength = referenceBoundaries[k] - referenceBoundaries[k - 1];
                for (int u = 0; u <= 2 * slack; u++)
                {
                    int position = referenceBoundaries[k] + u - slack;
                    if (position < 0 || position > nGrid - 1 || (k == nSegments && u != slack))
                        continue;
                    // Offsets of the previous boundary are tried nearest first, so equal sums keep
                    // the segment unstretched.
                    for (int d = 0; d <= 2 * maxStretch; d++)
                    {
                        int previous = u + (d % 2 == 0 ? d / 2 : -(d + 1) / 2);
                        if (previous < 0 || previous > 2 * slack || double.IsNegativeInfinity(best[k - 1][previous]))
                            continue;
                        int previousPosition = referenceBoundaries[k - 1] + previous - slack;
                        if (Math.Abs((position - previousPosition) - referenceLength) > maxStretch || position <= previousPosition)
                            continue;
                        double sum = best[k - 1][previous] + getSegmentCorrelation(referenceGrid, referenceBoundaries[k - 1], referenceLength,
                                                                                   sampleGrid, previousPosition, position - previousPosition);
                        if (sum > best[k][u])
                        {
                            best[k][u] = sum;
                            from[k][u] = previous;
                        }
                    }
                }
            }

            List<float[]> boundaries = new List<float[]>();
            int offset = slack;
            for (int k = nSegments; k >= 0; k--)
            {
                boundaries.Insert(0, new float[] { (float)(start + referenceBoundaries[k] * step), (float)(start + (referenceBoundaries[k] + offset - slack) * step) });
                offset = from[k][offset];
            }
            return boundaries;
        }

        /// <summary>
        /// Linear interpolation of a chromatogram at nGrid points from start on; zero outside
        /// the run.
        /// </summary>
        static double[] resample(float[][] chromatogram, double start, double step, int nGrid)
        {
            double[] grid = new double[nGrid];
            int j = 0;
            for (int i = 0; i < nGrid; i++)
            {
                double time = start + i * step;
                while (j < chromatogram[0].Length - 1 && chromatogram[0][j + 1] < time)
                    j++;
                if (j < chromatogram[0].Length - 1 && time >= chromatogram[0][j])
                    grid[i] = chromatogram[1][j] + (chromatogram[1][j + 1] - chromatogram[1][j]) * (time - chromatogram[0][j]) / (chromatogram[0][j + 1] - chromatogram[0][j]);
            }
            return grid;
        }

        /// <summary>
        /// Pearson correlation between a reference segment and a sample segment linearly
        /// interpolated to its length; 0 where either is flat.
        /// </summary>
        static double getSegmentCorrelation(double[] reference, int referenceStart, int referenceLength, double[] sample, int sampleStart, int sampleLength)
        {
            int n = referenceLength + 1;
            double[] warped = new double[n];
            for (int i = 0; i < n; i++)
            {
                double position = sampleStart + (double)i * sampleLength / referenceLength;
                int left = Math.Min((int)position, sampleStart + sampleLength - 1);
                warped[i] = sample[left] + (sample[left + 1] - sample[left]) * (position - left);
            }
            double meanReference = 0, meanSample = 0, squaresReference = 0, squaresSample = 0;
            for (int i = 0; i < n; i++)
            {
                meanReference += reference[referenceStart + i];
                meanSample += warped[i];
                squaresReference += reference[referenceStart + i] * reference[referenceStart + i];
                squaresSample += warped[i] * warped[i];
            }
            meanReference /= n;
            meanSample /= n;
            double sxy = 0, sxx = 0, syy = 0;
            for (int i = 0; i < n; i++)
            {
                double x = reference[referenceStart + i] - meanReference;
                double y = warped[i] - meanSample;
                sxy += x * y;
                sxx += x * x;
                syy += y * y;
            }
            // A variance at rounding level means a flat segment.
            if (sxx <= 1e-12 * squaresReference || syy <= 1e-12 * squaresSample)
                return 0;
            return sxy / Math.Sqrt(sxx * syy);
        }
    }
}
