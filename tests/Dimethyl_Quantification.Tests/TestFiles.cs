/*
 * Builds the program's input files for tests and gives each test a fresh temporary folder. A list
 * of Scan objects becomes mzML text: each spectrum has its MS level, a profile or centroid flag, a
 * base peak, a minute retention time and base64 arrays of 64-bit floats. With indexed set,
 * spectrum start offsets are recorded while writing and appended as an index. Numbers are written
 * in invariant round-trip form, so the file reads back the same under any locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// Main and the result writer work in the process's current directory, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dimethyl_Quantification.Tests
{
    /// <summary>
    /// Writes the input files the tests feed to the program, and gives each test its own folder.
    /// </summary>
    internal static class TestFiles
    {
        /// <summary>
        /// One spectrum. MoverZ and Intensity must have equal length, because the array length
        /// written is taken from MoverZ alone.
        /// </summary>
        internal class Scan
        {
            public double RetTime;
            public double[] MoverZ;
            public double[] Intensity;
            public int MsLevel = 1;
        }

        /// <summary>
        /// The GUID in "N" form is 32 hex digits with no hyphens, so folders from separate calls do
        /// not collide.
        /// </summary>
        internal static string newFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dmq_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// "R" keeps enough digits to parse back to the same double, and invariant culture writes
        /// '.' as the decimal point.
        /// </summary>
        internal static string format(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An mzML with Thermo-style ids, retention times in minutes and 64-bit uncompressed
        /// arrays; indexed wraps it in an indexedmzML with the spectrum offsets.
        /// </summary>
        internal static void writeMzML(string path, List<Scan> scans, bool profile = true, bool indexed = false)
        {
            StringBuilder text = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
            if (indexed)
                text.Append("<indexedmzML xmlns=\"http://psi.hupo.org/ms/mzml\">\n");
            text.Append("<mzML xmlns=\"http://psi.hupo.org/ms/mzml\" version=\"1.1.0\">\n<run id=\"run\">\n");
            text.AppendFormat("<spectrumList count=\"{0}\">\n", scans.Count);
            List<int> offsets = new List<int>();
            for (int i = 0; i < scans.Count; i++)
            {
                Scan scan = scans[i];
                // Records where each spectrum element begins. All text is ASCII and
                // File.WriteAllText writes UTF-8, so this character count equals the byte offset.
                offsets.Add(text.Length);
                // The index attribute counts from 0, while the scan number in the id counts from
                // 1.
                text.AppendFormat("<spectrum index=\"{0}\" id=\"controllerType=0 controllerNumber=1 scan={1}\" defaultArrayLength=\"{2}\">\n", i, i + 1, scan.MoverZ.Length);
                text.AppendFormat("<cvParam cvRef=\"MS\" accession=\"MS:1000511\" name=\"ms level\" value=\"{0}\"/>\n", scan.MsLevel);
                text.Append(profile ? "<cvParam cvRef=\"MS\" accession=\"MS:1000128\" name=\"profile spectrum\" value=\"\"/>\n"
                                    : "<cvParam cvRef=\"MS\" accession=\"MS:1000127\" name=\"centroid spectrum\" value=\"\"/>\n");
                // Base peak is the largest intensity, and Max throws if the Intensity array is
                // empty.
                text.AppendFormat("<cvParam cvRef=\"MS\" accession=\"MS:1000505\" name=\"base peak intensity\" value=\"{0}\"/>\n", format(scan.Intensity.Max()));
                text.AppendFormat("<scanList count=\"1\"><scan><cvParam cvRef=\"MS\" accession=\"MS:1000016\" name=\"scan start time\" value=\"{0}\" unitCvRef=\"UO\" unitAccession=\"UO:0000031\" unitName=\"minute\"/></scan></scanList>\n", format(scan.RetTime));
                text.Append("<binaryDataArrayList count=\"2\">\n");
                // encodedLength is written as 0 whatever the real base64 length is.
                text.AppendFormat("<binaryDataArray encodedLength=\"0\"><cvParam cvRef=\"MS\" accession=\"MS:1000523\" name=\"64-bit float\" value=\"\"/><cvParam cvRef=\"MS\" accession=\"MS:1000514\" name=\"m/z array\" value=\"\"/><binary>{0}</binary></binaryDataArray>\n", encode(scan.MoverZ));
                text.AppendFormat("<binaryDataArray encodedLength=\"0\"><cvParam cvRef=\"MS\" accession=\"MS:1000523\" name=\"64-bit float\" value=\"\"/><cvParam cvRef=\"MS\" accession=\"MS:1000515\" name=\"intensity array\" value=\"\"/><binary>{0}</binary></binaryDataArray>\n", encode(scan.Intensity));
                text.Append("</binaryDataArrayList>\n</spectrum>\n");
            }
            text.Append("</spectrumList>\n</run>\n</mzML>\n");
            if (indexed)
            {
                // Taken before the indexList element is appended, so it points to that element's
                // first character.
                int indexListOffset = text.Length;
                text.Append("<indexList count=\"1\">\n<index name=\"spectrum\">\n");
                for (int i = 0; i < offsets.Count; i++)
                    text.AppendFormat("<offset idRef=\"controllerType=0 controllerNumber=1 scan={0}\">{1}</offset>\n", i + 1, offsets[i]);
                text.AppendFormat("</index>\n</indexList>\n<indexListOffset>{0}</indexListOffset>\n</indexedmzML>\n", indexListOffset);
            }
            File.WriteAllText(path, text.ToString());
        }

        /// <summary>
        /// Concatenates each double's 8 bytes from BitConverter and base64-encodes them without
        /// compression, matching the uncompressed 64-bit float arrays declared above.
        /// </summary>
        static string encode(double[] values)
        {
            return Convert.ToBase64String(values.SelectMany(x => BitConverter.GetBytes(x)).ToArray());
        }
    }
}
