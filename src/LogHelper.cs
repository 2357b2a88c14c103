/*
 * Writes informational and error messages to standard output, each with a level prefix.
 */
namespace IposServices
{
    public static class LogHelper
    {
        public static void LogInfo(string message) => Console.WriteLine($"INFO: {message}");

        public static void LogError(string message) => Console.WriteLine($"ERROR: {message}");
    }
}
