namespace ManifestGenerator
{
    /// <summary>
    /// One file of the installed content: its path under Content and its length in bytes, which
    /// the boot compares with the file on disk.
    /// </summary>
    class ManifestEntry
    {
        public string file;
        public long l;
    }
}
