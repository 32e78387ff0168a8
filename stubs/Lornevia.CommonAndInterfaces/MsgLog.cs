// Stand-in for the maker's common library (Lornevia.CommonAndInterfaces): the message log that hands
// each message to the application's status message sink, or to standard error while it has none.
using System;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;

namespace Lornevia.CommonAndInterfaces.Utility.Logging
{
    public static class MsgLog
    {
        private static IStatusMessageSink3 sink;

        /// <summary>Keeps the sink when it is an IStatusMessageSink3, else drops the one it had.</summary>
        public static void Initialize(object statusMessageSink)
        {
            sink = statusMessageSink as IStatusMessageSink3;
        }

        public static bool IsOk { get { return sink != null; } }

        public static void LogDebugMessage(string text) { Post("Debug", "", text); }
        public static void LogInfoMessage(string text) { Post("Info", "", text); }
        public static void LogWarningMessage(string text) { Post("Warning", "", text); }
        public static void LogErrorMessage(string text) { Post("Error", "", text); }

        public static void LogErrorMessageByID(string id, string text, string details)
        {
            Post("Error", id, string.IsNullOrEmpty(details) ? text : text + " " + details);
        }

        private static void Post(string severity, string id, string text)
        {
            if (sink != null)
                sink.PostMessage(severity, id, text);
            else
                Console.Error.WriteLine(severity + " " + id + ": " + text);
        }
    }
}
