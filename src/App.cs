namespace BelvoFen
{
    internal static class App
    {
        /// <summary>
        /// The encrypted history (vault) folder of this run, set once at startup where Program
        /// picks it: a throwaway temp folder for preview and validation runs, so nothing derived
        /// from it reaches the real vault.
        /// </summary>
        internal static string HistoryDirectory;
    }
}
