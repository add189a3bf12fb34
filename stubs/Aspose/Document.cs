// Stand-in for Aspose.Pdf (Document, Pages, Devices.JpegDevice), a renderer that is not served
// here: it hands on to poppler-utils, pdfinfo for the page count and pdftoppm for each JPEG.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Aspose.Pdf
{
    public class Document : IDisposable
    {
        public Document(string fileName)
        {
            FileName = fileName;
            // A file that pdfinfo cannot open throws InvalidOperationException from Tool.Run here,
            // and pdfinfo output without a Pages line throws InvalidDataException, unlike Aspose,
            // which parses the file itself and reports a damaged or non-PDF file with its own
            // exception types.
            Match pages = Regex.Match(Tool.Run("pdfinfo", "\"" + FileName + "\""), @"^Pages:\s+(\d+)", RegexOptions.Multiline);
            if (!pages.Success)
                throw new InvalidDataException("Not a PDF document: " + fileName);
            Pages = new PageCollection(this, int.Parse(pages.Groups[1].Value));
        }

        public string FileName { get; }
        public PageCollection Pages { get; }

        /// <summary>Nothing stays open: each call runs poppler-utils to its end.</summary>
        public void Dispose()
        {
        }
    }

    public class PageCollection
    {
        private readonly Document document;

        internal PageCollection(Document document, int count)
        {
            this.document = document;
            Count = count;
        }

        public int Count { get; }

        /// <summary>Pages are numbered from 1.</summary>
        public Page this[int number]
        {
            get
            {
                if (number < 1 || number > Count)
                    throw new IndexOutOfRangeException("Page number out of range: " + number);
                return new Page(document, number);
            }
        }
    }

    public class Page
    {
        internal Page(Document document, int number)
        {
            Document = document;
            Number = number;
        }

        internal Document Document { get; }
        internal int Number { get; }
    }

    internal static class Tool
    {
        public static string Run(string fileName, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(fileName + " failed: " + error);
                return output;
            }
        }
    }
}

namespace Aspose.Pdf.Devices
{
    public class Resolution
    {
        public Resolution(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }
        public int Y { get; }
    }

    public class JpegDevice
    {
        private readonly Resolution resolution;
        private readonly int quality;

        public JpegDevice(Resolution resolution, int quality)
        {
            this.resolution = resolution;
            this.quality = quality;
        }

        /// <summary>Writes the page as a JPEG to outputFileName, the path as given.</summary>
        public void Process(Page page, string outputFileName)
        {
            string prefix = Path.ChangeExtension(outputFileName, null);
            Tool.Run("pdftoppm", string.Format("-jpeg -jpegopt quality={0} -rx {1} -ry {2} -f {3} -l {3} -singlefile \"{4}\" \"{5}\"",
                quality, resolution.X, resolution.Y, page.Number, page.Document.FileName, prefix));
            if (prefix + ".jpg" != outputFileName)
                File.Move(prefix + ".jpg", outputFileName);
        }
    }
}
