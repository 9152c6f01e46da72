namespace CyreVan.AISearch
{
    // The version as the windows show it, e.g. "v1.37.0"; the number itself is U.Version.
    internal static class Version {
        public static string Label { get { return "v" + U.Version; } }
    }

    // Who made the program, for the self-test's credit check.
    internal static class Credit {
        public const string Line = "AI Search tool created by Michael Welsalio, made for CyreVan & Company.";
        public const string Version = U.Version;
    }
}
