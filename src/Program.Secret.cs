namespace Program {
    /// <summary>
    /// Static class, so the key is read without creating any instance.
    /// </summary>
    public static class VnUnpackRunKey {
        // Key to run the application
        public static string Value =
            "YOUR_RUN_KEY";
    }
}
