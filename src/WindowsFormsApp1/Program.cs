/*
 * Runs one download chosen by the first command-line argument; fmlist_guest reads the list type
 * and region from the next two arguments, mwlist_guest reads one region, and both use the command
 * name as file prefix.
 */
namespace WindowsFormsApp1
{
    using System;

    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string command = args[0];
            if (command == "airspy_server")
                Downloader.Download_file("airspy_server.txt", "https://airspy.com/directory/status.json", "test2", 1000);
            if (command == "fmlist_guest")
                Downloader.fmlist_guest(command, args[1], args[2]);
            if (command == "mwlist_guest")
                Downloader.mwlist_guest(command, args[1]);
            if (command == "eibi")
                Downloader.eibi();
        }
    }
}
