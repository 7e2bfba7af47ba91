using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Dimethyl_Quantification
{
    /// <summary>
    /// Reads files.txt: one run per line, "time mzML mzid BWE", separated by white space. Blank
    /// lines are skipped and numbers are read in the invariant culture.
    /// </summary>
    public class ReadFiletxt
    {
        /// <summary>
        /// One files.txt line.
        /// </summary>
        public class FileEntry
        {
            public float time;
            public string mzML_path;
            public string mzid_path;
            public float BWE;
        }

        string sFilePath;
        public List<FileEntry> filecontents = new List<FileEntry>();

        public ReadFiletxt(string sFilePath)
        {
            this.sFilePath = sFilePath;
        }

        /// <summary>
        /// Fills filecontents with the lines of the file, in file order.
        /// </summary>
        public void readFile()
        {
            filecontents.Clear();
            foreach (string line in File.ReadAllLines(sFilePath))
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0)
                    continue;
                FileEntry entry = new FileEntry();
                entry.time = float.Parse(fields[0], CultureInfo.InvariantCulture);
                entry.mzML_path = fields[1];
                entry.mzid_path = fields[2];
                entry.BWE = float.Parse(fields[3], CultureInfo.InvariantCulture);
                filecontents.Add(entry);
            }
        }
    }
}
