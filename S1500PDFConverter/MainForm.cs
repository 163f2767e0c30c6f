/*
 * Lets the user pick a PDF, have PDFConvertLib extract its pages as image files into its temp
 * folder, preview them two at a time, mark a crop rectangle, and then pass the crop, a target size
 * and a gamma value to PDFConvertLib.effectImages. Extract_Click must run before
 * CreatePdfData_Click, which stays disabled until the extraction end callback fires. numOfPages
 * and currentPage are shared by extraction progress, page navigation, painting and creation
 * progress. leftRect is kept in form client coordinates; Paint mirrors it onto the right pane, and
 * a callback rescales it to each image's pixels.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace S1500PDFConverter
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Both delegate types wrap the form's own handlers for BeginInvoke, so library callbacks
        /// update controls on the form's UI thread whichever thread raises them.
        /// </summary>
        private delegate void MessageDelegate( String str );
        private delegate void EndDelegate();
        private int currentPage = 1;
        private int numOfPages = 0;
        /// <summary>
        /// A zero Width or Height means no crop has been chosen, and CreatePdfData_Click then uses
        /// the whole left pane.
        /// </summary>
        private Rectangle leftRect = new Rectangle();
        private Rectangle rightRect = new Rectangle();
        private Image leftBmp;
        private Image rightBmp;

        public MainForm()
        {
            InitializeComponent();
            // numOfPages is still 0 here, so no image is loaded yet.
            updateImages();
        }

        private void SetSource_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "PDFファイル(*.pdf)|*.pdf";
            ofd.Title = "変換元PDFファイルを選択してください";
            ofd.RestoreDirectory = true;
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                this.filePath.Text = ofd.FileName;
            }
        }

        private void CreatePdfMsg( String str )
        {
            // currentPage was set to 0 before the run, so the first message shows "1 / n".
            currentPage++;
            Page.Text = currentPage + " / " + numOfPages;
        }

        private void CreatePdfEndOperation()
        {
        }

        private void CreatePdfData_Click(object sender, EventArgs e)
        {
            // The Validating handlers only allow digit strings, but int.Parse still throws
            // OverflowException for values above int.MaxValue.
            int toWidth = int.Parse( TargetScreenWidth.Text );
            int toHeight = int.Parse( TargetScreenHeight.Text );
            Size size;

            // 切り取り矩形未指定ならページ全体
            if( leftRect.Width == 0 || leftRect.Height == 0 )
            {
                leftRect = new Rectangle(leftPane.Left, leftPane.Top, leftPane.Width, leftPane.Height);
            }

            // アスペクト比保持
            if( KeepAspectRatio.Checked )
            {
                float screenAspectRatio = (float)toWidth / (float)toHeight;
                float pdfAspectRatio = (float)leftRect.Width / (float)leftRect.Height;
                // With the defaults 768 and 1366 and a full 277x389 pane, the screen ratio is
                // 0.562 and the crop ratio is 0.712, so the else branch gives 768 x
                // (int)(768/0.712) = 768 x 1078.
                if( screenAspectRatio > pdfAspectRatio)
                {
                    size = new Size((int)(toHeight * pdfAspectRatio), toHeight);
                }
                else
                {
                    size = new Size(toWidth, (int)(toWidth / pdfAspectRatio));
                }
            }
            else
            {
                size = new Size(toWidth, toHeight);
            }

            // The output keeps the source file name but goes into the system temp folder.
            String fileName = System.IO.Path.GetFileName(filePath.Text);
            String outputPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fileName);

            currentPage = 0;

            // 切り取り矩形は倍率保存して送り(PDF作成側では画像サイズに合わせて調整して切り取り)
            PDFConvertLib.effectImages(
                outputPath,
                size,
                delegate( String msg )
                {
                    BeginInvoke(new MessageDelegate(CreatePdfMsg), new object[] { msg });
                },
                delegate()
                {
                    BeginInvoke(new EndDelegate(CreatePdfEndOperation));
                },
                delegate( Image img )
                {
                    // The crop is scaled from pane pixels to image pixels per image. With a
                    // 1000-pixel-wide image, ratioX is 1000/277 = 3.61, so a crop starting 50
                    // pixels right of the pane's left edge starts at image x 180.
                    float ratioX = (float)img.Width / (float)leftPane.Width;
                    float ratioY = (float)img.Height / (float)leftPane.Height;
                    return new Rectangle(
                        (int)(ratioX * (leftRect.X - leftPane.Left)),
                        (int)(ratioY * (leftRect.Y - leftPane.Top)),
                        (int)(ratioX * leftRect.Width),
                        (int)(ratioY * leftRect.Height) );
                },
                Gamma.Value / 10.0,
                numOfPages );
        }

        private void ExtractImageMsg( String str )
        {
            // Each progress message counts as one extracted page, so the total is only known once
            // the end callback runs.
            numOfPages++;
            this.Page.Text = "1 / " + numOfPages;
        }

        private void ExtractImageEndOperation()
        {
            updateImages();
            Refresh();
            CreatePdfData.Enabled = true;
        }

        private void Extract_Click(object sender, EventArgs e)
        {
            numOfPages = 0;
            currentPage = 1;
            // Extract stays disabled after this, so extraction runs only once per form instance.
            Extract.Enabled = false;
            PDFConvertLib.ExtractImagesFromPDF(
                delegate( String msg )
                {
                    BeginInvoke(new MessageDelegate(ExtractImageMsg), new object[] { msg });
                },
                delegate()
                {
                    BeginInvoke(new EndDelegate(ExtractImageEndOperation));
                },
                filePath.Text,
                PDFConvertLib.outputTempPath );
        }

        private void updateImages()
        {
            String filePath;
            // A page number beyond numOfPages keeps the previous bitmap, and MainForm_Paint skips
            // it through the same range check. Each bitmap is disposed before it is replaced so
            // the earlier file is released.
            if ( numOfPages >= currentPage)
            {
                if (leftBmp != null)
                {
                    leftBmp.Dispose();
                }
                filePath = System.IO.Path.Combine(
                            PDFConvertLib.outputTempPath, String.Format(PDFConvertLib.tempFileFormat, currentPage, 1));
                leftBmp = Bitmap.FromFile(filePath);
            }
            if ( numOfPages >= currentPage + 1 )
            {
                if (rightBmp != null)
                {
                    rightBmp.Dispose();
                }
                filePath = System.IO.Path.Combine(
                            PDFConvertLib.outputTempPath, String.Format(PDFConvertLib.tempFileFormat, currentPage + 1, 1));
                rightBmp = Bitmap.FromFile(filePath);
            }
        }

        private void previous_Click(object sender, EventArgs e)
        {
            // Pages move in pairs, so currentPage stays odd and the left pane always shows an odd
            // page.
            if (currentPage > 2)
            {
                currentPage -= 2;
            }
            Page.Text = ((currentPage + 1)).ToString() + " / " + numOfPages.ToString();
            updateImages();
            Refresh();
        }

        private void next_Click(object sender, EventArgs e)
        {
            if (currentPage < numOfPages + 2)
            {
                currentPage += 2;
            }
            Page.Text = ((currentPage + 1)).ToString() + " / " + numOfPages.ToString();
            updateImages();
            Refresh();
        }

        /// <summary>
        /// Both panes are hidden, so the form paints each bitmap stretched over the pane's bounds.
        /// </summary>
        private void MainForm_Paint(object sender, PaintEventArgs e)
        {
            // 左側
            if ( numOfPages >= currentPage && leftBmp != null )
            {
                e.Graphics.DrawImage(
                    leftBmp, new Rectangle(leftPane.Left, leftPane.Top, leftPane.Width, leftPane.Height),
                    new Rectangle(0, 0, leftBmp.Width, leftBmp.Height), GraphicsUnit.Pixel);
            }
            // 右側
            if ( numOfPages >= currentPage + 1 && rightBmp != null)
            {
                e.Graphics.DrawImage(
                    rightBmp, new Rectangle(rightPane.Left, rightPane.Top, rightPane.Width, rightPane.Height),
                    new Rectangle(0, 0, rightBmp.Width, rightBmp.Height), GraphicsUnit.Pixel);
            }

            // 切り取り矩形
            if (leftRect.X != 0)
            {
                Graphics g = e.Graphics;
                Pen myPen = new Pen(Color.Orange);
                g.DrawRectangle(myPen, leftRect);
                rightRect.X = leftRect.X + rightPane.Left - leftPane.Left;
                rightRect.Y = leftRect.Y;
                rightRect.Width = leftRect.Width;
                rightRect.Height = leftRect.Height;
                g.DrawRectangle(myPen, rightRect);
            }
        }

        private void MainForm_MouseDown(object sender, MouseEventArgs e)
        {
            // 切り取り矩形指定
            if (e.X > leftPane.Left && e.X < leftPane.Left + leftPane.Width / 2
             && e.Y > leftPane.Top && e.Y < leftPane.Top + leftPane.Height / 2)
            {
                leftRect.X = e.X;
                leftRect.Y = e.Y;
                if( leftRect.Width == 0 || leftRect.Height == 0)
                {
                    leftRect.Width = leftPane.Width - leftRect.X;
                    leftRect.Height = leftPane.Height - leftRect.Y;
                }
            }
            // A click in the lower-right quarter of the left pane sets the bottom-right corner,
            // measured from the current X and Y.
            if (e.X > leftPane.Right - leftPane.Width / 2 && e.X < leftPane.Right
             && e.Y > leftPane.Bottom - leftPane.Height / 2 && e.Y < leftPane.Bottom)
            {
                leftRect.Width = e.X - leftRect.X;
                leftRect.Height = e.Y - leftRect.Y;
            }
            // When neither zone was hit and the crop is still empty at the origin, it is anchored
            // at the pane's top-left corner.
            if (leftRect.Right == 0 && leftRect.Bottom == 0)
            {
                leftRect.X = leftPane.Left;
                leftRect.Y = leftPane.Top;
            }
            Refresh();
        }

        private bool isNumeric( String s )
        {
            // At least one ASCII digit is required, so signs, spaces and decimal points all fail.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"^[0-9]+$");
            return regex.IsMatch(s);
        }

        private void TargetScreenHeight_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!isNumeric(((TextBox)sender).Text))
            {
                // Cancelling keeps focus in the box until its text is made of digits only.
                e.Cancel = true;
            }
        }

        private void TargetScreenWidth_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!isNumeric(((TextBox)sender).Text))
            {
                e.Cancel = true;
            }
        }
    }
}
