/*
 * Gives pointer access to a bitmap locked as 24-bit pixels and applies a gamma curve through a
 * 256-entry lookup table. BeginAccess returns locked data that GetPixel, SetPixel and GammaChange
 * change in place, and EndAccess releases it. InitGamma must fill the table before GammaChange, or
 * every pixel turns black.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace BitEffectCS {

/// <summary>
/// 高速 Bitmap クラス
/// </summary>
public class FastBitmap {

  // 0 ~ 255 の値が格納される
  Color[] table = new Color[256];

  /// <summary>
  /// ガンマテーブルを初期化する
  /// </summary>
  public void InitGamma(double gamma) {
    for (int i = 0; i < 256; i++) {
      // For gamma 2.0 and i = 64, 64/255 ≈ 0.251, its square root ≈ 0.501, times 255 ≈ 127.7,
      // truncated to 127.
      int bs = (int)(255.0 * Math.Pow(i / 255.0, 1.0 / gamma));
      if (bs > 255)
        table[i] = Color.FromArgb(255, 255, 255);
      else if (bs < 0)
        table[i] = Color.FromArgb(0, 0, 0);
      else
        table[i] = Color.FromArgb(bs, bs, bs);
    }
  }
  /// <summary>
  /// ガンマ変換する(table を用いる)
  /// </summary>
  public void GammaChange(BitmapData img, int xSize, int ySize) {
    for (int y = 0; y < ySize; y++) {
      for (int x = 0; x < xSize; x++) {
        var col = GetPixel(img, x, y);
        // Only the blue byte indexes the table, and the result is written back as grey.
        SetPixel(img, x, y, table[col.B]);
      }
    }
  }

  /// <summary>
  /// Bitmap をロックする
  /// EndAccess とセットで使うこと
  /// </summary>
  /// <returns>ロックされたデータ</returns>
  public BitmapData BeginAccess(Bitmap bmp) {
    return bmp.LockBits(
      new Rectangle(0, 0, bmp.Width, bmp.Height),
      System.Drawing.Imaging.ImageLockMode.ReadWrite,
      System.Drawing.Imaging.PixelFormat.Format24bppRgb);
  }
  /// <summary>
  /// 座標の色を取得する
  /// </summary>
  /// <returns>座標の色</returns>
  public unsafe Color GetPixel(BitmapData img, int x, int y) {
    byte* ptr = (byte*)img.Scan0;
    // Rows are Stride bytes apart and pixels three bytes wide, so x = 2, y = 1, Stride = 12 gives
    // offset 18.
    int p = x * 3 + img.Stride * y;

    // Format24bppRgb stores each pixel in blue, green, red byte order.
    byte b = ptr[p];
    byte g = ptr[p + 1];
    byte r = ptr[p + 2];

    return Color.FromArgb(r, g, b);
  }
  /// <summary>
  /// 座標に色を設定する
  /// </summary>
  /// <param name="col">描画色</param>
  public unsafe void SetPixel(BitmapData img, int x, int y, Color col) {
    byte* ptr = (byte*)img.Scan0;
    int p = x * 3 + img.Stride * y;

    ptr[p] = col.B;
    ptr[p + 1] = col.G;
    ptr[p + 2] = col.R;
  }
  /// <summary>
  /// Bitmap のロックを解除する
  /// </summary>
  public void EndAccess(Bitmap bitmap, BitmapData img) {
    bitmap.UnlockBits(img);
    bitmap = null;
  }

}

}
