using System;
using System.Globalization;
using System.IO;

namespace Dimethyl_Quantification.utils
{
    /// <summary>
    /// Reads the quantification parameters from quant.state: lines "key = value   // comment".
    /// Keys match case-insensitively with underscores ignored, a unit after the number is
    /// ignored, and other keys are skipped.
    /// </summary>
    public class ReadQuantState
    {
        /// <summary>
        /// Minutes added around a peptide's elution window when its scans are searched.
        /// </summary>
        public double ElutionTimeWindow { get; set; }
        /// <summary>
        /// Peak-matching tolerance in ppm.
        /// </summary>
        public double MassAccuracy { get; set; }
        /// <summary>
        /// Distinct mzML files a protein must be identified in.
        /// </summary>
        public int ProteinConsistency { get; set; }
        /// <summary>
        /// Distinct mzML files a peptide must be identified in.
        /// </summary>
        public int PeptideConsistency { get; set; }

        public ReadQuantState(string sStateFile)
        {
            foreach (string line in File.ReadAllLines(sStateFile))
            {
                string content = line;
                int commentStart = content.IndexOf("//");
                if (commentStart >= 0)
                    content = content.Substring(0, commentStart);
                int equalSign = content.IndexOf('=');
                if (equalSign < 0)
                    continue;

                string key = content.Substring(0, equalSign).Replace("_", "").Trim().ToLowerInvariant();
                string[] value = content.Substring(equalSign + 1).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (value.Length == 0)
                    continue;

                switch (key)
                {
                    case "elutiontimewindow":
                        ElutionTimeWindow = double.Parse(value[0], CultureInfo.InvariantCulture);
                        break;
                    case "massaccuracy":
                        MassAccuracy = double.Parse(value[0], CultureInfo.InvariantCulture);
                        break;
                    case "proteinconsistency":
                        ProteinConsistency = int.Parse(value[0], CultureInfo.InvariantCulture);
                        break;
                    case "peptideconsistency":
                        PeptideConsistency = int.Parse(value[0], CultureInfo.InvariantCulture);
                        break;
                }
            }
        }
    }
}
