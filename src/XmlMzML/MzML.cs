using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using d2ome_Pept_Functions;
using Dimethyl_Quantification.utils;

namespace XmlMzML
{
    /// <summary>
    /// One MS1 scan of the full-scan chromatogram. RetTime is in minutes; bQuantify marks the
    /// scans that peak detection accepted for the peptide being integrated.
    /// </summary>
    public class MS1Scan
    {
        public float RetTime;
        public float[] moverz;
        public float[] Intensity;
        public short MS_Mode;
        public uint ScanNumber;
        public bool bQuantify;
    }

    /// <summary>
    /// The MS1 scans of an mzML file, read through MzmlReader either spectrum after spectrum or
    /// through the offsets of an indexedmzML.
    /// </summary>
    public class MzML
    {
        /// <summary>
        /// The path exactly as given to the constructor.
        /// </summary>
        public string sFilemzml;
        /// <summary>
        /// The mode of the MS1 spectra, an MS1_TYPE value.
        /// </summary>
        public short shCurrent_MS_Mode;
        /// <summary>
        /// The largest base-peak intensity of the MS1 spectra.
        /// </summary>
        public float fCurrentBasePeak_Ab;
        public List<MS1Scan> FullScanChromatogram = new List<MS1Scan>();
        /// <summary>
        /// Byte offsets of the spectra, from the indexedmzML index; filled by ReadOffset.
        /// </summary>
        List<long> lSpectrumOffsets = new List<long>();

        public MzML(string sFilemzml)
        {
            this.sFilemzml = sFilemzml;
        }

        /// <summary>
        /// Reads the whole file and keeps its MS1 spectra in file order.
        /// </summary>
        public void SequentialChromatogramBuild()
        {
            MzmlReader reader = new MzmlReader(sFilemzml);
            reader.read();
            FullScanChromatogram.Clear();
            foreach (Spectrum spectrum in reader.MS1)
                addScan(spectrum);
        }

        /// <summary>
        /// Reads the spectrum offsets from the indexList of an indexedmzML.
        /// </summary>
        public void ReadOffset()
        {
            lSpectrumOffsets.Clear();
            using (XmlReader reader = XmlReader.Create(sFilemzml))
            {
                if (!reader.ReadToFollowing("indexList"))
                    return;
                while (reader.ReadToFollowing("index"))
                {
                    if (reader.GetAttribute("name") != "spectrum")
                        continue;
                    XmlReader index = reader.ReadSubtree();
                    index.Read();
                    while (!index.EOF)
                    {
                        // ReadElementContentAsString already moves on to the next node.
                        if (index.NodeType == XmlNodeType.Element && index.Name == "offset")
                            lSpectrumOffsets.Add(long.Parse(index.ReadElementContentAsString(), CultureInfo.InvariantCulture));
                        else
                            index.Read();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Reads each spectrum at its offset, as ReadOffset found them, and keeps the MS1 ones.
        /// </summary>
        public void IndexedChromatogramBuild()
        {
            MzmlReader mzmlReader = new MzmlReader(sFilemzml);
            XmlReaderSettings settings = new XmlReaderSettings()
            {
                ConformanceLevel = ConformanceLevel.Fragment,
                IgnoreWhitespace = true,
                IgnoreComments = true,
                CloseInput = false,
            };
            FullScanChromatogram.Clear();
            using (FileStream stream = File.OpenRead(sFilemzml))
            {
                foreach (long offset in lSpectrumOffsets)
                {
                    stream.Seek(offset, SeekOrigin.Begin);
                    using (XmlReader reader = XmlReader.Create(stream, settings))
                    {
                        reader.MoveToContent();
                        XmlReader spectrumReader = reader.ReadSubtree();
                        spectrumReader.Read();
                        Spectrum spectrum = mzmlReader.readSpectrum(spectrumReader);
                        if (spectrum.msMode == 1)
                            addScan(spectrum);
                    }
                }
            }
        }

        void addScan(Spectrum spectrum)
        {
            MS1Scan scan = new MS1Scan();
            scan.RetTime = spectrum.retTime;
            scan.moverz = spectrum.moverZ;
            scan.Intensity = spectrum.intensity;
            scan.ScanNumber = spectrum.scanNumber;
            scan.MS_Mode = (short)(spectrum.isProfile ? MS1_TYPE.MS1_PROFILE : MS1_TYPE.MS1_CENTROID);
            scan.bQuantify = false;
            FullScanChromatogram.Add(scan);

            shCurrent_MS_Mode = scan.MS_Mode;
            if (spectrum.basePeakAbundance > fCurrentBasePeak_Ab)
                fCurrentBasePeak_Ab = spectrum.basePeakAbundance;
        }
    }
}
