namespace WindowsFormsApp1
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Text;

    internal class Downloader
    {
        public static int Download_file(string filename, string url, string cookie, int timeout)
        {
            WebClient webClient1 = new WebClient();
            int num = 0;
            try
            {
                webClient1.Headers.Add(HttpRequestHeader.Cookie, cookie);
                Stream stream = webClient1.OpenRead(url);
                StreamReader streamReader = new StreamReader(stream);
                StreamWriter streamWriter = new StreamWriter(filename);
                streamWriter.Write(streamReader.ReadToEnd());
                streamWriter.Close();
                streamReader.Close();
                stream.Close();
            }
            catch
            {
                num = -1;
            }
            return num;
        }

        public static long post_request(
            string url,
            string post,
            string filename,
            CookieContainer cc,
            Encoding encode)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.CookieContainer = cc;
            httpWebRequest.Method = "POST";
            httpWebRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.1) AppleWebKit/535.2 (KHTML, like Gecko) Chrome/15.0.874.121 Safari/535.2";
            httpWebRequest.AllowWriteStreamBuffering = true;
            httpWebRequest.ProtocolVersion = HttpVersion.Version11;
            httpWebRequest.AllowAutoRedirect = true;
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            if (post.Length > 0)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(post);
                httpWebRequest.ContentLength = (long)bytes.Length;
                Stream requestStream = httpWebRequest.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();
            }
            StreamReader streamReader = new StreamReader(((HttpWebResponse)httpWebRequest.GetResponse()).GetResponseStream(), encode);
            StreamWriter streamWriter = new StreamWriter(filename, false, encode);
            streamWriter.Write(streamReader.ReadToEnd());
            long baseStream = streamWriter.BaseStream.Length;
            streamWriter.Close();
            streamReader.Close();
            return baseStream;
        }

        public static void mwlist_guest(string filename, string itu_name)
        {
            CookieContainer registered_cc = new CookieContainer();
            Encoding encodeISO = Encoding.GetEncoding("ISO-8859-1");
            CInfo cinfo = new CInfo();
            cinfo.Start("download_log.txt");
            try
            {
                cinfo.WriteLine("Download:  " + itu_name);
                Downloader.post_request("https://www.mwlist.org/ul_connpost.php?guest=true&sprache=de", "", "step1.html", registered_cc, encodeISO);
                Downloader.post_request("https://www.mwlist.org/ul_frameset.php", "nubs=on", "step2.html", registered_cc, encodeISO);
                for (int index = 0; index < 100; ++index)
                {
                    cinfo.WriteLine("Part: " + index.ToString());
                    string url = "https://www.mwlist.org/ul_ukwliste.php?itu=" + itu_name + "&clToSort=frequency&startValue=" + ((long)(index * 1000 + 1)).ToString() + "&nrOfValues=1000&lastClicked=frequency";
                    string filename1 = filename + "_" + itu_name + "_" + index.ToString("00") + ".html";
                    if (Downloader.post_request(url, "", filename1, registered_cc, encodeISO) < 1000000L)
                        break;
                }
            }
            finally
            {
                cinfo.Close();
            }
        }

        public static void fmlist_guest(string filename, string list_type, string itu_name)
        {
            CookieContainer registered_cc = new CookieContainer();
            Encoding encodeISO = Encoding.GetEncoding("ISO-8859-1");
            CInfo cinfo = new CInfo();
            cinfo.Start("download_log.txt");
            try
            {
                cinfo.WriteLine("Download: " + list_type + " " + itu_name);
                Downloader.post_request("https://www.fmlist.org/ul_connpost.php?guest=true&sprache=de", "", "step1.html", registered_cc, encodeISO);
                Downloader.post_request("https://www.fmlist.org/ul_frameset.php", "nubs=on", "step2.html", registered_cc, encodeISO);
                for (int index = 0; index < 100; ++index)
                {
                    cinfo.WriteLine("Part: " + index.ToString());
                    string url = "https://www.fmlist.org/" + list_type + ".php?itu=" + itu_name + "&clToSort=frequency&startValue=" + ((long)(index * 1000 + 1)).ToString() + "&nrOfValues=1000&lastClicked=frequency";
                    string filename1 = filename + "_" + list_type + "_" + itu_name + "_" + index.ToString() + ".html";
                    long num = Downloader.post_request(url, "", filename1, registered_cc, encodeISO);
                    cinfo.WriteLine("Done.");
                    if (num < 100000L)
                        break;
                }
            }
            finally
            {
                cinfo.Close();
            }
        }

        public static void fmlist_registered(string filename, string list_type, string itu_name)
        {
            CookieContainer registered_cc = new CookieContainer();
            Encoding encodeISO = Encoding.GetEncoding("ISO-8859-1");
            Downloader.post_request("https://www.fmlist.org/ul_connpost.php", "sprache=de&lgn=listener%40mail.example&pwd=YOUR_PASSWORD&set_cookie=on", "step1.html", registered_cc, encodeISO);
            Downloader.post_request("https://www.fmlist.org/ul_menu.php", "", "step2.html", registered_cc, encodeISO);
            for (int index = 0; index < 100; ++index)
            {
                string url = "https://www.fmlist.org/" + list_type + ".php?itu=" + itu_name + "&clToSort=frequency&startValue=" + ((long)(index * 1000 + 1)).ToString() + "&nrOfValues=1000&lastClicked=frequency";
                string filename1 = filename + "_" + list_type + "_" + itu_name + "_" + index.ToString() + ".html";
                if (Downloader.post_request(url, "", filename1, registered_cc, encodeISO) < 100000L)
                    break;
            }
        }

        public static void eibi()
        {
            WebClient webClient = new WebClient();
            webClient.DownloadFile("http://www.eibispace.de/", "eibi_page.html");
            string stringFile = Downloader.GetSubStringFile("eibi_page.html", "<a href=\"", ".csv");
            stringFile = "http://www.eibispace.de/" + stringFile + ".csv";
            webClient.DownloadFile(stringFile, "eibi.csv");
            webClient.DownloadFile("http://www.eibispace.de/dx/README.TXT", "eibi_readme.text");
        }

        public static void hfcc()
        {
            WebClient webClient = new WebClient();
            webClient.DownloadFile("http://www.hfcc.org/data/", "hfcc_page.html");

            webClient.DownloadFile("http://www.hfcc.org/data/" + Downloader.hfcc_parse_for_newest_data(), "hfcc_data.zip");
            if (Directory.Exists("hfcc_data"))
                Directory.Delete("hfcc_data", true);
            ZipFile.ExtractToDirectory("hfcc_data.zip", "hfcc_data");
        }

        public static string hfcc_parse_for_newest_data()
        {
            StreamReader streamReader = new StreamReader("hfcc_page.html");
            string str1 = "";
            int num = 0;
            string border_l = "HREF=\"a";
            string border_right = "allx2.zip\">";
            while (!streamReader.EndOfStream)
            {
                string line = streamReader.ReadLine();
                int int1 = WindowsFormsApp1.Downloader.GetInt(GetSubString(line, border_l, border_right));
                if (int1 > num && int1 < 50)
                {
                    str1 = line;
                    num = int1;
                }
            }
            streamReader.Close();
            string border_left = "HREF=\"";
            string border_r = "\">";
            return GetSubString(str1, border_left, border_r);
        }

        public static int GetInt(string val)
        {
            int num1 = 0;
            int num2 = -1;
            int index = 0;
            while (index < val.Length)
            {
                int num3 = val[index];
                bool num4 = num3 >= 48 && num3 <= 57;
                if (num1 == 0 & num4)
                {
                    num1 = 1;
                    num2 = 0;
                }
                if (num1 == 1 & !num4)
                    break;
                if (num1 == 1)
                    num2 = num2 * 10 + int.Parse(val[index].ToString());
                checked { ++index; }
            }
            return num2;
        }

        public static string GetSubString(string line, string border_l, string border_r)
        {
            string str = "";
            int num = line.IndexOf(border_l, 0);
            int val2 = 0;
            if (num > 0)
                val2 = line.IndexOf(border_r, num);
            if (num > 0 && val2 > 0)
                str = line.Substring(num + border_l.Length, val2 - num - border_l.Length);
            return str;
        }

        public static string GetSubStringFile(
            string filename,
            string border_left,
            string border_right)
        {
            StreamReader streamReader = new StreamReader(filename);
            string str1 = "";

            while (!streamReader.EndOfStream)
            {
                string str2 = streamReader.ReadLine();
                int num1 = str2.LastIndexOf(border_left);
                int num2 = str2.LastIndexOf(border_right);
                if (num1 > 0 && num2 > 0)
                {
                    str1 = str2.Substring(num1 + border_left.Length, num2 - num1 - border_left.Length);
                    break;
                } 
            }

            streamReader.Close();
            return str1;
        }
    }
}
