/*
 * Fetches station lists and broadcast schedules from web sites into files in the working
 * directory. post_request is the core: it sends one request with a shared cookie container and
 * saves the decoded response. The paged list routines first make two session requests and then
 * page through results in 1000-row blocks until a short page appears. The schedule routines save
 * an index page and scan it with GetSubString, GetSubStringFile and GetInt to find the file to
 * fetch, then save or unzip that file.
 */
namespace WindowsFormsApp1
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Text;

    internal class Downloader
    {
        /// <summary>
        /// Copies the response at url into filename as text, sending cookie as the raw Cookie
        /// header; returns 0 on success and -1 if any step throws, with the exception swallowed.
        /// </summary>
        public static int Download_file(string filename, string url, string cookie, int timeout)
        {
            WebClient webClient = new WebClient();
            int result = 0;
            try
            {
                webClient.Headers.Add(HttpRequestHeader.Cookie, cookie);
                Stream stream = webClient.OpenRead(url);
                StreamReader streamReader = new StreamReader(stream);
                StreamWriter streamWriter = new StreamWriter(filename);
                streamWriter.Write(streamReader.ReadToEnd());
                streamWriter.Close();
                streamReader.Close();
                stream.Close();
            }
            catch
            {
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Always uses method POST, even when post is empty, in which case no body and no
        /// ContentLength are sent; the whole response is decoded with encode and written to
        /// filename, replacing any earlier file. Calls that share cc form one session, because the
        /// container both sends stored cookies and receives new ones. Network and file exceptions
        /// reach the caller.
        /// </summary>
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
                // The form body is encoded as ASCII whatever encode is, so ContentLength equals
                // the character count.
                byte[] bytes = Encoding.ASCII.GetBytes(post);
                httpWebRequest.ContentLength = bytes.Length;
                Stream requestStream = httpWebRequest.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();
            }
            StreamReader streamReader = new StreamReader(((HttpWebResponse)httpWebRequest.GetResponse()).GetResponseStream(), encode);
            StreamWriter streamWriter = new StreamWriter(filename, false, encode);
            streamWriter.Write(streamReader.ReadToEnd());
            // The value returned is the file stream's Length, read before Close; the paging loops
            // compare it with their size thresholds.
            long length = streamWriter.BaseStream.Length;
            streamWriter.Close();
            streamReader.Close();
            return length;
        }

        /// <summary>
        /// Logs to download_log.txt and saves up to 100 parts named filename_itu_NN.html with a
        /// two-digit index, so index 3 gives _03.
        /// </summary>
        public static void mwlist_guest(string filename, string itu_name)
        {
            CookieContainer guest_cc = new CookieContainer();
            Encoding encodeISO = Encoding.GetEncoding("ISO-8859-1");
            CInfo cinfo = new CInfo();
            cinfo.Start("download_log.txt");
            try
            {
                cinfo.WriteLine("Download:  " + itu_name);
                // These two requests must come first, because they fill guest_cc with the session
                // cookies every part request reuses; their responses go to step1.html and
                // step2.html, which are overwritten on each run.
                post_request("https://www.mwlist.org/ul_connpost.php?guest=true&sprache=de", "", "step1.html", guest_cc, encodeISO);
                post_request("https://www.mwlist.org/ul_frameset.php", "nubs=on", "step2.html", guest_cc, encodeISO);
                for (int index = 0; index < 100; ++index)
                {
                    cinfo.WriteLine("Part: " + index.ToString());
                    // startValue is 1-based, so index 0 asks for rows 1 to 1000 and index 2 for
                    // rows 2001 to 3000.
                    string url = "https://www.mwlist.org/ul_ukwliste.php?itu=" + itu_name + "&clToSort=frequency&startValue=" + (index * 1000 + 1).ToString() + "&nrOfValues=1000&lastClicked=frequency";
                    string part_filename = filename + "_" + itu_name + "_" + index.ToString("00") + ".html";
                    // A part below 1,000,000 bytes counts as the last page and ends the loop;
                    // otherwise paging continues up to the 100-part cap.
                    if (post_request(url, "", part_filename, guest_cc, encodeISO) < 1000000L)
                        break;
                }
            }
            finally
            {
                // The finally block closes the log even when a request throws, and the exception
                // still reaches the caller.
                cinfo.Close();
            }
        }

        /// <summary>
        /// Follows the same guest flow as mwlist_guest on the other site, but list_type picks the
        /// page script, part indices are unpadded (index 3 gives _3), and the stop threshold is
        /// 100,000 bytes.
        /// </summary>
        public static void fmlist_guest(string filename, string list_type, string itu_name)
        {
            CookieContainer guest_cc = new CookieContainer();
            Encoding encodeISO = Encoding.GetEncoding("ISO-8859-1");
            CInfo cinfo = new CInfo();
            cinfo.Start("download_log.txt");
            try
            {
                cinfo.WriteLine("Download: " + list_type + " " + itu_name);
                post_request("https://www.fmlist.org/ul_connpost.php?guest=true&sprache=de", "", "step1.html", guest_cc, encodeISO);
                post_request("https://www.fmlist.org/ul_frameset.php", "nubs=on", "step2.html", guest_cc, encodeISO);
                for (int index = 0; index < 100; ++index)
                {
                    cinfo.WriteLine("Part: " + index.ToString());
                    string url = "https://www.fmlist.org/" + list_type + ".php?itu=" + itu_name + "&clToSort=frequency&startValue=" + (index * 1000 + 1).ToString() + "&nrOfValues=1000&lastClicked=frequency";
                    string part_filename = filename + "_" + list_type + "_" + itu_name + "_" + index.ToString() + ".html";
                    long length = post_request(url, "", part_filename, guest_cc, encodeISO);
                    cinfo.WriteLine("Done.");
                    if (length < 100000L)
                        break;
                }
            }
            finally
            {
                cinfo.Close();
            }
        }

        /// <summary>
        /// Works like fmlist_guest, but first posts a login form so that registered_cc holds
        /// session cookies; it writes no log and has no try/finally.
        /// </summary>
        public static void fmlist_registered(string filename, string list_type, string itu_name)
        {
            CookieContainer registered_cc = new CookieContainer();
            Encoding encodeISO = Encoding.GetEncoding("ISO-8859-1");
            post_request("https://www.fmlist.org/ul_connpost.php", "sprache=de&lgn=listener%40mail.example&pwd=YOUR_PASSWORD&set_cookie=on", "step1.html", registered_cc, encodeISO);
            post_request("https://www.fmlist.org/ul_menu.php", "", "step2.html", registered_cc, encodeISO);
            for (int index = 0; index < 100; ++index)
            {
                string url = "https://www.fmlist.org/" + list_type + ".php?itu=" + itu_name + "&clToSort=frequency&startValue=" + (index * 1000 + 1).ToString() + "&nrOfValues=1000&lastClicked=frequency";
                string part_filename = filename + "_" + list_type + "_" + itu_name + "_" + index.ToString() + ".html";
                if (post_request(url, "", part_filename, registered_cc, encodeISO) < 100000L)
                    break;
            }
        }

        /// <summary>
        /// Saves the site's index page, takes the link text ending in .csv from the first line that
        /// holds both markers, rebuilds the absolute link, and downloads that file plus the readme.
        /// If no line matches, csvLink becomes just the site root followed by .csv.
        /// </summary>
        public static void eibi()
        {
            WebClient webClient = new WebClient();
            webClient.DownloadFile("http://www.eibispace.de/", "eibi_page.html");
            string csvLink = GetSubStringFile("eibi_page.html", "<a href=\"", ".csv");
            csvLink = "http://www.eibispace.de/" + csvLink + ".csv";
            webClient.DownloadFile(csvLink, "eibi.csv");
            webClient.DownloadFile("http://www.eibispace.de/dx/README.TXT", "eibi_readme.text");
        }

        public static void hfcc()
        {
            WebClient webClient = new WebClient();
            webClient.DownloadFile("http://www.hfcc.org/data/", "hfcc_page.html");

            // The archive name is parsed from hfcc_page.html, so the page download above must
            // finish before this call.
            webClient.DownloadFile("http://www.hfcc.org/data/" + hfcc_parse_for_newest_data(), "hfcc_data.zip");
            // Earlier extraction output is deleted first because ExtractToDirectory throws when a
            // target file already exists.
            if (Directory.Exists("hfcc_data"))
                Directory.Delete("hfcc_data", true);
            ZipFile.ExtractToDirectory("hfcc_data.zip", "hfcc_data");
        }

        /// <summary>
        /// Scans the saved index page and keeps the line whose number, found between number_left
        /// and number_right, is largest while still below 50; numbers 12, 48 and 51 pick 48. It
        /// returns that line's first href target, or an empty string if no line had a number from 1
        /// to 49.
        /// </summary>
        public static string hfcc_parse_for_newest_data()
        {
            StreamReader streamReader = new StreamReader("hfcc_page.html");
            string newestLine = "";
            int newestNumber = 0;
            string number_left = "HREF=\"a";
            string number_right = "allx2.zip\">";
            while (!streamReader.EndOfStream)
            {
                string line = streamReader.ReadLine();
                int number = GetInt(GetSubString(line, number_left, number_right));
                if (number > newestNumber && number < 50)
                {
                    newestLine = line;
                    newestNumber = number;
                }
            }
            streamReader.Close();
            string link_left = "HREF=\"";
            string link_right = "\">";
            return GetSubString(newestLine, link_left, link_right);
        }

        /// <summary>
        /// Returns the first run of decimal digits in val as an int, ignoring anything before it,
        /// so "x12b34" gives 12. It returns -1 for an empty string or one with no digit; a minus
        /// sign is not read, and a very long run can overflow.
        /// </summary>
        public static int GetInt(string val)
        {
            int state = 0;
            int number = -1;
            int index = 0;
            while (index < val.Length)
            {
                char c = val[index];
                bool isDigit = c >= '0' && c <= '9';
                // State 0 waits for the first digit and state 1 accumulates digits until the first
                // non-digit ends the scan.
                if (state == 0 & isDigit)
                {
                    state = 1;
                    number = 0;
                }
                if (state == 1 & !isDigit)
                    break;
                if (state == 1)
                    number = number * 10 + (c - '0');
                ++index;
            }
            return number;
        }

        /// <summary>
        /// Returns the text between the first border_left and the next border_right after it, so
        /// "x&lt;a&gt;hi&lt;/a&gt;" with "&lt;a&gt;" and "&lt;/a&gt;" gives "hi". A left border
        /// found at index 0, or a missing border, yields an empty string.
        /// </summary>
        public static string GetSubString(string line, string border_left, string border_right)
        {
            string result = "";
            int left = line.IndexOf(border_left, 0);
            int right = 0;
            if (left > 0)
                right = line.IndexOf(border_right, left);
            if (left > 0 && right > 0)
                result = line.Substring(left + border_left.Length, right - left - border_left.Length);
            return result;
        }

        /// <summary>
        /// Reads filename line by line and, from the first line where both borders occur past index
        /// 0, returns the text between the last border_left and the last border_right; it returns
        /// an empty string if no line qualifies.
        /// </summary>
        public static string GetSubStringFile(
            string filename,
            string border_left,
            string border_right)
        {
            StreamReader streamReader = new StreamReader(filename);
            string result = "";

            while (!streamReader.EndOfStream)
            {
                string line = streamReader.ReadLine();
                int left = line.LastIndexOf(border_left);
                int right = line.LastIndexOf(border_right);
                if (left > 0 && right > 0)
                {
                    result = line.Substring(left + border_left.Length, right - left - border_left.Length);
                    break;
                } 
            }

            streamReader.Close();
            return result;
        }
    }
}
