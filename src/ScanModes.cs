namespace d2ome_Pept_Functions
{
    /// <summary>
    /// How the MS1 spectra of an mzML file are stored.
    /// </summary>
    public enum MS1_TYPE { MS1_PROFILE = 1, MS1_CENTROID = 2 }

    /// <summary>
    /// How the full-scan chromatogram is read: spectrum after spectrum, or through the
    /// indexedmzML offsets.
    /// </summary>
    public enum METHOD { SEQUENTIAL_CHROMATOGRAM_BUILD = 1, INDEXED_CHROMATOGRAM_BUILD = 2 }
}
