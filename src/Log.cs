namespace Sellerix.Logger
{
    /// <summary>
    /// Writes log lines, each marked with its level.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Writes an information message to standard output.
        /// </summary>
        /// <param name="message">Message.</param>
        public static void Info(string message)
        {
            System.Console.WriteLine($"[INFO] {message}");
        }

        /// <summary>
        /// Writes an error message to standard error.
        /// </summary>
        /// <param name="message">Message.</param>
        public static void Error(string message)
        {
            System.Console.Error.WriteLine($"[ERROR] {message}");
        }
    }
}
