namespace Talmevik.Utilities
{
    /// <summary>
    /// Writes one console line per message, tagged with its level.
    /// </summary>
    public static class ConsoleHelper
    {
        public static void Info(string message) => Console.WriteLine("[info] " + message);
        public static void Success(string message) => Console.WriteLine("[success] " + message);
        public static void Warning(string message) => Console.WriteLine("[warning] " + message);
        public static void Error(string message) => Console.WriteLine("[error] " + message);
    }
}
