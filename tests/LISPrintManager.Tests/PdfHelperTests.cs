/*
 * Tests frmReport's PDF helpers on PDFs built with iTextSharp. The watermark test reads page text
 * back with pdftotext. The image test checks the size of the merged JPEG and of one page image the
 * method leaves behind.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using LISPrintManager;
using Xunit;

public class PdfHelperTests
{
    /// <summary>
    /// Writes each string on its own A4 page, starting a new page before every string but the
    /// first, and returns the temp path.
    /// </summary>
    private static string MakePdf(params string[] pages)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
        using (FileStream stream = new FileStream(path, FileMode.Create))
        {
            Document document = new Document(PageSize.A4);
            PdfWriter.GetInstance(document, stream);
            document.Open();
            for (int i = 0; i < pages.Length; i++)
            {
                if (i > 0) document.NewPage();
                document.Add(new Paragraph(pages[i]));
            }
            document.Close();
        }
        return path;
    }

    [Fact]
    public void AddWatermark_StampsTheWatermarkPageUnderEveryPage()
    {
        string original = MakePdf("first page", "second page");
        string watermark = MakePdf("WATERMARK");
        string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");

        using (frmReport report = new frmReport())
            report.AddWatermark(original, watermark, output);

        // pdftotext puts a form feed between pages, so the split gives one text per page. Each
        // page must hold both its own text and the watermark.
        string[] pages = LisApp.Run("pdftotext", "\"" + output + "\" -").Split('\f');
        Assert.Equal(2, new PdfReader(output).NumberOfPages);
        Assert.Contains("WATERMARK", pages[0]);
        Assert.Contains("first page", pages[0]);
        Assert.Contains("WATERMARK", pages[1]);
        Assert.Contains("second page", pages[1]);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(3)]
    public void ConvertPdfToJpg_WritesEachPage_AndMergesThemIntoTheOutputJpeg(int pageCount)
    {
        string pdf = MakePdf(Enumerable.Repeat("page", pageCount).ToArray());
        // Page images from earlier runs are files in the working folder whose names contain
        // File_Down\page. Deleting them means the page_N file read below comes from this run.
        foreach (string old in Directory.GetFiles("."))
            if (old.Contains("File_Down\\page")) File.Delete(old);
        string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jpg");

        using (frmReport report = new frmReport())
            report.ConvertPdfToJpg(pdf, output);

        using (Bitmap merged = new Bitmap(output))
        {
            // Pages are stacked at 500 by 700 pixels each, so 3 pages give a 500 by 2100 image.
            Assert.Equal(500, merged.Width);
            Assert.Equal(700 * pageCount, merged.Height);
        }
        // Native image code reads and writes the code's c:\File_Down paths as they are.
        using (Bitmap last = new Bitmap(@"c:\File_Down\page_" + pageCount + ".jpg"))
            Assert.True(last.Width > 2000);
    }
}
