namespace DBBackupManager
{
    // Equivalents des API absentes de .NET 3.5.
    static class Compat
    {
        public static bool IsNullOrWhiteSpace(string s) { return s == null || s.Trim().Length == 0; }
    }
}
