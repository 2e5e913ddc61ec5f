// Stand-in for the phone's screen and speaker: what a phone would show or play is a line on this writer.
using System;
using System.IO;

namespace Android
{
    public static class DeviceOutput
    {
        private static readonly object Gate = new object();

        public static TextWriter Writer { get; set; } = Console.Out;

        /// <summary>Runs before each device line, so a page that has just appeared is printed first.</summary>
        internal static Action BeforeLine { get; set; }

        public static void WriteLine(string line)
        {
            lock (Gate)
            {
                BeforeLine?.Invoke();
                Write(line);
            }
        }

        internal static void Write(string line)
        {
            lock (Gate)
            {
                Writer.WriteLine(line);
                Writer.Flush();
            }
        }
    }
}
