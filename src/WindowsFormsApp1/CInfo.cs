/*
 * Appends text lines to a log file; Start must open it before WriteLine or Close, and each
 * WriteLine flushes so lines reach disk at once while other processes may still read the file.
 */
namespace WindowsFormsApp1
{
    using System.IO;

    internal class CInfo
    {
        private StreamWriter mLog = null;
        private FileStream fs;

        public void Start(string filename)
        {
            fs = new FileStream(filename, FileMode.Append, FileAccess.Write, FileShare.Read);

            mLog = new StreamWriter(fs);
        }

        public void WriteLine(string line)
        {
            mLog.WriteLine(line);
            mLog.Flush();
        }

        public void Close()
        {
            mLog.Flush();
            mLog.Close();
            mLog = null;
        }
    }
}
