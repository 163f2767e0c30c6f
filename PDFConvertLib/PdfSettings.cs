/*
 * Holds the shared settings for the PDF image work: two folder paths under the system temp folder,
 * an optional JPEG encoder that PDFConvertLib.GetImageEncoder looks up, a one-slot encoder
 * parameter set, a shared FastBitmap and a mutable counter.
 */
using System.IO;
using System.Drawing.Imaging;
using Microsoft.FSharp.Control;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.xml;

using BitEffectCS;

namespace PdfEffects
{
	static class PdfSettings
	{
		static internal readonly string OutputFolder = Path.Combine(Path.GetTempPath(), 
			                                                        @"pdfout");
		static internal readonly string EffectedFolder = Path.Combine(Path.GetTempPath(), 
			                                                        @"pdfeffected");
	    static internal readonly Microsoft.FSharp.Core.FSharpOption<System.Drawing.Imaging.ImageCodecInfo> JpegEncoderInfo;
		static internal readonly System.Drawing.Imaging.EncoderParameters EncoderParams;
		static internal readonly BitEffectCS.FastBitmap EffectBitmap;
		static internal int ProcessedCount=0;
	
        /// <summary>
        /// Runs once, before any static member is first used: it makes the two temp directories
        /// PDFConvertLib names, then fills the read-only fields.
        /// </summary>
        static PdfSettings()
        {
	      PDFConvertLib.createDirectory(PDFConvertLib.outputTempPath);
	      PDFConvertLib.createDirectory(PDFConvertLib.effectedTempPath);
	      JpegEncoderInfo=PDFConvertLib.GetImageEncoder("JPEG");
	      EncoderParams=new System.Drawing.Imaging.EncoderParameters(1);
	      PDFConvertLib.parms.Param[0]=
			new System.Drawing.Imaging.EncoderParameter(
			   System.Drawing.Imaging.Encoder.Compression,(byte)12);
	      EffectBitmap= new BitEffectCS.FastBitmap();			
		}
	}
}
