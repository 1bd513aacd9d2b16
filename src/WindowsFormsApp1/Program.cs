namespace WindowsFormsApp1
{
    using System;

    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string filename = args[0];
            if (filename == "airspy_server")
                Downloader.Download_file("airspy_server.txt", "https://airspy.com/directory/status.json", "test2", 1000);
            if (filename == "fmlist_guest")
                Downloader.fmlist_guest(filename, args[1], args[2]);
            if (filename == "mwlist_guest")
                Downloader.mwlist_guest(filename, args[1]);
            if (!(filename == "eibi"))
                return;
            Downloader.eibi();
        }
    }
}
