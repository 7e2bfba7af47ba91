/*
 * Parses one mzIdentML file into proteins that carry their rank-1 matches, in passes over one flat
 * list of every element. DBSequence elements create the ProteinEntry objects, keyed by id.
 * ProteinDetectionHypothesis elements add score and coverage to those proteins. Each rank-1
 * SpectrumIdentificationItem then yields one PeptideEntry for every non-decoy protein its
 * evidences name. Peptide and PeptideEvidence elements are indexed by id first, so items can reach
 * their sequence, modifications and protein references. At the end, proteins without a match are
 * dropped and the rest get their counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace pepXML
{
    /// <summary>
    /// One peptide-spectrum match under one protein. Retention time is in seconds, SeqMass the
    /// calculated and SpecMass the observed m/z. ModLocations count as mzIdentML does: 0 the
    /// N-terminus, 1..n the residues, n+1 the C-terminus.
    /// </summary>
    public class PeptideEntry
    {
        public string Peptide;
        public string Protein;
        public byte nCharge;
        /// <summary>
        /// Zero when the result has neither a scan number cvParam nor a scan= token in its
        /// spectrumID.
        /// </summary>
        public int nScan;
        public double SeqMass;
        public double SpecMass;
        /// <summary>
        /// The Mascot value when present, otherwise the MS-GF one, otherwise 0; dExpect is chosen
        /// the same way.
        /// </summary>
        public double dIonscore;
        public double dExpect;
        public float dRetTime;
        /// <summary>
        /// False when the item has no passThreshold attribute.
        /// </summary>
        public bool bpassThreshold;
        /// <summary>
        /// True only when the item's non-decoy evidences name exactly one distinct DBSequence.
        /// </summary>
        public bool bUniquePeptide;
        /// <summary>
        /// Parallel to ModLocations index by index, both sorted by location, with a missing
        /// location read as 0.
        /// </summary>
        public List<double> dModMasses = new List<double>();
        public List<int> ModLocations = new List<int>();
    }

    /// <summary>
    /// One database protein and the matches that name it.
    /// </summary>
    public class ProteinEntry
    {
        public string accession;
        public string description;
        /// <summary>
        /// Taken from the first hypothesis of this protein whose score is nonzero, and 0 when there
        /// is none; SeqCoverage is filled the same way.
        /// </summary>
        public double ProteinScore;
        public double SeqCoverage;
        public double ProteinMass;
        /// <summary>
        /// The number of PeptideEntry objects kept under this protein: every rank-1 item naming it
        /// counts once, repeated sequences included, while nDistinctSequences counts each different
        /// sequence once.
        /// </summary>
        public int nSpectralCount;
        public int nDistinctSequences;
        public int nSeqLength;
        public List<PeptideEntry> PeptideList = new List<PeptideEntry>();
    }

    /// <summary>
    /// Reads the rank-1 peptide-spectrum matches of an mzIdentML 1.1/1.2 file and groups them by
    /// the non-decoy proteins their evidences name. Elements are matched by local name.
    /// </summary>
    public class mzIdentML
    {
        string sFilePath;
        /// <summary>
        /// Appended to and never cleared here, so a second call adds a second set of proteins.
        /// </summary>
        public List<ProteinEntry> ProteinResultList = new List<ProteinEntry>();

        public mzIdentML(string sFilePath)
        {
            this.sFilePath = sFilePath;
        }

        /// <summary>
        /// Fills ProteinResultList with one entry per DBSequence that receives a match, in the
        /// file's DBSequence order.
        /// </summary>
        public void ReadProteins_mzIdent_2()
        {
            XDocument document = XDocument.Load(sFilePath);
            // One materialised list of all descendants, reused by every pass below.
            List<XElement> elements = document.Descendants().ToList();

            Dictionary<string, ProteinEntry> proteins = new Dictionary<string, ProteinEntry>();
            // Keeps the DBSequence file order, which the dictionary does not; the final list
            // follows this order.
            List<ProteinEntry> proteinOrder = new List<ProteinEntry>();
            foreach (XElement dbSequence in elements.Where(x => x.Name.LocalName == "DBSequence"))
            {
                ProteinEntry protein = new ProteinEntry();
                protein.accession = (string)dbSequence.Attribute("accession");
                // A "protein description" cvParam wins over the name attribute; with neither,
                // description is null.
                protein.description = getCvParam(dbSequence, "protein description") ?? (string)dbSequence.Attribute("name");
                // A missing length reads as 0.
                protein.nSeqLength = (int?)dbSequence.Attribute("length") ?? 0;
                proteins[(string)dbSequence.Attribute("id")] = protein;
                proteinOrder.Add(protein);
            }

            foreach (XElement hypothesis in elements.Where(x => x.Name.LocalName == "ProteinDetectionHypothesis"))
            {
                ProteinEntry protein;
                // Hypotheses whose dBSequence_ref is missing or names no DBSequence are skipped.
                if (!proteins.TryGetValue((string)hypothesis.Attribute("dBSequence_ref") ?? "", out protein))
                    continue;
                string score = getCvParam(hypothesis, "Mascot:score");
                string coverage = getCvParam(hypothesis, "sequence coverage");
                // Once a nonzero value is set, later hypotheses for the same protein leave it
                // alone; a value parsed as 0 still lets a later hypothesis replace it.
                if (score != null && protein.ProteinScore == 0)
                    protein.ProteinScore = double.Parse(score, CultureInfo.InvariantCulture);
                if (coverage != null && protein.SeqCoverage == 0)
                    protein.SeqCoverage = double.Parse(coverage, CultureInfo.InvariantCulture);
            }

            // ToDictionary throws when two elements of the same kind share an id, so Peptide and
            // PeptideEvidence ids must be unique in the file.
            Dictionary<string, XElement> peptides = elements.Where(x => x.Name.LocalName == "Peptide")
                                                            .ToDictionary(x => (string)x.Attribute("id"));
            Dictionary<string, XElement> evidences = elements.Where(x => x.Name.LocalName == "PeptideEvidence")
                                                             .ToDictionary(x => (string)x.Attribute("id"));

            foreach (XElement result in elements.Where(x => x.Name.LocalName == "SpectrumIdentificationResult"))
            {
                float retTime = 0;
                // Only the result's own child cvParams are searched, and whichever of the two
                // names comes first in document order is used.
                XElement retTimeParam = result.Elements().FirstOrDefault(x => x.Name.LocalName == "cvParam" &&
                                            ((string)x.Attribute("name") == "retention time" || (string)x.Attribute("name") == "scan start time"));
                if (retTimeParam != null)
                {
                    retTime = float.Parse((string)retTimeParam.Attribute("value"), CultureInfo.InvariantCulture);
                    // Minutes become seconds, e.g. 9.5 minute gives 570; any other unit, or none,
                    // is kept as it is.
                    if (((string)retTimeParam.Attribute("unitName") ?? "").StartsWith("minute"))
                        retTime *= 60;
                }
                int scan = 0;
                string scanNumber = getCvParam(result, "scan number(s)");
                // A scan number cvParam takes precedence; otherwise the digits after scan= in the
                // spectrumID are used, e.g. "controllerType=0 controllerNumber=1 scan=1523" gives
                // 1523.
                Match scanInId = Regex.Match((string)result.Attribute("spectrumID") ?? "", @"scan=(\d+)");
                if (scanNumber != null)
                    scan = int.Parse(scanNumber, CultureInfo.InvariantCulture);
                else if (scanInId.Success)
                    scan = int.Parse(scanInId.Groups[1].Value, CultureInfo.InvariantCulture);

                // Rank is compared as text, so only an attribute that is exactly "1" passes;
                // lower-ranked items are ignored.
                foreach (XElement item in result.Elements().Where(x => x.Name.LocalName == "SpectrumIdentificationItem" && (string)x.Attribute("rank") == "1"))
                {
                    // Throws when peptide_ref, or an evidence reference below, names no indexed
                    // element.
                    XElement peptide = peptides[(string)item.Attribute("peptide_ref")];
                    // Evidences with isDecoy "true" are dropped, and a missing isDecoy counts as
                    // non-decoy. Distinct keeps one reference per protein even when several
                    // evidences point at it. An item whose evidences are all decoys yields no
                    // entry.
                    List<string> proteinRefs = item.Elements().Where(x => x.Name.LocalName == "PeptideEvidenceRef")
                                                   .Select(x => evidences[(string)x.Attribute("peptideEvidence_ref")])
                                                   .Where(x => (string)x.Attribute("isDecoy") != "true")
                                                   .Select(x => (string)x.Attribute("dBSequence_ref"))
                                                   .Distinct().ToList();
                    List<XElement> modifications = peptide.Elements().Where(x => x.Name.LocalName == "Modification")
                                                          .OrderBy(x => (int?)x.Attribute("location") ?? 0).ToList();
                    // Each protein gets its own PeptideEntry with its own modification lists, so a
                    // match shared by two proteins appears twice, once under each.
                    foreach (string proteinRef in proteinRefs)
                    {
                        PeptideEntry entry = new PeptideEntry();
                        entry.Peptide = peptide.Elements().First(x => x.Name.LocalName == "PeptideSequence").Value.Trim();
                        entry.Protein = proteins[proteinRef].accession;
                        // chargeState is required; a missing attribute makes the parse throw.
                        entry.nCharge = byte.Parse((string)item.Attribute("chargeState"), CultureInfo.InvariantCulture);
                        entry.nScan = scan;
                        // Missing m/z attributes read as 0.
                        entry.SeqMass = double.Parse((string)item.Attribute("calculatedMassToCharge") ?? "0", CultureInfo.InvariantCulture);
                        entry.SpecMass = double.Parse((string)item.Attribute("experimentalMassToCharge") ?? "0", CultureInfo.InvariantCulture);
                        entry.bpassThreshold = (bool?)item.Attribute("passThreshold") ?? false;
                        entry.dIonscore = double.Parse(getCvParam(item, "Mascot:score") ?? getCvParam(item, "MS-GF:RawScore") ?? "0", CultureInfo.InvariantCulture);
                        entry.dExpect = double.Parse(getCvParam(item, "Mascot:expectation value") ?? getCvParam(item, "MS-GF:EValue") ?? "0", CultureInfo.InvariantCulture);
                        entry.dRetTime = retTime;
                        entry.bUniquePeptide = proteinRefs.Count == 1;
                        foreach (XElement modification in modifications)
                        {
                            entry.ModLocations.Add((int?)modification.Attribute("location") ?? 0);
                            entry.dModMasses.Add(double.Parse((string)modification.Attribute("monoisotopicMassDelta") ?? "0", CultureInfo.InvariantCulture));
                        }
                        // Throws when the evidence's dBSequence_ref names no DBSequence.
                        proteins[proteinRef].PeptideList.Add(entry);
                    }
                }
            }

            // Proteins that received no match are left out, and the counts are filled only for the
            // proteins kept.
            foreach (ProteinEntry protein in proteinOrder.Where(x => x.PeptideList.Count > 0))
            {
                protein.nSpectralCount = protein.PeptideList.Count;
                protein.nDistinctSequences = protein.PeptideList.Select(x => x.Peptide).Distinct().Count();
                ProteinResultList.Add(protein);
            }
        }

        /// <summary>
        /// The value of the element's own cvParam with that name, or null.
        /// </summary>
        static string getCvParam(XElement element, string name)
        {
            // Only direct children are checked, so a cvParam nested deeper is not found; with
            // several matches the first wins.
            return element.Elements().Where(x => x.Name.LocalName == "cvParam" && (string)x.Attribute("name") == name)
                          .Select(x => (string)x.Attribute("value")).FirstOrDefault();
        }
    }
}
