using System.Collections.Generic;
using System.IO;
using System.Linq;
using d2ome_Pept_Functions;
using XmlMzML;
using Xunit;

namespace Dimethyl_Quantification.Tests
{
    public class MzMLTests
    {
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
            TestFiles.writeMzML(path, twoMs1AndOneMs2(), profile: true, indexed: true);

            MzML sequential = new MzML(path);
            sequential.SequentialChromatogramBuild();

            Assert.Equal(path, sequential.sFilemzml);
            Assert.Equal((short)next.MS1_PROFILE, sequential.shCurrent_MS_Mode);
            Assert.Equal(3000f, sequential.fCurrentBasePeak_Ab);
            Assert.Equal(new[] { 10.25f, 10.29f }, sequential.FullScanChromatogram.Select(x => x.RetTime));
            Assert.Equal(new uint[] { 1, 3 }, sequential.FullScanChromatogram.Select(x => x.ScanNumber));
            Assert.Equal(new[] { 500.25f, 500.75f, 1200.5f }, sequential.FullScanChromatogram[0].moverz);
            Assert.Equal(new[] { 3000f, 7.5f }, sequential.FullScanChromatogram[1].Intensity);
            Assert.All(sequential.FullScanChromatogram, x => Assert.Equal((int)next.MS1_PROFILE, x.MS_Mode));
            Assert.All(sequential.FullScanChromatogram, x => Assert.False(x.bQuantify));

            MzML indexed = new MzML(path);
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

        [Fact]
        public void centroidFileGivesTheCentroidMode()
        {
            string path = Path.Combine(TestFiles.newFolder(), "run1.mzML");
            TestFiles.writeMzML(path, twoMs1AndOneMs2(), profile: false);

            MzML mzml = new MzML(path);
            mzml.SequentialChromatogramBuild();

            Assert.Equal((short)next.MS1_CENTROID, mzml.shCurrent_MS_Mode);
            Assert.All(mzml.FullScanChromatogram, x => Assert.Equal((int)next.MS1_CENTROID, x.MS_Mode));
        }
    }
}
