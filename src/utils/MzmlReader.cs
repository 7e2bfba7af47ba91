/*
 * Reads an mzML file with a forward-only XmlReader and sorts each spectrum into the MS1 or MS2
 * list by its "ms level" value. Spectra with any other level, or with none, are dropped. read()
 * first uses getSpectrumList to walk down to spectrumList, then to its first spectrum. It then
 * calls readSpectrum repeatedly; each call consumes one spectrum element and leaves the reader on
 * the node after its end tag, ready for the next call. Base64 m/z and intensity arrays, optionally
 * zlib-compressed, are decoded into float arrays. The other classes only hold values, and their
 * constructors copy arguments into fields or properties.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using MathNet.Numerics.LinearAlgebra.Double;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dimethyl_Quantification.utils
{
    public class PSMInfoFromMzID
    {
        public string id, peptide;
        public int charge;
        public float m_z_seq, m_z, A0, A1, A2, A3, A4, A5, start_rt, end_rt;
        public int Scan;
        public double[] modmass;
        public pepXML.PeptideEntry peptideEntry;
        public PSMInfoFromMzID()
        {

        }
        /// <summary>
        /// Sets everything except Scan, id, m_z_seq, modmass and peptideEntry, so Scan stays 0 and
        /// the reference fields stay null.
        /// </summary>
        public PSMInfoFromMzID(string peptide, int charge, float m_z, float A0, float A1, float A2,
            float A3, float A4, float A5, float start_rt, float end_rt)
        {
            this.peptide = peptide;
            this.charge = charge;
            this.m_z = m_z;
            this.A0 = A0;
            this.A1 = A1;
            this.A2 = A2;
            this.A3 = A3;
            this.A4 = A4;
            this.A5 = A5;
            this.start_rt = start_rt;
            this.end_rt = end_rt;
        }
        /// <summary>
        /// Same as the constructor above, but it also stores the scan number.
        /// </summary>
        public PSMInfoFromMzID(string peptide, int charge, float m_z, float A0, float A1, float A2,
           float A3, float A4, float A5, float start_rt, float end_rt, int scan)
        {
            this.peptide = peptide;
            this.charge = charge;
            this.m_z = m_z;
            this.A0 = A0;
            this.A1 = A1;
            this.A2 = A2;
            this.A3 = A3;
            this.A4 = A4;
            this.A5 = A5;
            this.start_rt = start_rt;
            this.end_rt = end_rt;
            this.Scan = scan;
        }
    }

    /// <summary>
    /// Filled by MzmlReader.readSpectrum. intensity and moverZ are decoded from separate
    /// binaryDataArrays of the same spectrum and stay null when that array is absent.
    /// </summary>
    public class Spectrum
    {
        public float[] intensity { get; set; }
        public byte msMode { get; set; }
        public float retTime { get; set; }
        public uint scanNumber { get; set; }
        public float basePeakAbundance { get; set; }
        /// <summary>
        /// True when the spectrum carries the "profile spectrum" cvParam, false for centroid.
        /// </summary>
        public bool isProfile { get; set; }
        public float[] moverZ { get; set; }
        /// <summary>
        /// These three stay 0 unless the spectrum has a precursorList with an isolationWindow,
        /// which is normally only the case for MS2 spectra.
        /// </summary>
        public float isolationWindowTargetMoverZ { get; set; }
        public float isolationWindowUpperOffset { get; set; }
        public float isolationWindowLowerOffset { get; set; }
    }

    public class IsotopeProfile
    {
        public float Intensity_M0 { get; set; }
        public float Intensity_M1 { get; set; }
        public float Intensity_M2 { get; set; }
        public float Intensity_M3 { get; set; }
        public float Intensity_M4 { get; set; }
        public float Intensity_M5 { get; set; }
        public float Intensity_Preceeding_Peak { get; set; }
        public float RetTime { get; set; }
        public Int64 ScanNumber { get; set; }
        public float M0_Mover_Z { get; set; }
        public float M1_Mover_Z { get; set; }
        public float M2_Mover_Z { get; set; }
        public float M3_Mover_Z { get; set; }
        public float M4_Mover_Z { get; set; }
        public float M5_Mover_Z { get; set; }
        public float pxt { get; set; }
    }


    public class IsotopeProfileLight
    {
        public float Intensity_M0 { get; set; }
        public float Intensity_M1 { get; set; }
        public float Intensity_M2 { get; set; }
        public float Intensity_M3 { get; set; }
        public float Intensity_M4 { get; set; }
        public float Intensity_M5 { get; set; }
        public float RetTime { get; set; }
        public Int64 ScanNumber { get; set; }
        public float M0_Mover_Z { get; set; }
        public float pxt { get; set; }
        public float neh { get; set; }

        public float M0 { get; set; }
        public float M1 { get; set; }

        public IsotopeProfileLight()
        {
        }
        /// <summary>
        /// Sets all thirteen properties.
        /// </summary>
        public IsotopeProfileLight(float Intensity_M0, float Intensity_M1, float Intensity_M2, float Intensity_M3,
            float Intensity_M4, float Intensity_M5, float RetTime, Int64 ScanNumber, float M0_Mover_Z, float pxt, float neh, float m0, float m1)
        {
            this.pxt = pxt;
            this.Intensity_M0 = Intensity_M0;
            this.Intensity_M1 = Intensity_M1;
            this.Intensity_M2 = Intensity_M2;
            this.Intensity_M3 = Intensity_M3;
            this.Intensity_M4 = Intensity_M4;
            this.Intensity_M5 = Intensity_M5;
            this.RetTime = RetTime;
            this.ScanNumber = ScanNumber;
            this.M0_Mover_Z = M0_Mover_Z;
            this.neh = neh;
            this.M0 = m0;
            this.M1 = m1;
        }
        /// <summary>
        /// Leaves neh, M0 and M1 at 0.
        /// </summary>
        public IsotopeProfileLight(float Intensity_M0, float Intensity_M1, float Intensity_M2, float Intensity_M3,
           float Intensity_M4, float Intensity_M5, float RetTime, Int64 ScanNumber, float M0_Mover_Z, float pxt)
        {
            this.pxt = pxt;
            this.Intensity_M0 = Intensity_M0;
            this.Intensity_M1 = Intensity_M1;
            this.Intensity_M2 = Intensity_M2;
            this.Intensity_M3 = Intensity_M3;
            this.Intensity_M4 = Intensity_M4;
            this.Intensity_M5 = Intensity_M5;
            this.RetTime = RetTime;
            this.ScanNumber = ScanNumber;
            this.M0_Mover_Z = M0_Mover_Z;
        }
    }
    public class MzmlReader
    {
        /* Reads the user supplied mzml file */

        private string filepath = "";

        /// <summary>
        /// Spectra are appended in file order. Nothing clears these lists, so a second call to
        /// read() adds every spectrum again.
        /// </summary>
        public List<Spectrum> MS1 = new List<Spectrum>();
        public List<Spectrum> MS2 = new List<Spectrum>();

        public MzmlReader(string filepath)
        {
            this.filepath = filepath;
        }
        /// <summary>
        /// Returns false after printing any exception thrown while reading. Spectra parsed before
        /// the failure stay in MS1 and MS2.
        /// </summary>
        public bool read()
        {
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings()
                {
                    IgnoreWhitespace = true,
                    IgnoreComments = true,
                    IgnoreProcessingInstructions = true,
                };

                using (XmlReader reader = XmlReader.Create(filepath, settings))
                {
                    // On return the reader sits on the spectrumList start tag, which is why its
                    // count attribute can be read on the next line. If no spectrumList exists, the
                    // reader runs to EOF.
                    this.getSpectrumList(reader, "spectrumList");
                    var count = reader.GetAttribute("count");
                    // Splitting on backslash shows only the file name for Windows-style paths. A
                    // path with forward slashes is printed whole.
                    BasicFunctions.showConsoleMessage("Reading " + filepath.Split('\\').Last());
                    BasicFunctions.showConsoleMessage("Parsing " + count + " spectrums");
                    // Called while positioned on spectrumList, so its first Read lands on the
                    // first spectrum child and stops there.
                    this.getSpectrumList(reader, "spectrum");
                    // readSpectrum leaves the reader on the next spectrum or on the spectrumList
                    // end tag, and that end tag ends the loop. The chromatogram checks stop the
                    // loop if those elements are reached as elements instead.
                    while (!reader.EOF)
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "spectrum")
                            {
                                Spectrum spectrum = this.readSpectrum(reader);
                                if (spectrum == null) continue;
                                if (spectrum.msMode == 1) this.MS1.Add(spectrum);
                                if (spectrum.msMode == 2) this.MS2.Add(spectrum);
                            }
                            else if (reader.Name == "chromatogramList") break;
                            else if (reader.Name == "chromatogram") break;
                        }
                        else if (reader.NodeType == XmlNodeType.EndElement) break;
                    }
                    BasicFunctions.showConsoleMessage(string.Format("Finished Parsing spectrums ({0}/{1} )", MS1.Count() + MS2.Count(), count));
                    BasicFunctions.showConsoleMessage("Finished Reading " + filepath.Split('\\').Last());
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Must be called with the reader on a spectrum start tag. Direct cvParams, scanList,
        /// precursorList and binaryDataArrayList are handled by the branches below, and any other
        /// node is stepped over one Read at a time. A cvParam inside an unhandled child still
        /// reaches the first branch, because that branch matches by name at any depth.
        /// </summary>
        internal Spectrum readSpectrum(XmlReader reader)
        {
            Spectrum spectrum = new Spectrum();
            string id = reader.GetAttribute("id");
            // Without an id, scanNumber stays 0. An id with a scan=N part gives N; other vendor
            // layouts are numbered by the spectrum's index attribute, counted from 1.
            if (id != null && !string.IsNullOrEmpty(id))
            {
                Match scan = Regex.Match(id, @"\bscan=(\d+)");
                // For example, an id ending in "scan=1234" gives 1234, while an id without a scan
                // part and index="5" gives 6. A scan part with no index attribute makes uint.Parse
                // throw, and read() catches that.
                spectrum.scanNumber = scan.Success ? uint.Parse(scan.Groups[1].Value) : uint.Parse(reader.GetAttribute("index")) + 1;
            }
            // Moves off the spectrum start tag so its own attributes are not examined again as a
            // child.
            reader.Read();
            while (!reader.EOF)
            {
                if (reader.Name == "cvParam")
                {
                    string name = reader.GetAttribute("name");
                    string value = reader.GetAttribute("value");
                    // Checked before the value test because this cvParam is a flag that needs no
                    // value.
                    if (name == "profile spectrum")
                        spectrum.isProfile = true;
                    if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(name))
                    {
                        // mzML writes numbers with a decimal point, so they are parsed in the
                        // invariant culture whatever the machine's locale.
                        if (name == "ms level")
                            spectrum.msMode = byte.Parse(value, CultureInfo.InvariantCulture);
                        else if (name == "base peak intensity")
                            spectrum.basePeakAbundance = float.Parse(value, CultureInfo.InvariantCulture);
                    }
                }
                else if (reader.Name == "scanList")
                {
                    reader.Read();
                    // Inside each scan only "scan start time" is taken. Its unit attribute is not
                    // read, so the number is stored in whatever unit the file wrote.
                    while (!(reader.Name == "scanList") || reader.NodeType != XmlNodeType.EndElement)
                    {
                        if (reader.Name == "scan")
                        {
                            reader.Read();
                            while (!(reader.Name == "scan") || reader.NodeType != XmlNodeType.EndElement)
                            {
                                if (reader.Name == "cvParam")
                                {
                                    string name = reader.GetAttribute("name");
                                    string value = reader.GetAttribute("value");
                                    if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(name))
                                    {
                                        if (name == "scan start time")
                                            spectrum.retTime = float.Parse(value, CultureInfo.InvariantCulture);
                                    }
                                }
                                else if (reader.Name == "scanWindowList")
                                {
                                    // Moves the reader to the first scanWindow end tag and one
                                    // node past it. The cvParams inside are never tested, because
                                    // these Reads bypass the cvParam branch.
                                    if (reader.NodeType != XmlNodeType.EndElement)
                                    {
                                        reader.Read();
                                        while (!(reader.Name == "scanWindow") || reader.NodeType != XmlNodeType.EndElement)
                                        {
                                            reader.Read();
                                        }
                                        reader.Read();
                                    }
                                }
                                reader.Read();
                            }
                        }
                        reader.Read();
                    }
                }
                else if (reader.Name == "precursorList")
                {
                    // There is no initial Read here; the loop starts on the precursorList start
                    // tag itself. Only isolationWindow cvParams are taken, and selectedIon or
                    // activation values pass by unread.
                    while (!(reader.Name == "precursorList") || reader.NodeType != XmlNodeType.EndElement)
                    {
                        if (reader.Name == "isolationWindow")
                        {
                            if (reader.NodeType != XmlNodeType.EndElement)
                            {
                                reader.Read();
                                while (!(reader.Name == "isolationWindow") || reader.NodeType != XmlNodeType.EndElement)
                                {
                                    // Runs on every node inside the window, but only cvParams
                                    // carry both name and value, so other nodes fall through the
                                    // check.
                                    string name = reader.GetAttribute("name");
                                    string value = reader.GetAttribute("value");
                                    if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(name))
                                    {
                                        if (name == "isolation window target m/z")
                                            spectrum.isolationWindowTargetMoverZ = float.Parse(value, CultureInfo.InvariantCulture);
                                        if (name == "isolation window lower offset")
                                            spectrum.isolationWindowLowerOffset = float.Parse(value, CultureInfo.InvariantCulture);
                                        if (name == "isolation window upper offset")
                                            spectrum.isolationWindowUpperOffset = float.Parse(value, CultureInfo.InvariantCulture);
                                    }
                                    reader.Read();
                                }
                            }
                        }
                        reader.Read();
                    }
                }
                else if (reader.Name == "binaryDataArrayList")
                {
                    // Each binaryDataArray gets fresh flags, because they are declared inside its
                    // branch.
                    reader.Read();
                    while (!(reader.Name == "binaryDataArrayList") || reader.NodeType != XmlNodeType.EndElement)
                    {
                        if (reader.Name == "binaryDataArray")
                        {
                            if (reader.NodeType != XmlNodeType.EndElement)
                            {
                                reader.Read();
                                bool moverZArray = false;
                                bool intensities = false;
                                bool is32Bit = false;
                                bool isZlib = false;
                                while (!(reader.Name == "binaryDataArray") || reader.NodeType != XmlNodeType.EndElement)
                                {
                                    if (reader.Name == "cvParam")
                                    {
                                        string name = reader.GetAttribute("name");
                                        if (!string.IsNullOrEmpty(name))
                                        {
                                            if (name == "m/z array")
                                                moverZArray = true;
                                            else if (name == "intensity array")
                                                intensities = true;
                                            else if (name == "32-bit float")
                                                is32Bit = true;
                                            else if (name == "zlib compression")
                                                isZlib = true;
                                        }
                                        reader.Read();
                                    }
                                    else if (reader.Name == "binary")
                                    {
                                        // ReadElementContentAsString already moves the reader past
                                        // the binary end tag, which is why this branch makes no
                                        // extra Read.
                                        string temp_binarystring = reader.ReadElementContentAsString();
                                        // The flags are set by the cvParams that come before
                                        // binary inside the same binaryDataArray. They are reset
                                        // for each array, so each decoded block goes only to the
                                        // kind of array its own cvParams named, in the precision
                                        // and compression they named.
                                        if (intensities)
                                        {
                                            spectrum.intensity = readBinaryDataAsFloat(temp_binarystring, is32Bit, isZlib);
                                        }
                                        if (moverZArray)
                                        {
                                            spectrum.moverZ = readBinaryDataAsFloat(temp_binarystring, is32Bit, isZlib);
                                        }
                                    }
                                    else reader.Read();
                                }
                            }
                        }
                        reader.Read();
                    }
                }
                // After any handled section the reader sits on that section's end tag, and this
                // Read steps past it. On reaching the spectrum end tag, one more Read leaves the
                // reader on the next sibling, where read() expects it.
                reader.Read();
                if (reader.Name == "spectrum" && reader.NodeType == XmlNodeType.EndElement)
                {
                    reader.Read();
                    break;
                }
            }
            return spectrum;
        }

        /// <summary>
        /// Decodes base64, then inflates it when the zlib flag is set, and returns values of the
        /// given width as floats.
        /// </summary>
        private float[] readBinaryDataAsFloat(string temp_binarystring, bool is32Bit, bool isZlib)
        {
            byte[] bytes = Convert.FromBase64String(temp_binarystring);
            if (isZlib)
            {
                using (MemoryStream inflated = new MemoryStream())
                {
                    // ZLibStream expects the zlib format, with its two-byte header and trailing
                    // checksum, which is the format the "zlib compression" cvParam names.
                    using (ZLibStream zlib = new ZLibStream(new MemoryStream(bytes), CompressionMode.Decompress))
                        zlib.CopyTo(inflated);
                    bytes = inflated.ToArray();
                }
            }

            // Each value is read as a 32-bit float or a 64-bit double, narrowed to float, in the
            // machine's byte order. Leftover bytes are dropped, so 24 bytes of doubles give 3
            // values and 27 bytes also give 3.
            int valueSize = is32Bit ? 4 : 8;
            int numFloats = bytes.Length / valueSize;
            float[] result = new float[numFloats];
            for (int i = 0; i < numFloats; i++)
            {
                // Narrowing drops double precision. For example, an m/z of 500.123456789 becomes
                // roughly 500.12347f.
                result[i] = is32Bit ? BitConverter.ToSingle(bytes, i * 4) : (float)BitConverter.ToDouble(bytes, i * 8);
            }

            return result;
        }
        /// <summary>
        /// Treats the block as uncompressed 64-bit doubles in the machine's byte order. 20 decoded
        /// bytes give 2 values, and the last 4 bytes are ignored.
        /// </summary>
        private double[] readBinaryData(string temp_binarystring)
        {
            /* decode bas64 enoded binary array */
            byte[] bytes = Convert.FromBase64String(temp_binarystring);
            int numFloats = bytes.Length / 8; // 8 bytes sunce we need 64 bits to read double precision floating point number
            double[] result = new double[numFloats];
            for (int i = 0; i < numFloats; i++)
            {
                result[i] = BitConverter.ToDouble(bytes, i * 8);
            }
            return result;
        }
        /// <summary>
        /// Reads forward until it reaches a start tag named nodeName and stops on it. It descends
        /// into indexedmzML, mzML and run, and skips the whole subtree of any other element. If the
        /// name never appears, the reader ends at EOF.
        /// </summary>
        private void getSpectrumList(XmlReader reader, string nodeName)
        {
            string[] preNodes = { "indexedmzML", "mzML", "run" };
            // Skip already leaves the reader on the next sibling, which is then examined before
            // the loop reads on.
            bool skipped = false;
            while (skipped || reader.Read())
            {
                skipped = false;
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // Skipping whole subtrees keeps header sections from being searched. For
                    // example, with nodeName "spectrumList", elements that come before run in mzML
                    // or before spectrumList inside run are passed over in one step each.
                    if (!preNodes.Contains(reader.Name))
                    {
                        if (reader.Name == nodeName)
                            break;
                        reader.Skip();
                        skipped = true;
                    }
                }
            }
        }
    }

}
