/*
 * Turns a character into a 24 by 24 dot pattern for a printer. The character is drawn onto a
 * transparent bitmap, each pixel is thresholded to 1 or 0, the dots are written out as a string of
 * bits, and GetBytes packs 576 bits into 72 bytes. The plain variant emits the bits row by row;
 * the IBM9068 variants transpose the grid first, so each 3-byte group holds one pixel column with
 * the top pixel in the highest bit. Windows4bytesUnicodePatternIBM9068 picks its font path
 * depending on whether AWDB_NMing02 is installed. GetBig5Bytes encodes text in code page 950 and
 * returns null when it rejects the first byte.
 */
using log4net;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Text;

namespace TorleRio
{
    class FontService
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(FontService));
        /// <summary>
        /// True for a UTF-16 high surrogate, the first char of a pair that stores a character
        /// beyond U+FFFF; for example, U+20000 is stored as 0xD840 0xDC00, so its first char
        /// returns true.
        /// </summary>
        public static bool gsIs4Unicode(char c)
        {
            if (c >= 0xD800 && c <= 0xDBFF)
                return true;
            return false;
        }

        /// <summary>
        /// Applies the same range test as gsIs4Unicode.
        /// </summary>
        private static bool gsIsBig5Unicode(char c)
        {
            if (c >= 0xD800 && c <= 0xDBFF)
                return true;
            return false;
        }

        //This function convert Black to ON,White to OFF
        private static string MakeBitmapToString(Bitmap bmp)
        {
            int i, j;
            // Rows are indexed by y and columns by x, so iaBuff[i][j] is the pixel at x=j, y=i.
            int[][] iaBuff = MatrixCreate(24, 24);

            //Dump the 24*24 dot buffer
            for (i = 0; i < 24; i++)
            {
                for (j = 0; j < 24; j++)
                {
                    Color c = bmp.GetPixel(j, i);
                    // Only fully opaque pixels count as a dot; anti-aliased edges and the
                    // transparent background stay off.
                    if (c.R == 1 || c.G == 1 || c.B == 1 || c.A == (255))
                    {
                        iaBuff[i][j] = 1;
                    }
                    else
                    {
                        iaBuff[i][j] = 0;
                    }
                }
            }

            //Serialize to bit string format
            string outBuf = "";
            // Row-major output: 24 rows of 3 bytes each, leftmost pixel first, 576 bits in all.
            for (i = 0; i < 24; i++)
            {
                for (j = 0; j < 3; j++)
                    for (int k = 0; k < 8; k++)
                    outBuf += iaBuff[i][j * 8 + k] == 1 ? "1" : "0";
            }

            return outBuf;
        }

        public static byte[] Windows4bytesUnicodePattern(string inBuf)
        {
            //Make 24*24 dpi image
            using Bitmap imgOut = new Bitmap(24, 24, PixelFormat.Format32bppPArgb);
            // The new bitmap is fully transparent, so only pixels touched by the black glyph get a
            // non-zero alpha.
            RectangleF dRect = new RectangleF(0, 0, imgOut.Width, imgOut.Height);
            using Graphics g = Graphics.FromImage(imgOut);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

            using Font font = new Font("Tahoma", 18);
            using StringFormat centerFormat = new StringFormat();
            centerFormat.Alignment = StringAlignment.Center;
            centerFormat.LineAlignment = StringAlignment.Center;

            g.DrawString(inBuf, font, System.Drawing.Brushes.Black, dRect, centerFormat);
            g.Flush();

            // The 576 bits pack into 72 bytes.
            return GetBytes(MakeBitmapToString(imgOut));
        }

        // create a 2D matrix with zero values
        private static int[][] MatrixCreate(int rows, int cols)
        {
            int[][] result = new int[rows][];
            for (int i = 0; i < rows; ++i)
            {
                result[i] = new int[cols];
            }
            return result;
        }

        // create a 2D matrix and copy the values from original one, transposed
        private static int[][] MatrixTranspose(int[][] matrix)
        {
            // Assumes a square matrix, because the row count is also used as the column count.
            int size = matrix.Length;
            int[][] result = MatrixCreate(size, size);
            for (int i = 0; i < size; ++i)
            {
                for (int j = 0; j < size; ++j)
                {
                    result[i][j] = matrix[j][i];
                }
            }
            return result;
        }
        // each row is followed by an empty row, so the row count doubles
        private static int[][] MatrixWiden(int[][] matrix)
        {
            int size = matrix.Length;
            // Odd rows stay zero from MatrixCreate, so a 24x24 input gives 48 rows of 24.
            int[][] result = MatrixCreate(size * 2, size);
            for (int i = 0; i < size; ++i)
            {
                for (int j = 0; j < size; ++j)
                {
                    result[i * 2][j] = matrix[i][j];
                }
            }
            return result;
        }

        //This function convert Black to ON,White to OFF for IBM9068
        private static string MakeBitmapIBMToString(string inBuf, Bitmap bmp)
        {
            int i, j;
            int[][] iaBuff = MatrixCreate(24, 24);

            //Dump the 24*24 dot buffer
            for (i = 0; i < 24; i++)
            {
                for (j = 0; j < 24; j++)
                {
                    Color c = bmp.GetPixel(j, i);
                    // A looser threshold than the plain variant: any pixel with alpha above 32 of
                    // 255 counts as a dot, so thin anti-aliased strokes survive.
                    if (c.R == 1 || c.G == 1 || c.B == 1 || c.A > (32))
                    {
                        iaBuff[i][j] = 1;
                    }
                    else
                    {
                        iaBuff[i][j] = 0;
                    }
                }
            }

            //Serialize to bit string format
            string outBuf = "";
            // After the transpose, row i holds pixel column x=i from top to bottom, so each 3-byte
            // group is one vertical column with the top pixel in bit 7 of the first byte.
            int[][] iaMatrix = MatrixTranspose(iaBuff);

            for (i = 0; i < 24; i++)
            {
                for (j = 0; j < 3; j++)
                    for (int k = 0; k < 8; k++)
                        outBuf += iaMatrix[i][j * 8 + k] == 1 ? "1" : "0";
            }

            return outBuf;
        }

        public static byte[] Windows4bytesUnicodePatternIBM9068InAWDB_NMing0F(string inBuf)
        {
            //Make 24*24 dpi image
            using Bitmap imgOut = new Bitmap(24, 24 + 6, PixelFormat.Format32bppPArgb);
            RectangleF dRect = new RectangleF(0, 0, imgOut.Width, imgOut.Height);
            using Graphics g = Graphics.FromImage(imgOut);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

            using StringFormat centerFormat = new StringFormat();
            centerFormat.Alignment = StringAlignment.Center;
            centerFormat.LineAlignment = StringAlignment.Center;

            //Big5 fonts
            using Font font1 = new Font("新細明體-ExtB", 20, System.Drawing.FontStyle.Regular);
            using Font font2 = new Font("AWDB_NMing02", 20, System.Drawing.FontStyle.Regular);

            // inBuf must not be empty. Text starting with a high surrogate, meaning a character
            // beyond U+FFFF, is drawn in AWDB_NMing02, and anything else in the ExtB font.
            if (gsIs4Unicode(inBuf[0]))  //0xd800~0xdbff
                g.DrawString(inBuf, font2, System.Drawing.Brushes.Black, dRect, centerFormat);
            else
                g.DrawString(inBuf, font1, System.Drawing.Brushes.Black, dRect, centerFormat);
            g.Flush();

            return GetBytes(MakeBitmapIBMToString(inBuf, imgOut));
        }


        public static byte[] Windows4bytesUnicodePatternIBM9068(string inBuf)
        {
            // The font path is taken only when AWDB_NMing02 is installed and the text is longer
            // than one char, as a surrogate pair is. A single BMP char, or any text when the font
            // is absent, is drawn in Tahoma 18 on a 24x24 bitmap. The installed-font check runs on
            // every call.
            if (checkIfMelsalioFontInstalled() && inBuf.Length > 1)
            {
                return Windows4bytesUnicodePatternIBM9068InAWDB_NMing0F(inBuf);
            }
            //Make 24*24 dpi image
            using Bitmap imgOut = new Bitmap(24, 24, PixelFormat.Format32bppPArgb);
            RectangleF dRect = new RectangleF(0, 0, imgOut.Width, imgOut.Height);
            using Graphics g = Graphics.FromImage(imgOut);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

            using StringFormat centerFormat = new StringFormat();
            centerFormat.Alignment = StringAlignment.Center;
            centerFormat.LineAlignment = StringAlignment.Center;

            using Font font = new Font("Tahoma", 18, System.Drawing.FontStyle.Regular);

            g.DrawString(inBuf, font, System.Drawing.Brushes.Black, dRect, centerFormat);
            g.Flush();

            return GetBytes(MakeBitmapIBMToString(inBuf, imgOut));
        }

        // deprecated because IBM9068 output twisted
        private static string MakeBitmapIBM24x48ToString(Bitmap bmp)
        {
            int i, j;
            int[][] iaBuff = MatrixCreate(24, 24);

            //Dump the 24*24 dot buffer
            for (i = 0; i < (24); i++)
            {
                for (j = 0; j < (24); j++)
                {
                    Color c = bmp.GetPixel(j, i);
                    if (c.R == 1 || c.G == 1 || c.B == 1 || c.A == (255))
                    {
                        iaBuff[i][j] = 1;
                    }
                    else
                    {
                        iaBuff[i][j] = 0;
                    }
                }
            }

            //Serialize to bit string format
            string outBuf = "";
            // Transposed and then widened: 48 rows of 24 bits with every second row blank, which
            // gives 1152 bits or 144 bytes.
            int[][] iaMatrix = MatrixWiden(MatrixTranspose(iaBuff));

            for (i = 0; i < (48); i++)
            {
                for (j = 0; j < 3; j++)
                    for (int k = 0; k < 8; k++)
                        outBuf += iaMatrix[i][j * 8 + k] == 1 ? "1" : "0";
            }
            return outBuf;
        }

        private static byte[] GetBytes(string bitString)
        {
            // Integer division drops any trailing bits that do not fill a whole byte.
            byte[] result = new byte[bitString.Length / 8];

            for (int i = 0; i < result.Length; ++i)
            {
                for (int k = 0; k <= 7; ++k)
                {
                    // Bits go in most significant first, so the string 10000001 becomes 0x81.
                    result[i] = (byte)(result[i] | (((bitString[i * 8 + k] == '1') ? 1 : 0) << (7 - k)));
                }
            }

            return result;
        }

        // Device will output incomplete bytes with invalid Big5 code (however, it is an unique byte and can be ignored
        // for particular device, as unique invalid chars will never present in bill condition text
        public static byte[] GetBig5Bytes(string s)
        {
            // Code page 950 is Big5. An empty string yields no bytes, so the index below throws,
            // and only the first byte is ever checked.
            byte[] Big5Bytes = System.Text.Encoding.GetEncoding(950).GetBytes(s);

            if (Big5Bytes[0] == 0x3F) //Question mark, IBM9068 internal Big5-unsupported character
                return null;
            if (Big5Bytes[0] >= 0x81 && Big5Bytes[0] <= 0xA0) //Hanzi control codes
                return null;
            return Big5Bytes;
        }

        public static bool checkIfMelsalioFontInstalled()
        {
            // Enumerates every installed font family on each call, and the name match is exact and
            // case-sensitive.
            using (InstalledFontCollection fontsCollection = new InstalledFontCollection())
            {
                FontFamily[] fontFamilies = fontsCollection.Families;

                foreach (FontFamily font in fontFamilies)
                {
                    if ("AWDB_NMing02".Equals(font.Name))
                    {
                        return true;
                    }
                }

            }
            return false;
        }
    }
}
