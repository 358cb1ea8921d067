/*
 * Writes console log lines at info, debug and error level. Each line starts with a local timestamp
 * in year/month/day hour:minute:second,millisecond form, followed by the level label and the
 * caller's tag.
 */
using System;


namespace Logging
{
    class Log
    {
        public static void Info(String Tag,String Str)
        {
            Console.WriteLine(String.Format("{0} [Info][{1}] {2}",
                                                DateTime.Now.ToString("yyyy'/'MM'/'dd HH:mm:ss,fff"), Tag, Str));
        }

        public static void Debug(String Tag, String Str)
        {
            Console.WriteLine(String.Format("{0} [Dbg][{1}] {2}",
                                                DateTime.Now.ToString("yyyy'/'MM'/'dd HH:mm:ss,fff"), Tag, Str));
        }

        public static void Error(String Tag, String Str)
        {
            Console.WriteLine(String.Format("{0} [Err][{1}] {2}",
                                                DateTime.Now.ToString("yyyy'/'MM'/'dd HH:mm:ss,fff"), Tag, Str));
        }

        /// <summary>
        /// Appends the exception's ToString text after the message, which includes its type,
        /// message and stack trace.
        /// </summary>
        public static void ErrorWithException(String Tag, String Str, Exception E)
        {
            Console.WriteLine(String.Format("{0} [Err][{1}] {2} {3}",
                                                DateTime.Now.ToString("yyyy'/'MM'/'dd HH:mm:ss,fff"), Tag, Str, E));
        }
    }
}
