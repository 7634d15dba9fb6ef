// Stand-in for LorlevoHTMLConverter.exe, the maker's HTML renderer, which this project does not have.
// It fetches the page at in=, waits wait= milliseconds as the renderer waits for the page and saves
// a plain white JPEG at out=; a page that can't be fetched is written to standard error, exit code 1.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Threading;

namespace LorlevoHTMLConverter
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var arg = new Dictionary<string, string>();
            foreach (string a in args)
                arg[a.Substring(0, a.IndexOf('='))] = a.Substring(a.IndexOf('=') + 1).Trim('"');
            try
            {
                new WebClient().DownloadString(arg["in"]);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            Thread.Sleep(int.Parse(arg["wait"]));
            using (var image = new Bitmap(800, 600))
            {
                using (Graphics g = Graphics.FromImage(image)) g.Clear(Color.White);
                image.Save(arg["out"], ImageFormat.Jpeg);
            }
            return 0;
        }
    }
}
