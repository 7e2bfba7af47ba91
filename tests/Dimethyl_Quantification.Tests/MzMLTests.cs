/*
 * Writes small mzML files with TestFiles.writeMzML from two MS1 scans around one MS2 scan and
 * reads them back with MzML. It checks that the full-scan chromatogram holds only the MS1 scans,
 * with their times, scan numbers, arrays and spectrum mode. One test compares the sequential
 * reader with the index-based one on the same file. Another rewrites the file's text to use other
 * ids, array encodings and a decimal-comma locale, and expects the same values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using d2ome_Pept_Functions;
using XmlMzML;
using Xunit;

namespace Dimethyl_Quantification.Tests
{
    public class MzMLTests
    {
        /// <summary>
        /// The MS2 scan carries the largest intensity, 90000, so a base peak of 3000 shows that
        /// only MS1 scans count; placed between them, it leaves the MS1 scans numbered 1 and 3.
        /// </summary>
        static List<TestFiles.Scan> twoMs1AndOneMs2()
        {
            return new List<TestFiles.Scan>()
            {
                new TestFiles.Scan() { RetTime = 10.25, MoverZ = new[] { 500.25, 500.75, 1200.5 }, Intensity = new[] { 1000.0, 500.0, 20.0 } },
                new TestFiles.Scan() { RetTime = 10.27, MoverZ = new[] { 150.1, 300.2 }, Intensity = new[] { 90000.0, 10.0 }, MsLevel = 2 },
                new TestFiles.Scan() { RetTime = 10.29, MoverZ = new[] { 500.25, 501.0 }, Intensity = new[] { 3000.0, 7.5 } },
            };
        }

        [Fact]
        public void profileFileGivesItsMs1ScansWhetherReadInOrderOrThroughTheIndex()
        {
            string path = Path.Combine(TestFiles.newFolder(), "run1.mzML");
            // A profile-mode file with an index, so both reading paths can run on it.
            TestFiles.writeMzML(path, twoMs1AndOneMs2(), profile: true, indexed: true);

            MzML sequential = new MzML(path);
            sequential.SequentialChromatogramBuild();

            Assert.Equal(path, sequential.sFilemzml);
            Assert.Equal((short)MS1_TYPE.MS1_PROFILE, sequential.shCurrent_MS_Mode);
            // The base peak is the largest MS1 intensity, which comes from the second MS1 scan.
            Assert.Equal(3000f, sequential.fCurrentBasePeak_Ab);
            Assert.Equal(new[] { 10.25f, 10.29f }, sequential.FullScanChromatogram.Select(x => x.RetTime));
            Assert.Equal(new uint[] { 1, 3 }, sequential.FullScanChromatogram.Select(x => x.ScanNumber));
            Assert.Equal(new[] { 500.25f, 500.75f, 1200.5f }, sequential.FullScanChromatogram[0].moverz);
            Assert.Equal(new[] { 3000f, 7.5f }, sequential.FullScanChromatogram[1].Intensity);
            Assert.All(sequential.FullScanChromatogram, x => Assert.Equal((int)MS1_TYPE.MS1_PROFILE, x.MS_Mode));
            // Reading alone marks no scan for quantification.
            Assert.All(sequential.FullScanChromatogram, x => Assert.False(x.bQuantify));

            MzML indexed = new MzML(path);
            // The offsets are read before the chromatogram is built from them, and the result must
            // match the sequential read scan by scan.
            indexed.ReadOffset();
            indexed.IndexedChromatogramBuild();

            Assert.Equal(sequential.shCurrent_MS_Mode, indexed.shCurrent_MS_Mode);
            Assert.Equal(sequential.fCurrentBasePeak_Ab, indexed.fCurrentBasePeak_Ab);
            Assert.Equal(2, indexed.FullScanChromatogram.Count);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(sequential.FullScanChromatogram[i].RetTime, indexed.FullScanChromatogram[i].RetTime);
                Assert.Equal(sequential.FullScanChromatogram[i].ScanNumber, indexed.FullScanChromatogram[i].ScanNumber);
                Assert.Equal(sequential.FullScanChromatogram[i].moverz, indexed.FullScanChromatogram[i].moverz);
                Assert.Equal(sequential.FullScanChromatogram[i].Intensity, indexed.FullScanChromatogram[i].Intensity);
                Assert.Equal(sequential.FullScanChromatogram[i].MS_Mode, indexed.FullScanChromatogram[i].MS_Mode);
            }
        }

        /// <summary>
        /// The same scans with a run-level cvParam before the spectrum list, ids without a
        /// controller prefix, the first scan's arrays as 32-bit floats and the last scan's as
        /// zlib-compressed doubles, read on a machine whose locale writes a decimal comma.
        /// </summary>
        [Fact]
        public void otherIdLayoutsArrayEncodingsAndLocalesGiveTheSameScans()
        {
            string path = Path.Combine(TestFiles.newFolder(), "run1.mzML");
            TestFiles.writeMzML(path, twoMs1AndOneMs2());
            int array = 0;
            // Each match is one binary array together with its 64-bit float cvParam, counted in
            // file order. Because array++ tests the old value, matches 1 and 2 (the first scan's
            // m/z and intensity) become floats. Matches 3 and 4 (the MS2 scan) pass through
            // unchanged while array is still below 5. Matches 5 and 6 (the last scan) are
            // zlib-compressed.
            string text = Regex.Replace(File.ReadAllText(path), "64-bit float(.*?)<binary>(.*?)</binary>", match =>
            {
                byte[] doubles = Convert.FromBase64String(match.Groups[2].Value);
                if (array++ < 2)
                {
                    // Each 8-byte double is rewritten as a 4-byte float. Values such as 500.25,
                    // 1200.5 and 20 are exact in float, so the expected numbers do not change.
                    byte[] floats = Enumerable.Range(0, doubles.Length / 8).SelectMany(i => BitConverter.GetBytes((float)BitConverter.ToDouble(doubles, 8 * i))).ToArray();
                    return "32-bit float" + match.Groups[1].Value + "<binary>" + Convert.ToBase64String(floats) + "</binary>";
                }
                if (array < 5)
                    return match.Value;
                MemoryStream compressed = new MemoryStream();
                // leaveOpen keeps the MemoryStream usable, and the zlib data is complete only once
                // the using block disposes the ZLibStream.
                using (ZLibStream zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                    zlib.Write(doubles);
                // A zlib compression cvParam is inserted just before the binary element to mark
                // the new encoding.
                return "64-bit float" + match.Groups[1].Value + "<cvParam name=\"zlib compression\" value=\"\"/><binary>" + Convert.ToBase64String(compressed.ToArray()) + "</binary>";
            });
            // A run-level cvParam now precedes the spectrum list. The first scan's id becomes
            // scan=7, and the last scan's id holds no scan= at all.
            text = text.Replace("<run id=\"run\">", "<run id=\"run\">\n<cvParam cvRef=\"MS\" accession=\"MS:1000857\" name=\"run attribute\" value=\"\"/>")
                       .Replace("controllerType=0 controllerNumber=1 scan=1", "scan=7")
                       .Replace("controllerType=0 controllerNumber=1 scan=3", "sample=1 period=1 cycle=2 experiment=1");
            File.WriteAllText(path, text);

            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo decimalComma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            decimalComma.NumberFormat.NumberDecimalSeparator = ",";
            decimalComma.NumberFormat.NumberGroupSeparator = ".";
            MzML mzml = new MzML(path);
            try
            {
                // The decimal-comma culture is current only while the file is read and is restored
                // in finally, so the reader's number parsing meets it without affecting other
                // tests.
                CultureInfo.CurrentCulture = decimalComma;
                mzml.SequentialChromatogramBuild();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Assert.Equal(new[] { 10.25f, 10.29f }, mzml.FullScanChromatogram.Select(x => x.RetTime));
            // Scan 7 comes from the rewritten id, while the last scan, whose id has no scan=, is
            // still expected as 3.
            Assert.Equal(new uint[] { 7, 3 }, mzml.FullScanChromatogram.Select(x => x.ScanNumber));
            Assert.Equal(new[] { 500.25f, 500.75f, 1200.5f }, mzml.FullScanChromatogram[0].moverz);
            Assert.Equal(new[] { 1000f, 500f, 20f }, mzml.FullScanChromatogram[0].Intensity);
            Assert.Equal(new[] { 500.25f, 501f }, mzml.FullScanChromatogram[1].moverz);
            Assert.Equal(new[] { 3000f, 7.5f }, mzml.FullScanChromatogram[1].Intensity);
        }

        [Fact]
        public void centroidFileGivesTheCentroidMode()
        {
            string path = Path.Combine(TestFiles.newFolder(), "run1.mzML");
            // profile: false writes the same scans as centroid spectra.
            TestFiles.writeMzML(path, twoMs1AndOneMs2(), profile: false);

            MzML mzml = new MzML(path);
            mzml.SequentialChromatogramBuild();

            Assert.Equal((short)MS1_TYPE.MS1_CENTROID, mzml.shCurrent_MS_Mode);
            Assert.All(mzml.FullScanChromatogram, x => Assert.Equal((int)MS1_TYPE.MS1_CENTROID, x.MS_Mode));
        }
    }
}
