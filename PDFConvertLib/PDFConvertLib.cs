/*
 * Extracts the images embedded in a PDF's pages to JPEG files, and builds a new PDF from page
 * images after clipping, resizing and gamma-correcting them. Both jobs run as a background F#
 * async workflow. The workflow splits page numbers 1..N among eight round-robin workers, runs them
 * in parallel, waits for all of them, then calls the end callback. Extraction reads each page's
 * XObject resources, turns each image XObject into encoded bytes and saves them under the per-page
 * file name. The effect job reads those files from PdfSettings.OutputFolder, writes processed
 * copies to PdfSettings.EffectedFolder, and only after every worker finishes assembles them into a
 * PDF.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using BitEffectCS;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.codec;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using PdfEffects;

public static partial class PDFConvertLib
{
    /// <summary>
    /// Folder effectImage reads the page images from.
    /// </summary>
    public static string outputTempPath
    {
        get
        {
            return PdfSettings.OutputFolder;
        }
    }

    /// <summary>
    /// Folder effectImage writes processed page images to, and addOnePage reads them back from.
    /// </summary>
    public static string effectedTempPath
    {
        get
        {
            return PdfSettings.EffectedFolder;
        }
    }

    /// <summary>
    /// Per-page file name: {0} is the page number and {1} an image index, which is always 1 in this
    /// class, so page 3 maps to "Page_3_Image_1.jpeg" whatever image it came from.
    /// </summary>
    public static string tempFileFormat
    {
        get
        {
            return "Page_{0}_Image_{1}.jpeg";
        }
    }

    public static void createDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Loads the page's processed image, anchors it at the lower-left corner and scales it
    /// proportionally to fit within page width by width times aspectRatio, then moves on to the
    /// next page.
    /// </summary>
    public static void addOnePage<T>(Document document, float aspectRatio, T pageNum)
    {
        string path = Path.Combine(PDFConvertLib.effectedTempPath, string.Format(PDFConvertLib.tempFileFormat, pageNum, 1));
        iTextSharp.text.Image instance = iTextSharp.text.Image.GetInstance(path);
        instance.SetAbsolutePosition(0f, 0f);
        instance.ScaleToFit(PageSize.A4.Width, PageSize.A4.Width * aspectRatio);
        document.Add(instance);
        document.NewPage();
    }

    public static void CreatePdf(string outputPath, float aspectRatio, int numOfPage)
    {
        // Page box is A4 width and width × aspectRatio high, with zero margins, so each image
        // fills one page; aspectRatio 1.5 gives 595 × 892.5 points.
        Document document = new Document(new iTextSharp.text.Rectangle(0f, 0f, PageSize.A4.Width, PageSize.A4.Width * aspectRatio), 0f, 0f, 0f, 0f);
        // The writer must be attached before Open; FileMode.Create truncates an existing file, and
        // Close writes out the document.
        PdfWriter.GetInstance(document, new FileStream(outputPath, FileMode.Create));
        document.Open();
        // Pages count from 1 to match the file names; each numbered file must exist in the
        // effected folder or Image.GetInstance fails.
        for (int num = 1; num <= numOfPage; num++)
        {
            PDFConvertLib.addOnePage<int>(document, aspectRatio, num);
        }
        document.Close();
    }

    public static FSharpOption<ImageCodecInfo> GetImageEncoder(string imageType)
    {
        // Folds over the installed encoders, keeping the first whose FormatDescription equals the
        // upper-cased type ("jpeg" becomes "JPEG"); the result stays None when none matches.
        return ArrayModule.Fold<ImageCodecInfo, FSharpOption<ImageCodecInfo>>(new EncoderMatcher(imageType.ToUpperInvariant()), null, ImageCodecInfo.GetImageEncoders());
    }

    public static FSharpOption<ImageCodecInfo> jpegEncoder
    {
        get
        {
            return PdfSettings.JpegEncoderInfo;
        }
    }

    /// <summary>
    /// 1 bit per pixel maps to 1bpp indexed, 8 to 8bpp indexed, 16 to 16bpp ARGB1555, 48 to 48bpp
    /// RGB, and 24 or any other value to 24bpp RGB.
    /// </summary>
    public static PixelFormat getPixelFormat(int bitsPerPixel)
    {
        if (bitsPerPixel == 1)
        {
            return PixelFormat.Format1bppIndexed;
        }
        if (bitsPerPixel != 8)
        {
            if (bitsPerPixel != 16)
            {
                if (bitsPerPixel != 24)
                {
                    if (bitsPerPixel != 48)
                    {
                        return PixelFormat.Format24bppRgb;
                    }
                    return PixelFormat.Format48bppRgb;
                }
                return PixelFormat.Format24bppRgb;
            }
            return PixelFormat.Format16bppArgb1555;
        }
        return PixelFormat.Format8bppIndexed;
    }

    public static EncoderParameters parms
    {
        get
        {
            return PdfSettings.EncoderParams;
        }
    }

    /// <summary>
    /// Shared effect bitmap used by every worker; EffectAndCreatePdfWorkflow sets its gamma with
    /// InitGamma before any page is processed.
    /// </summary>
    public static FastBitmap gamma
    {
        get
        {
            return PdfSettings.EffectBitmap;
        }
    }

    /// <summary>
    /// Draws the clipper's source rectangle of the image, in pixels, scaled into a new bitmap of
    /// pageSize with bicubic interpolation, then applies the gamma change to its pixels; the caller
    /// must dispose the returned bitmap.
    /// </summary>
    public static Bitmap shrinkAndClipImage(Size pageSize, clipper clip, System.Drawing.Image image)
    {
        Bitmap bitmap = new Bitmap(pageSize.Width, pageSize.Height);
        Graphics graphics = Graphics.FromImage(bitmap);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        System.Drawing.Rectangle destRect = new System.Drawing.Rectangle(0, 0, pageSize.Width, pageSize.Height);
        System.Drawing.Rectangle srcRect = clip(image);
        graphics.DrawImage(image, destRect, srcRect, GraphicsUnit.Pixel);
        // GammaChange works on the locked pixel data, so it must sit between BeginAccess and
        // EndAccess.
        BitmapData bitmapData = PDFConvertLib.gamma.BeginAccess(bitmap);
        PDFConvertLib.gamma.GammaChange(bitmapData, pageSize.Width, pageSize.Height);
        PDFConvertLib.gamma.EndAccess(bitmap, bitmapData);
        graphics.Dispose();
        return bitmap;
    }

    /// <summary>Loads the page's image, clips, shrinks and gamma-corrects it, and saves it as JPEG in effectedPath.</summary>
    public static void effectImage(msgCallback msgcb, string effectedPath, Size pageSize, clipper clip, int pageNumber)
    {
        string fileName = string.Format(PDFConvertLib.tempFileFormat, pageNumber, 1);
        // Reads from the extraction folder and writes under the same name into effectedPath; both
        // using blocks end before the message, so the files are released by then.
        using (System.Drawing.Image image = System.Drawing.Image.FromFile(Path.Combine(PDFConvertLib.outputTempPath, fileName)))
        using (Bitmap bitmap = PDFConvertLib.shrinkAndClipImage(pageSize, clip, image))
        {
            // jpegEncoder.Value throws when no JPEG encoder was found.
            bitmap.Save(Path.Combine(effectedPath, fileName), PDFConvertLib.jpegEncoder.Value, PDFConvertLib.parms);
        }
        msgcb(fileName);
    }

    /// <summary>Runs theMethod for n, n + cntThread, ... up to max when the workflow is started.</summary>
    public static FSharpAsync<Unit> ThreadRoundRobin(FSharpFunc<int, Unit> theMethod, int max, int cntThread, int n)
    {
        // Delay defers the loop until the workflow runs; max 10, cntThread 8 and n 2 visit pages 2
        // and 10.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new RoundRobinAsync(theMethod, max, cntThread, n));
    }

    /// <summary>Effects all pages in parallel (round-robin 8 workers), then writes the PDF and signals end.</summary>
    public static FSharpAsync<Unit> EffectAndCreatePdfOperation(string outputPath, Size pageSize, msgCallback msgcb, endCallback endcb, clipper clip, double gammaPara, int numPages)
    {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new EffectAndCreatePdfWorkflow(outputPath, pageSize, msgcb, endcb, clip, gammaPara, numPages));
    }

    /// <summary>Starts EffectAndCreatePdfOperation in the background.</summary>
    public static void effectImages(string outputPath, Size size, msgCallback msgcb, endCallback endcb, clipper clip, double gamma, int numPages)
    {
        // Returns at once; completion is signalled only through endcb, after the PDF is written.
        FSharpAsync.Start(PDFConvertLib.EffectAndCreatePdfOperation(outputPath, size, msgcb, endcb, clip, gamma, numPages), null);
    }

    /// <summary>The bytes of an image XObject, as an encoded image file (JPEG as it is, other pixels, fax-encoded or under the filters PdfReader decodes, as PNG); None for other XObjects.</summary>
    public static FSharpOption<byte[]> getImage(PdfReader doc, PdfObject obj)
    {
        // The object may be an indirect reference, so it is resolved first; the cast fails if it
        // is not a dictionary.
        PdfDictionary dict = (PdfDictionary)PdfReader.GetPdfObject(obj);
        if (!PdfName.Image.Equals(PdfReader.GetPdfObject(dict.Get(PdfName.Subtype))))
        {
            return null;
        }
        // Raw, still-encoded stream bytes; under DCTDecode these are a complete JPEG file and are
        // returned unchanged.
        byte[] bytes = PdfReader.GetStreamBytesRaw((PrStream)dict);
        PdfObject filter = PdfReader.GetPdfObject(dict.Get(PdfName.Filter));
        // Of a filter array, the last filter gives the image's encoding.
        if (filter is PdfArray)
        {
            filter = PdfReader.GetPdfObject(((PdfArray)filter)[((PdfArray)filter).Size - 1]);
        }
        if (!PdfName.Dctdecode.Equals(filter))
        {
            int width = ((PdfNumber)PdfReader.GetPdfObject(dict.Get(PdfName.Width))).IntValue;
            int height = ((PdfNumber)PdfReader.GetPdfObject(dict.Get(PdfName.Height))).IntValue;
            // Any colour space but DeviceGray counts as three components, so 8-bit RGB gives 24
            // bits per pixel.
            int components = PdfName.Devicegray.Equals(PdfReader.GetPdfObject(dict.Get(PdfName.Colorspace))) ? 1 : 3;
            int bitsPerPixel = ((PdfNumber)PdfReader.GetPdfObject(dict.Get(PdfName.Bitspercomponent))).IntValue * components;
            // Rows round up to whole bytes: 100 pixels at 1 bit per pixel give (100 + 7) / 8 = 13
            // bytes.
            int rowBytes = (width * bitsPerPixel + 7) / 8;
            byte[] pixels;
            if (PdfName.Ccittfaxdecode.Equals(filter))
            {
                // Its parameters: the last of a DecodeParms array.
                PdfObject decodeParms = PdfReader.GetPdfObject(dict.Get(PdfName.Decodeparms));
                if (decodeParms is PdfArray)
                {
                    decodeParms = PdfReader.GetPdfObject(((PdfArray)decodeParms)[((PdfArray)decodeParms).Size - 1]);
                }
                // Without DecodeParms an empty dictionary stands in, so K, EncodedByteAlign and
                // BlackIs1 all read as absent.
                PdfDictionary faxParms = decodeParms as PdfDictionary ?? new PdfDictionary();
                PdfNumber k = faxParms.GetAsNumber(PdfName.K);
                PdfBoolean byteAlign = faxParms.GetAsBoolean(PdfName.Encodedbytealign);
                PdfBoolean blackIs1 = faxParms.GetAsBoolean(PdfName.Blackis1);
                // Holds the whole decoded image as packed 1-bit rows of rowBytes each.
                pixels = new byte[rowBytes * height];
                TiffFaxDecoder fax = new TiffFaxDecoder(1, width, height);
                // A negative K selects pure two-dimensional Group 4 (T.6) coding; zero or absent K
                // is one-dimensional T.4 and positive K mixed T.4.
                if (k != null && k.IntValue < 0)
                {
                    fax.DecodeT6(pixels, bytes, 0, height, 0);
                }
                else
                {
                    // T4 options: 1 for 2-D coding, 4 for rows padded to whole bytes.
                    fax.Decode2D(pixels, bytes, 0, height, (k != null && k.IntValue > 0 ? 1 : 0) | (byteAlign != null && byteAlign.BooleanValue ? 4 : 0));
                }
                // The decoder sets black pixels to 1; unless BlackIs1, black is 0 as in DeviceGray.
                if (blackIs1 == null || !blackIs1.BooleanValue)
                {
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        pixels[i] = (byte)~pixels[i];
                    }
                }
            }
            else
            {
                // Other filters: PdfReader decodes the stream, and its bytes are read as packed
                // rows of rowBytes.
                pixels = PdfReader.GetStreamBytes((PrStream)dict);
            }
            using (Bitmap bitmap = new Bitmap(width, height, PDFConvertLib.getPixelFormat(bitsPerPixel)))
            using (MemoryStream stream = new MemoryStream())
            {
                // Indexed formats get a grey ramp; 8 bits gives 256 entries with entry i = i × 255
                // / 255 = i, and 1 bit gives black and white.
                if ((bitmap.PixelFormat & PixelFormat.Indexed) != 0)
                {
                    ColorPalette palette = bitmap.Palette;
                    for (int i = 0; i < palette.Entries.Length; i++)
                    {
                        int grey = i * 255 / (palette.Entries.Length - 1);
                        palette.Entries[i] = System.Drawing.Color.FromArgb(grey, grey, grey);
                    }
                    bitmap.Palette = palette;
                }
                // Bitmap rows are padded to Stride, which can exceed rowBytes, so rows are copied
                // one at a time instead of as one block.
                BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                byte[] row = new byte[rowBytes];
                for (int y = 0; y < height; y++)
                {
                    Array.Copy(pixels, y * rowBytes, row, 0, rowBytes);
                    // PDF stores RGB while 24bpp GDI+ memory holds BGR, so the first and third
                    // byte of each pixel swap.
                    if (bitsPerPixel == 24)
                    {
                        for (int x = 0; x < rowBytes; x += 3)
                        {
                            byte red = row[x];
                            row[x] = row[x + 2];
                            row[x + 2] = red;
                        }
                    }
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, rowBytes);
                }
                bitmap.UnlockBits(data);
                // Re-encoded losslessly as PNG so that callers get a file format Image.FromStream
                // can read.
                bitmap.Save(stream, ImageFormat.Png);
                bytes = stream.ToArray();
            }
        }
        // None only for non-image XObjects; every image yields Some.
        return FSharpOption<byte[]>.Some(bytes);
    }

    /// <summary>Enumerates the images of the indirect objects in an XObject dictionary.</summary>
    public static IEnumerable<FSharpOption<byte[]>> getPdfObjects(PdfDictionary xobj, PdfReader doc)
    {
        // State 0 starts at the first key; getImage runs lazily, once per indirect entry as the
        // sequence is walked.
        return new XObjectImageSequence(xobj, doc, null, null, null, 0, null);
    }

    /// <summary>Saves the image as JPEG under the page's file name in outputPath; None saves nothing.</summary>
    public static void saveImage<T>(string outputPath, T page, FSharpOption<byte[]> img)
    {
        // A null option is None, which saveImage skips.
        if (img != null)
        {
            using (MemoryStream stream = new MemoryStream(img.Value))
            using (System.Drawing.Image image = System.Drawing.Image.FromStream(stream))
            {
                // Always re-encoded as JPEG with the shared parameters; every image of one page
                // targets the same path, so a later image replaces an earlier one.
                image.Save(Path.Combine(outputPath, string.Format(PDFConvertLib.tempFileFormat, page, 1)), PDFConvertLib.jpegEncoder.Value, PDFConvertLib.parms);
            }
        }
    }

    public static void getImages<T>(string outputPath, PdfDictionary dict, PdfReader doc, T page)
    {
        PdfDictionary resources = (PdfDictionary)PdfReader.GetPdfObject(dict.Get(PdfName.Resources));
        // A page without an XObject entry yields an empty sequence, since XObjectImageSequence
        // checks for a null dictionary.
        PdfDictionary xObject = (PdfDictionary)PdfReader.GetPdfObject(resources.Get(PdfName.Xobject));
        foreach (FSharpOption<byte[]> img in PDFConvertLib.getPdfObjects(xObject, doc))
        {
            PDFConvertLib.saveImage<T>(outputPath, page, img);
        }
    }

    public static void OnePageFrom(msgCallback msgcb, string outputPath, PdfReader pdf, int page)
    {
        PdfDictionary dict = pdf.GetPageN(page);
        PDFConvertLib.getImages<int>(outputPath, dict, pdf, page);
        // Builds the progress message from the reader formatted with %A and the page number.
        FSharpFunc<PdfReader, FSharpFunc<int, string>> formatter = PrintfModule.PrintFormatToStringThen<FSharpFunc<PdfReader, FSharpFunc<int, string>>>(
            new PrintfFormat<FSharpFunc<PdfReader, FSharpFunc<int, string>>, Unit, string, string, Tuple<PdfReader, int>>("%A %d"));
        msgcb(formatter.Invoke(pdf).Invoke(page));
    }

    /// <summary>Extracts the images of all pages of the source PDF (round-robin 8 workers).</summary>
    public static FSharpAsync<Unit> ExtractOperation(msgCallback msgcb, endCallback endcb, string sourcePdf, string outputPath)
    {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new ExtractOperationWorkflow(msgcb, endcb, sourcePdf, outputPath));
    }

    /// <summary>Starts ExtractOperation in the background.</summary>
    public static void ExtractImagesFromPDF(msgCallback msgcb, endCallback endcb, string sourcePdf, string outputPath)
    {
        FSharpAsync.Start(PDFConvertLib.ExtractOperation(msgcb, endcb, sourcePdf, outputPath), null);
    }

    /// <summary>
    /// Returns the pixel rectangle of the source image to keep; shrinkAndClipImage scales it to the
    /// page size.
    /// </summary>
    [Serializable]
    public delegate System.Drawing.Rectangle clipper(System.Drawing.Image image);

    [Serializable]
    public delegate void endCallback();

    [Serializable]
    public delegate void msgCallback(string message);

    /// <summary>
    /// Fold step for GetImageEncoder: once a match is found it is carried unchanged through the
    /// remaining codecs.
    /// </summary>
    internal sealed class EncoderMatcher : OptimizedClosures.FSharpFunc<FSharpOption<ImageCodecInfo>, ImageCodecInfo, FSharpOption<ImageCodecInfo>>
    {
        public string imageType;

        internal EncoderMatcher(string imageType)
        {
            this.imageType = imageType;
        }

        public override FSharpOption<ImageCodecInfo> Invoke(FSharpOption<ImageCodecInfo> found, ImageCodecInfo codec)
        {
            if (found == null)
            {
                if (string.Equals(codec.FormatDescription, this.imageType))
                {
                    return FSharpOption<ImageCodecInfo>.Some(codec);
                }
                return null;
            }
            return found;
        }
    }

    internal sealed class RoundRobinAsync : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        public FSharpFunc<int, Unit> theMethod;

        public int max;

        public int cntThread;

        public int n;

        internal RoundRobinAsync(FSharpFunc<int, Unit> theMethod, int max, int cntThread, int n)
        {
            this.theMethod = theMethod;
            this.max = max;
            this.cntThread = cntThread;
            this.n = n;
        }

        public override FSharpAsync<Unit> Invoke(Unit unitVar)
        {
            // RangeInt32(n, cntThread, max) is inclusive of max and empty when n exceeds max;
            // pages run one after another inside this worker.
            SeqModule.Iterate<int>(this.theMethod, Operators.OperatorIntrinsics.RangeInt32(this.n, this.cntThread, this.max));
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }
    }

    /// <summary>
    /// Per-page step of the effect job, always writing into effectedTempPath.
    /// </summary>
    internal sealed class PageEffector : FSharpFunc<int, Unit>
    {
        public Size pageSize;

        public msgCallback msgcb;

        public clipper clip;

        internal PageEffector(Size pageSize, msgCallback msgcb, clipper clip)
        {
            this.pageSize = pageSize;
            this.msgcb = msgcb;
            this.clip = clip;
        }

        public override Unit Invoke(int pageNumber)
        {
            PDFConvertLib.effectImage(this.msgcb, PDFConvertLib.effectedTempPath, this.pageSize, this.clip, pageNumber);
            return null;
        }
    }

    internal sealed class EffectAndCreatePdfWorkflow : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        public string outputPath;

        public Size pageSize;

        public msgCallback msgcb;

        public endCallback endcb;

        public clipper clip;

        public double gammaPara;

        public int numPages;

        internal EffectAndCreatePdfWorkflow(string outputPath, Size pageSize, msgCallback msgcb, endCallback endcb, clipper clip, double gammaPara, int numPages)
        {
            this.outputPath = outputPath;
            this.pageSize = pageSize;
            this.msgcb = msgcb;
            this.endcb = endcb;
            this.clip = clip;
            this.gammaPara = gammaPara;
            this.numPages = numPages;
        }

        public override FSharpAsync<Unit> Invoke(Unit unitVar)
        {
            // Must come before the workers start, as all of them read the shared gamma bitmap.
            PDFConvertLib.gamma.InitGamma(this.gammaPara);
            FSharpFunc<int, Unit> effector = new PageEffector(this.pageSize, this.msgcb, this.clip);
            List<FSharpAsync<Unit>> workers = new List<FSharpAsync<Unit>>();
            // Eight workers start at 1..8 with step 8, so with 20 pages worker 1 takes 1, 9, 17
            // and worker 8 takes 8, 16; together they cover every page exactly once.
            for (int n = 1; n <= 8; n++)
            {
                workers.Add(PDFConvertLib.ThreadRoundRobin(effector, this.numPages, 8, n));
            }
            // Blocks until every worker ends; an exception from any page propagates here, so
            // neither CreatePdf nor endcb runs.
            FSharpAsync.RunSynchronously<Unit[]>(FSharpAsync.Parallel<Unit>(workers), null, null);
            // Aspect ratio is height over width in float, so an 800 × 1131 page gives about 1.414.
            PDFConvertLib.CreatePdf(this.outputPath, (float)this.pageSize.Height / (float)this.pageSize.Width, this.numPages);
            this.endcb();
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }
    }

    /// <summary>
    /// Lazy sequence over an XObject dictionary; State 0 is unstarted, 2 iterating, 3 just produced
    /// an element, 4 finished.
    /// </summary>
    internal sealed class XObjectImageSequence : GeneratedSequenceBase<FSharpOption<byte[]>>
    {
        public PdfDictionary xobj;

        public PdfReader doc;

        public PdfName key;

        public PdfObject theObj;

        public IEnumerator<PdfName> keyEnumerator;

        public int State;

        public FSharpOption<byte[]> current;

        public XObjectImageSequence(PdfDictionary xobj, PdfReader doc, PdfName key, PdfObject theObj, IEnumerator<PdfName> keyEnumerator, int state, FSharpOption<byte[]> current)
        {
            this.xobj = xobj;
            this.doc = doc;
            this.key = key;
            this.theObj = theObj;
            this.keyEnumerator = keyEnumerator;
            this.State = state;
            this.current = current;
        }

        /// <summary>
        /// Returns 1 with current holding the element produced, or 0 once the sequence has ended.
        /// </summary>
        public override int GenerateNext(ref IEnumerable<FSharpOption<byte[]>> next)
        {
            switch (this.State)
            {
                case 4:
                    this.current = null;
                    return 0;
                // Resuming after a produced element: clear the previous entry and continue with
                // the next key.
                case 3:
                    this.theObj = null;
                    this.key = null;
                    break;
                case 2:
                    return this.Finish();
                default:
                    // A null dictionary ends the sequence with no elements.
                    if (this.xobj == null)
                    {
                        this.State = 4;
                        this.current = null;
                        return 0;
                    }
                    this.keyEnumerator = this.xobj.Keys.GetEnumerator();
                    this.State = 2;
                    break;
            }
            while (this.keyEnumerator.MoveNext())
            {
                this.key = this.keyEnumerator.Current;
                this.theObj = this.xobj.Get(this.key);
                // Only indirect entries are passed to getImage; direct entries are skipped.
                if (this.theObj.IsIndirect())
                {
                    this.State = 3;
                    this.current = PDFConvertLib.getImage(this.doc, this.theObj);
                    return 1;
                }
                this.theObj = null;
                this.key = null;
            }
            return this.Finish();
        }

        /// <summary>
        /// Ends the sequence and disposes the key enumerator, so later calls return 0 at once.
        /// </summary>
        private int Finish()
        {
            this.State = 4;
            if (this.keyEnumerator != null)
            {
                this.keyEnumerator.Dispose();
            }
            this.keyEnumerator = null;
            this.current = null;
            return 0;
        }

        /// <summary>
        /// Disposes the key enumerator only when stopped mid-iteration; in every case the sequence
        /// is left finished.
        /// </summary>
        public override void Close()
        {
            if (this.State == 2 || this.State == 3)
            {
                this.State = 4;
                if (this.keyEnumerator != null)
                {
                    this.keyEnumerator.Dispose();
                }
            }
            this.State = 4;
            this.current = null;
        }

        /// <summary>
        /// True while a key enumerator is open and needs Close.
        /// </summary>
        public override bool CheckClose
        {
            get
            {
                return this.State == 2 || this.State == 3;
            }
        }

        public override FSharpOption<byte[]> LastGenerated
        {
            get
            {
                return this.current;
            }
        }

        /// <summary>
        /// Each new enumeration starts again from State 0 on the same dictionary and reader.
        /// </summary>
        public override IEnumerator<FSharpOption<byte[]>> GetFreshEnumerator()
        {
            return new XObjectImageSequence(this.xobj, this.doc, null, null, null, 0, null);
        }
    }

    /// <summary>
    /// Per-page step of extraction; all eight workers share one PdfReader instance.
    /// </summary>
    internal sealed class OnePageExtractor : FSharpFunc<int, Unit>
    {
        public msgCallback msgcb;

        public string outputPath;

        public PdfReader pdf;

        internal OnePageExtractor(msgCallback msgcb, string outputPath, PdfReader pdf)
        {
            this.msgcb = msgcb;
            this.outputPath = outputPath;
            this.pdf = pdf;
        }

        public override Unit Invoke(int page)
        {
            PDFConvertLib.OnePageFrom(this.msgcb, this.outputPath, this.pdf, page);
            return null;
        }
    }

    internal sealed class ExtractOperationWorkflow : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        public msgCallback msgcb;

        public endCallback endcb;

        public string sourcePdf;

        public string outputPath;

        internal ExtractOperationWorkflow(msgCallback msgcb, endCallback endcb, string sourcePdf, string outputPath)
        {
            this.msgcb = msgcb;
            this.endcb = endcb;
            this.sourcePdf = sourcePdf;
            this.outputPath = outputPath;
        }

        public override FSharpAsync<Unit> Invoke(Unit unitVar)
        {
            // Creates the target folder first so that saveImage can write into it.
            PDFConvertLib.createDirectory(this.outputPath);
            PdfReader pdf = new PdfReader(this.sourcePdf);
            FSharpFunc<int, Unit> extractor = new OnePageExtractor(this.msgcb, this.outputPath, pdf);
            // Pages number 1..NumberOfPages, matching what the round-robin ranges produce.
            int numPages = pdf.NumberOfPages;
            List<FSharpAsync<Unit>> workers = new List<FSharpAsync<Unit>>();
            for (int n = 1; n <= 8; n++)
            {
                workers.Add(PDFConvertLib.ThreadRoundRobin(extractor, numPages, 8, n));
            }
            // Waits for every page; if any worker throws, endcb is not called.
            FSharpAsync.RunSynchronously<Unit[]>(FSharpAsync.Parallel<Unit>(workers), null, null);
            this.endcb();
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }
    }
}
