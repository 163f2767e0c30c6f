using System.Drawing;
using System.Drawing.Imaging;
using BitEffectCS;
using Xunit;

public class FastBitmapTests
{
    [Fact]
    public void GammaTableTurnsTheBlueChannelIntoCorrectedGrey()
    {
        // Gamma 2.0 turns the first pixel's blue 64 into 127 in all three channels, and the second
        // pixel shows that full blue stays at 255.
        Assert.Equal(new[] { 127, 127, 127, 255 }, Corrected(2.0, Color.FromArgb(200, 10, 64), Color.FromArgb(0, 0, 255)));
        // At gamma 1.0 the blue value of 77 is copied unchanged into R, G and B.
        Assert.Equal(new[] { 77, 77, 77, 255 }, Corrected(1.0, Color.FromArgb(200, 10, 77), Color.FromArgb(0, 0, 255)));
        // The slider's lowest step, gamma 0.0, leaves only full blue white.
        Assert.Equal(new[] { 0, 0, 0, 255 }, Corrected(0.0, Color.FromArgb(255, 255, 254), Color.FromArgb(0, 0, 255)));
    }

    /// <summary>R, G and B of the first pixel and B of the second after the gamma change.</summary>
    private static int[] Corrected(double gamma, Color first, Color second)
    {
        FastBitmap effect = new FastBitmap();
        effect.InitGamma(gamma);
        using (Bitmap bitmap = new Bitmap(2, 1))
        {
            bitmap.SetPixel(0, 0, first);
            bitmap.SetPixel(1, 0, second);
            BitmapData data = effect.BeginAccess(bitmap);
            effect.GammaChange(data, 2, 1);
            effect.EndAccess(bitmap, data);
            Color a = bitmap.GetPixel(0, 0);
            return new[] { (int)a.R, a.G, a.B, bitmap.GetPixel(1, 0).B };
        }
    }
}
