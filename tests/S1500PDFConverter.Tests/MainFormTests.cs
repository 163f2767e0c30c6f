/*
 * Drives MainForm the way a user would. Each test builds its own PDFs with iTextSharp, from JPEG,
 * raw or fax pages, and finds controls by name to set them. It then clicks buttons and checks the
 * images the program writes to PDFConvertLib's temp folders, or paints the form into a bitmap and
 * reads the pixels. Work that ends after a click is awaited in WaitUntil, which pumps the message
 * loop until a condition holds. The constructor and Dispose give each test a fresh form and
 * folder, and parallel runs are off because the tests share those temp folders and the list of
 * open forms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using iTextSharp.text.pdf;
using S1500PDFConverter;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The jobs of the program, run through MainForm as its user runs them, on PDFs the tests make.</summary>
public class MainFormTests : IDisposable
{
    /// <summary>
    /// Dispose deletes this folder with everything in it, so a PDF made here lasts for one test
    /// only.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "S1500PDFConverterTests");
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets its own form.
    /// </summary>
    private readonly MainForm form = new MainForm();

    public MainFormTests()
    {
        Directory.CreateDirectory(folder);
        // Shown so the form has a window and lays out its controls, which the clicks, validation
        // and painting below rely on.
        form.Show();
    }

    public void Dispose()
    {
        form.Dispose();
        // Recursive delete; a file still open in the folder would make it throw.
        Directory.Delete(folder, true);
    }

    [Fact]
    public void StartOpensTheMainWindow()
    {
        // Runs the program's own entry point on a second thread, so its message loop does not
        // block the test.
        Thread program = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null));
        // Windows Forms needs an STA thread to show forms.
        program.SetApartmentState(ApartmentState.STA);
        program.Start();
        Form main = null;
        // Waits for a visible form other than the test's own; the assignment inside the lambda
        // keeps that form for the checks below.
        WaitUntil(() => (main = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible)) != null);
        Assert.Equal("S1500 PDFConverter", main.Text);
        // Close has to run on the thread that owns the window. Closing the main form ends the
        // program's loop, and Join allows its thread ten seconds to finish.
        main.Invoke(new Action(main.Close));
        Assert.True(program.Join(10000));
    }

    [Fact]
    public void SourceChosenInTheDialogGoesIntoThePathBox()
    {
        string pdf = MakePdf("chosen.pdf", JpegPage(Color.Red));
        // PerformClick does not return while the modal dialog from SetSource is open, so a timer
        // on the same message loop answers the dialog.
        System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += delegate
        {
            // The dialog is any visible open form besides the main one; ticks before it shows do
            // nothing.
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
            if (dialog != null)
            {
                answer.Stop();
                // Types the path into the dialog's first combo box with empty text, then presses
                // Open.
                AllControls(dialog).OfType<ComboBox>().First(c => c.Text == "").Text = pdf;
                AllControls(dialog).OfType<Button>().First(b => b.Text == "Open").PerformClick();
            }
        };
        answer.Start();
        ((Button)Find("SetSource")).PerformClick();
        // Reached only after the dialog has closed and PerformClick has returned.
        answer.Dispose();
        Assert.Equal(pdf, Find("filePath").Text);
    }

    [Fact]
    public void TakingAPdfApartSavesEveryPageAndShowsTheFirstTwo()
    {
        ExtractThreePages();

        Assert.Equal("1 / 3", Find("Page").Text);
        foreach (int page in new[] { 1, 2, 3 })
        {
            // The program saves each page's image as Page_<n>_Image_1.jpeg in its output folder,
            // at the 200 by 300 size JpegPage draws.
            using (Image saved = Image.FromFile(Path.Combine(PDFConvertLib.outputTempPath, "Page_" + page + "_Image_1.jpeg")))
            {
                Assert.Equal(new Size(200, 300), saved.Size);
            }
        }
        // Pages 1 and 2 are shown side by side: red around page 1 on the left, lime around page 2
        // on the right.
        AssertShown(Color.Red, Color.Lime);
    }

    [Fact]
    public void PagingShowsTheLastPageAndComesBack()
    {
        ExtractThreePages();

        ((Button)Find("next")).PerformClick();
        // Page 3 is shown alone, so the right pane paints nothing and its pixel stays fully
        // transparent.
        AssertShown(Color.Yellow, Color.FromArgb(0, 0, 0, 0));
        ((Button)Find("previous")).PerformClick();
        AssertShown(Color.Red, Color.Lime);
    }

    [Fact]
    public void ClicksInTheLeftPageMarkTheCropOnBothPages()
    {
        ExtractThreePages();
        Control left = Find("leftPane");
        Control right = Find("rightPane");

        MarkCrop();

        // The crop is read by reflection from the form's private leftRect field.
        Rectangle crop = (Rectangle)typeof(MainForm).GetField("leftRect", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        // It spans the two MarkCrop clicks, a fifth in from each edge of the pane; for example, a
        // pane 500 wide at left 10 gives a left edge of 110 and a right edge of 410.
        Assert.Equal(Rectangle.FromLTRB(left.Left + left.Width / 5, left.Top + left.Height / 5, left.Left + left.Width * 4 / 5, left.Top + left.Height * 4 / 5), crop);
        using (Bitmap shown = Paint())
        {
            AssertColor(Color.Orange, shown.GetPixel(crop.Left, crop.Top + crop.Height / 2));
            // Moved by the distance between the two pane origins, the same edge of the mark must
            // appear on the right page.
            AssertColor(Color.Orange, shown.GetPixel(crop.Left + right.Left - left.Left, crop.Top + crop.Height / 2));
            // Checks the lower-right corner of the mark on the right page.
            AssertColor(Color.Orange, shown.GetPixel(crop.Right + right.Left - left.Left, crop.Bottom - 1));
        }
    }

    [Fact]
    public void TargetSizeBoxesTakeDigitsOnly()
    {
        foreach (string box in new[] { "TargetScreenWidth", "TargetScreenHeight" })
        {
            Find(box).Text = "12a";
            Assert.False(form.ValidateChildren());
            Find(box).Text = "120";
            // Each box is set back to digits before the next one is tried, so only one box is
            // invalid at a time.
            Assert.True(form.ValidateChildren());
        }
    }

    [Fact]
    public void MakingThePdfCropsScalesAndGammaCorrectsEveryPage()
    {
        string source = MakePdf("made.pdf", JpegPage(Color.Red), JpegPage(Color.Lime), JpegPage(Color.Yellow));
        Extract(source);
        MarkCrop();
        ((CheckBox)Find("KeepAspectRatio")).Checked = false;
        Find("TargetScreenWidth").Text = "120";
        Find("TargetScreenHeight").Text = "160";
        ((TrackBar)Find("Gamma")).Value = 20;

        string made = MakePdf(source);

        Assert.Equal("3 / 3", Find("Page").Text);
        // One output page for each source page.
        Assert.Equal(3, new PdfReader(made).NumberOfPages);
        foreach (int page in new[] { 1, 2, 3 })
        {
            // Images that are cropped, scaled and gamma-corrected go to the effected folder under
            // the same names as the extracted ones.
            using (Bitmap effected = new Bitmap(Path.Combine(PDFConvertLib.effectedTempPath, "Page_" + page + "_Image_1.jpeg")))
            {
                Assert.Equal(new Size(120, 160), effected.Size);
                // Only the dark blue inside of the crop is left, in grey: 64 in the blue channel is 127 after gamma 2.0.
                foreach (Point inside in new[] { new Point(6, 8), new Point(113, 151), new Point(60, 80) })
                {
                    // The blue box covers a fifth to four fifths of the page (40 to 160 of 200
                    // wide, 60 to 240 of 300 high), just as the crop covers the pane. So points
                    // near both corners and at the centre must all be the corrected box colour.
                    AssertColor(Color.FromArgb(127, 127, 127), effected.GetPixel(inside.X, inside.Y));
                }
            }
        }
    }

    [Fact]
    public void KeepingTheAspectRatioFitsTheCropInsideTheTargetSize()
    {
        string source = MakePdf("aspect.pdf", JpegPage(Color.Red));
        Extract(source);
        Control pane = Find("leftPane");

        // With no crop marked, the whole page is taken.
        Find("TargetScreenWidth").Text = "120";
        Find("TargetScreenHeight").Text = "400";
        MakePdf(source);
        using (Image effected = Image.FromFile(Path.Combine(PDFConvertLib.effectedTempPath, "Page_1_Image_1.jpeg")))
        {
            // A 120 by 400 target is limited by its width, so the height is 120 times the pane's
            // height over its width; for example, a 400 by 600 pane gives 180.
            Assert.Equal(new Size(120, 120 * pane.Height / pane.Width), effected.Size);
        }

        MarkCrop();
        // The crop's ratio, three fifths of the pane each way, worked out with the same integer
        // division; a 400 by 600 pane gives 240/360, about 0.667.
        double crop = (double)(pane.Width * 3 / 5) / (pane.Height * 3 / 5);
        // A tall target and then a wide one, so the fit is limited once by width and once by
        // height.
        foreach (Size target in new[] { new Size(120, 400), new Size(400, 90) })
        {
            Find("TargetScreenWidth").Text = target.Width.ToString();
            Find("TargetScreenHeight").Text = target.Height.ToString();
            MakePdf(source);
            using (Image effected = Image.FromFile(Path.Combine(PDFConvertLib.effectedTempPath, "Page_1_Image_1.jpeg")))
            {
                // One side must equal the target and the other must fall short of it, so the crop
                // is fitted inside the target and not stretched.
                Assert.True(effected.Width == target.Width && effected.Height < target.Height
                         || effected.Height == target.Height && effected.Width < target.Width, effected.Size.ToString());
                // Within 3% of the crop's ratio, which leaves room for rounding to whole pixels.
                Assert.InRange((double)effected.Width / effected.Height, crop * 0.97, crop * 1.03);
            }
        }
    }

    [Fact]
    public void UnfilteredFlateAndFaxPagesAreSavedWithTheirPixels()
    {
        // 30 pixels wide: the rows are not a multiple of 4 bytes, so a Bitmap row is padded and its stride differs.
        byte[] grey = new byte[30 * 40];
        byte[] rgb = new byte[30 * 40 * 3];
        // One bit per pixel with rows rounded up to 4 bytes: the 30 bits of a row take 4 bytes.
        byte[] blackLeft = new byte[4 * 40];
        for (int i = 0; i < 30 * 40; i++)
        {
            // Columns 0 to 14 form the left half.
            bool leftHalf = i % 30 < 15;
            grey[i] = (byte)(leftHalf ? 40 : 200);
            rgb[i * 3] = (byte)(leftHalf ? 220 : 30);
            rgb[i * 3 + 1] = 90;
            rgb[i * 3 + 2] = (byte)(leftHalf ? 30 : 220);
            // Sets the bit of each left-half pixel, most significant first; pixel 9 of row 2 (i =
            // 69) goes to byte 2*4 + 9/8 = 9 with mask 0x80 >> 1 = 0x40.
            blackLeft[i / 30 * 4 + i % 30 / 8] |= (byte)(leftHalf ? 0x80 >> i % 30 % 8 : 0);
        }
        // CCITT group 4 data for the third page.
        byte[] fax = iTextSharp.text.pdf.codec.Ccittg4Encoder.Compress(blackLeft, 30, 40);
        // Raw 8-bit grey, raw 8-bit RGB and the fax data, one image per page.
        string plain = MakePdf("pixels-plain.pdf", iTextSharp.text.Image.GetInstance(30, 40, 1, 8, grey), iTextSharp.text.Image.GetInstance(30, 40, 3, 8, rgb),
                               iTextSharp.text.Image.GetInstance(30, 40, false, iTextSharp.text.Element.CCITTG4, 0, fax));
        // Page 1 unfiltered; the others as ImageMagick writes them: filter and parameters in arrays, the colour space as an indirect object.
        string pdf = Path.Combine(folder, "pixels.pdf");
        // The PDF is rewritten through a stamper so its image streams can be changed in place.
        PdfReader reader = new PdfReader(plain);
        using (FileStream output = new FileStream(pdf, FileMode.Create))
        {
            PdfStamper stamper = new PdfStamper(reader, output);
            foreach (int page in new[] { 1, 2, 3 })
            {
                // The page's first XObject is the image added above, its only one.
                PdfDictionary resources = reader.GetPageN(page).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject);
                PrStream image = (PrStream)PdfReader.GetPdfObject(resources.Get(resources.Keys.First()));
                if (page == 1)
                {
                    // Puts back the stream's decoded bytes without compressing them, so page 1 has
                    // no filter.
                    image.SetData(PdfReader.GetStreamBytes(image), false);
                }
                else
                {
                    image.Put(PdfName.Filter, new PdfArray(image.Get(PdfName.Filter)));
                    // A missing parameter entry becomes a PDF null, so the filter array and the
                    // parameter array keep the same length.
                    image.Put(PdfName.Decodeparms, new PdfArray(image.Get(PdfName.Decodeparms) ?? PdfNull.Pdfnull));
                }
                // On every page the colour space moves into an object of its own and is referenced
                // from the image.
                image.Put(PdfName.Colorspace, stamper.Writer.AddToBody(image.Get(PdfName.Colorspace)).IndirectReference);
            }
            stamper.Close();
        }

        Extract(pdf);

        using (Bitmap page1 = new Bitmap(Path.Combine(PDFConvertLib.outputTempPath, "Page_1_Image_1.jpeg")))
        using (Bitmap page2 = new Bitmap(Path.Combine(PDFConvertLib.outputTempPath, "Page_2_Image_1.jpeg")))
        using (Bitmap page3 = new Bitmap(Path.Combine(PDFConvertLib.outputTempPath, "Page_3_Image_1.jpeg")))
        {
            // Row 37 is near the bottom, where any per-row offset would have added up; columns 3
            // and 26 lie well inside each half.
            foreach (int y in new[] { 2, 37 })
            {
                AssertColor(Color.FromArgb(40, 40, 40), page1.GetPixel(3, y));
                AssertColor(Color.FromArgb(200, 200, 200), page1.GetPixel(26, y));
                AssertColor(Color.FromArgb(220, 90, 30), page2.GetPixel(3, y));
                AssertColor(Color.FromArgb(30, 90, 220), page2.GetPixel(26, y));
                AssertColor(Color.Black, page3.GetPixel(3, y));
                AssertColor(Color.White, page3.GetPixel(26, y));
            }
        }
    }

    /// <summary>
    /// Draws a 200 by 300 page in the given colour with a dark blue (0,0,64) box from (40,60) to
    /// (160,240), and wraps its JPEG bytes as an iTextSharp image.
    /// </summary>
    private static iTextSharp.text.Image JpegPage(Color outside)
    {
        using (Bitmap bitmap = new Bitmap(200, 300))
        using (Graphics graphics = Graphics.FromImage(bitmap))
        using (MemoryStream jpeg = new MemoryStream())
        {
            graphics.Clear(outside);
            using (SolidBrush darkBlue = new SolidBrush(Color.FromArgb(0, 0, 64)))
            {
                graphics.FillRectangle(darkBlue, 40, 60, 120, 180);
            }
            bitmap.Save(jpeg, ImageFormat.Jpeg);
            // ToArray copies the bytes, so the image stays valid after the stream is disposed.
            return iTextSharp.text.Image.GetInstance(jpeg.ToArray());
        }
    }

    private string MakePdf(string name, params iTextSharp.text.Image[] pages)
    {
        string path = Path.Combine(folder, name);
        iTextSharp.text.Document document = new iTextSharp.text.Document();
        // The writer closes this file stream when the document is closed.
        PdfWriter.GetInstance(document, new FileStream(path, FileMode.Create));
        document.Open();
        foreach (iTextSharp.text.Image page in pages)
        {
            document.Add(page);
            document.NewPage();
        }
        document.Close();
        return path;
    }

    /// <summary>Clicks PDF作成 and waits until the PDF, named as the source, is written in the temp folder.</summary>
    private string MakePdf(string source)
    {
        // The program writes its PDF to the temp folder under the source's file name. The old file
        // is deleted first, so the wait below cannot find a leftover one.
        string made = Path.Combine(Path.GetTempPath(), Path.GetFileName(source));
        File.Delete(made);
        ((Button)Find("CreatePdfData")).PerformClick();
        // A PDF file ends with %%EOF, so seeing it shows the writing has finished and not just
        // begun.
        WaitUntil(() => File.Exists(made) && File.ReadAllText(made).TrimEnd().EndsWith("%%EOF"));
        return made;
    }

    private void ExtractThreePages()
    {
        Extract(MakePdf("three.pdf", JpegPage(Color.Red), JpegPage(Color.Lime), JpegPage(Color.Yellow)));
    }

    private void Extract(string pdf)
    {
        Find("filePath").Text = pdf;
        ((Button)Find("Extract")).PerformClick();
        // Extraction counts as finished once the CreatePdfData button is enabled.
        WaitUntil(() => Find("CreatePdfData").Enabled);
    }

    /// <summary>A click in the upper-left quarter of the left page, then one in its lower-right quarter.</summary>
    private void MarkCrop()
    {
        Control pane = Find("leftPane");
        // OnMouseDown is protected, so it is called by reflection with points in form coordinates,
        // the pane's offset included.
        MethodInfo mouseDown = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
        mouseDown.Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, pane.Left + pane.Width / 5, pane.Top + pane.Height / 5, 0) });
        mouseDown.Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, pane.Left + pane.Width * 4 / 5, pane.Top + pane.Height * 4 / 5, 0) });
    }

    /// <summary>What the form paints, into a bitmap of its client area.</summary>
    private Bitmap Paint()
    {
        // Sized to the client area, the same coordinates the pane positions use.
        Bitmap shown = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
        using (Graphics graphics = Graphics.FromImage(shown))
        {
            // Calling OnPaint directly draws into this bitmap and not onto the screen; pixels it
            // does not touch stay transparent.
            typeof(Control).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { new PaintEventArgs(graphics, form.ClientRectangle) });
        }
        return shown;
    }

    /// <summary>Checks the colour painted a tenth into each pane, where each page has its own; nothing painted is transparent.</summary>
    private void AssertShown(Color left, Color right)
    {
        using (Bitmap shown = Paint())
        {
            AssertColor(left, PaneCorner(shown, Find("leftPane")));
            AssertColor(right, PaneCorner(shown, Find("rightPane")));
        }
    }

    private static Color PaneCorner(Bitmap shown, Control pane)
    {
        // A tenth in from the pane's top-left corner, where a JpegPage page shows its outer
        // colour, outside the blue box that starts a fifth in.
        return shown.GetPixel(pane.Left + pane.Width / 10, pane.Top + pane.Height / 10);
    }

    private Control Find(string name)
    {
        // Only the form's direct children are searched by name.
        return form.Controls[name];
    }

    private static IEnumerable<Control> AllControls(Control parent)
    {
        // Each control comes first, then all of its descendants, depth first.
        return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));
    }

    private static void AssertColor(Color expected, Color actual)
    {
        // Each channel, alpha included, may differ by up to 23, which leaves room for JPEG loss.
        Assert.True(Math.Abs(expected.A - actual.A) < 24 && Math.Abs(expected.R - actual.R) < 24 && Math.Abs(expected.G - actual.G) < 24 && Math.Abs(expected.B - actual.B) < 24,
                    expected + " expected, " + actual + " found");
    }

    private static void WaitUntil(Func<bool> done)
    {
        Stopwatch waited = Stopwatch.StartNew();
        while (!done())
        {
            // Fails after 60 seconds so the test does not hang.
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(60), "timed out");
            // Lets the form handle its messages while the test waits on the form's thread.
            Application.DoEvents();
            Thread.Sleep(20);
        }
        // One more pass after the condition holds, so messages posted along with it are handled
        // before the asserts.
        Application.DoEvents();
    }
}
