/*
 * Static GDI+ image helpers: resize and re-encode image files, find a codec, detect images by
 * extension, turn bitmaps into bytes or streams, apply the stored orientation in place, and centre
 * one image over another. Format(path, ...) loads or scales the source through ReSize and hands
 * the bitmap to the Format extension method. That method saves at quality 100 and disposes the
 * bitmap, so the caller must not use it afterwards. The upload code uses IsImg to choose the
 * "_high" folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace Talsanix.Web.Core.Util
{
    /// <summary>
    /// 图片类。
    /// </summary>
    public static class ImageUtil
    {
        /// <summary>
        /// 图片格式。
        /// </summary>
        /// <param name="path">要保存格式的图片路径。</param> 
        /// <param name="savePath">要保存的图片路径。</param>
        /// <param name="format">要保存的图片格式样式，实例：ImageFormat.Bmp、Gif、Icon、Jpeg、Png、Tiff、Wmf。</param>
        /// <param name="deep">要保存的图片深度。</param>
        public static void Format(string path,string savePath,ImageFormat format,ImgDeep deep=ImgDeep.D32,int nwidth=0,int nheight=0)
        {
            // The bitmap is scaled only when both nwidth and nheight are positive; otherwise it is
            // loaded at its own size.
            Bitmap bmp = null;

            if (nwidth > 0 && nheight > 0)
            {
                bmp = ReSize(path, nwidth, nheight);
            }
            else
            {
                bmp = new Bitmap(path);
            }


            // D8 saves to a GIF temp file first, then reloads that file and saves it in the target
            // format, so the result carries GIF's palette of at most 256 colours. The inner call
            // uses the default D32, so it does not loop. The temp file savePath + ".temp" is
            // deleted afterwards.
            if (deep == ImgDeep.D8)
            {
                string tempImg = savePath + ".temp";
                ImageUtil.Format(bmp, tempImg, ImageFormat.Gif);
                ImageUtil.Format(tempImg, savePath, format);
                //删除临时文件
                File.Delete(tempImg);
            }
            else ImageUtil.Format(bmp, savePath, format);
        }

        /// <summary>
        /// 等比例压缩图片
        /// </summary>
        /// <param name="path">原图地址</param>
        /// <param name="nwidth">最大宽度</param>
        /// <param name="nheight">最大高度</param>
        public static Bitmap ReSize(string path,int nwidth, int nheight)
        {
            //原图
            Image StartImage = Image.FromFile(path);
            // Fits the image inside nwidth by nheight while keeping its ratio. Images smaller than
            // the box are enlarged too, so 400x300 into 800x800 gives 800x600. Integer division
            // truncates the derived side.
            int newWidth = 0;
            int newHeight = 0;

            //新宽高
            Size ResizeImg = new Size(StartImage.Width, StartImage.Height);

            if (nwidth > 0 || nheight > 0)
            {
                // Compares cross-products instead of dividing. For 4000x3000 into 800x800,
                // 4000*800 > 3000*800, so the width becomes 800 and the height 800*3000/4000 =
                // 600.
                if (ResizeImg.Width * nheight > ResizeImg.Height * nwidth)
                {
                    newWidth = nwidth;
                    newHeight = nwidth * ResizeImg.Height / ResizeImg.Width;
                }
                else
                {
                    newHeight = nheight;
                    newWidth = ResizeImg.Width * nheight / ResizeImg.Height;
                }
            }

            Bitmap ResultBimg = new Bitmap(newWidth, newHeight);

            Graphics g = Graphics.FromImage(ResultBimg);

            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(StartImage, new Rectangle(0, 0, newWidth, newHeight), 0, 0, StartImage.Width, StartImage.Height, GraphicsUnit.Pixel);
            g.Dispose();

            // Disposing the source releases the file that Image.FromFile keeps open, so the caller
            // may overwrite path afterwards.
            StartImage.Dispose();

            return ResultBimg;
        }

        /// <summary>
        /// 图片格式。
        /// </summary>
        /// <param name="bmp">Bitmap对象。</param> 
        /// <param name="filename">要保存的图片路径。</param>
        /// <param name="format">要保存的图片格式样式，实例：ImageFormat.Bmp、Gif、Icon、Jpeg、Png、Tiff、Wmf。</param>
        public static void Format(this Bitmap bmp, string filename, ImageFormat format)
        {
            // The quality parameter is fixed at 100. The bitmap is disposed after saving, so
            // ownership passes to this method.
            EncoderParameters iparam = new EncoderParameters(1);
            EncoderParameter iparam1 = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);
            iparam.Param[0] = iparam1;
            bmp.Save(filename, GetEncoder(format), iparam);
            bmp.Dispose();
            iparam.Param[0].Dispose();
            iparam.Dispose();
        }

        /// <summary>
        /// 图片格式。
        /// </summary>
        /// <param name="bmp">Bitmap对象。</param> 
        /// <param name="stream">要保存的图片流。</param>
        /// <param name="format">要保存的图片格式样式，实例：ImageFormat.Bmp、Gif、Icon、Jpeg、Png、Tiff、Wmf。</param>
        public static void Format(this Bitmap bmp, Stream stream, ImageFormat format)
        {
            // Same as the file overload, but writes to the caller's stream, which stays open and
            // is positioned after the image.
            EncoderParameters iparam = new EncoderParameters(1);
            EncoderParameter iparam1 = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);
            iparam.Param[0] = iparam1;
            bmp.Save(stream, GetEncoder(format), iparam);
            bmp.Dispose();
            iparam.Param[0].Dispose();
            iparam.Dispose();
        }

        /// <summary>
        /// 获取ImageCodecInfo对象。
        /// </summary>
        /// <param name="format">文件格式，实例：ImageFormat.Bmp、Gif、Icon、Jpeg、Png、Tiff、Wmf。</param>
        public static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            // Returns the first installed codec whose FormatID equals format.Guid, or null when
            // there is none.
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo enc in encoders)
            {
                if (enc.FormatID == format.Guid)
                {
                    return enc;
                }
            }
            return null;
        }

        /// <summary>
        /// D8 selects the GIF round trip in Format(path, ...); D32 saves directly.
        /// </summary>
        public enum ImgDeep
        {
            D8,
            D32,
        }

        /// <summary>
        /// 是否是图片。
        /// </summary>
        /// <param name="filePath">文件路径。 比如."C://test.jpg"。</param>
        public static bool IsImg(string filePath)
        {
            // Takes the text after the last '.' and lower-cases it, so "C:/a/b.JPG" gives ".jpg"
            // and returns true. A name with no dot uses the whole string as its extension. ".tiff"
            // and ".webp" are not in the list.
            if (string.IsNullOrEmpty(filePath)) return false;
            string extension = "." + filePath.Split('.').Last().ToLower().Trim();
            string[] exts = new string[] { ".jpg", ".jpeg", ".jpe", ".png", ".gif", ".bmp", ".tif" };
            return exts.Contains(extension);
        }

        #region Bitmap转换二进制
        /// <summary> 
        /// Bitmap 转换成byte[] 
        /// </summary> 
        /// <param name="bitmap">指定的Bitmap</param> 
        public static byte[] BitmapToBytes(Bitmap bitmap)
        {
            MemoryStream ms = null;
            try
            {
                ms = new MemoryStream();
                bitmap.Save(ms, bitmap.RawFormat.Guid == ImageFormat.MemoryBmp.Guid ? ImageFormat.Png : bitmap.RawFormat);//内存位图没有编码器，存为 png
                byte[] byteImage = ms.ToArray();
                return byteImage;
            }
            catch (ArgumentNullException)
            {
                throw;
            }
            finally
            {
                if (ms != null) ms.Close();
            }
        } 
        #endregion

        #region 二进制转换成Stream
        /// <summary> 
        /// byte[] 转换成Stream 
        /// </summary> 
        /// <param name="bytes">指定的byte[]</param> 
        public static Stream BytesToStream(byte[] bytes)
        {
            // The stream uses the given array as its buffer, so changes to the array show through
            // it, and the stream cannot grow beyond it.
            Stream stream = new MemoryStream(bytes);
            return stream;
        }
        #endregion
        /// <summary> 
        /// 图片处理 
        /// </summary> 
        /// <param name="path">图片绝对路径</param> 
        public static void TranslateImageByTag(string path)
        {
            // Non-image names are skipped. Every exception is swallowed, so a file that cannot be
            // read or saved is left as it was.
            try
            {
                if (!IsImg(path))
                {
                    return;
                }
                using (Bitmap image = new Bitmap(path))
                {
                    rotating(image, image.Width, image.Height, path);
                }
            }
            catch
            {

            }
        }
        private static void rotating(Bitmap img, int width, int height, string fullname)
        {
            // Reads property 274 and takes the first byte of its value as the orientation. Values
            // 2 to 8 flip or rotate the bitmap, and values 6 and 8 turn it 90 or 270 degrees,
            // which swaps its width and height. Any other value leaves the image unchanged.
            if (img.PropertyIdList.Contains(274))
            {
                int orientation = img.GetPropertyItem(274).Value[0];
                int w = width;
                switch (orientation)
                {
                    case 2://-_-|| 
                        img.RotateFlip(RotateFlipType.RotateNoneFlipX);
                        img.Save(fullname);
                        break;
                    case 3://|"-" 
                        img.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        img.Save(fullname);
                        break;
                    case 4://_ _ 
                        img.RotateFlip(RotateFlipType.Rotate180FlipX);
                        img.Save(fullname);
                        break;
                    case 5://|""|=:水平翻转后90度旋转 
                        img.RotateFlip(RotateFlipType.Rotate90FlipX);
                        break;
                    case 6://顺时针90:手机横拍左边在底部 
                        img.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        width = height;
                        height = w;
                        img.Save(fullname);
                        break;
                    case 7://水平翻转后逆时针90度旋转 
                        img.RotateFlip(RotateFlipType.Rotate270FlipX);
                        img.Save(fullname);
                        break;
                    case 8://逆时针90:手机横拍右边在底部 
                        img.RotateFlip(RotateFlipType.Rotate270FlipNone);
                        width = height;
                        height = w;
                        img.Save(fullname);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Draws imgBack onto a white canvas of its own size. It then scales img to fit the canvas
        /// while keeping its ratio, centres it, and shifts it by the deviations. For a 400x200
        /// canvas and a 100x100 img: yscale 1 times tscale 2 is greater than 1, so img becomes
        /// 200x200 at x=100, y=0. The caller owns the returned bitmap.
        /// </summary>
        public static Bitmap CombinImage(Image imgBack, Image img, int xDeviation = 0, int yDeviation = 0)
        {
            //读取二维码图片
            Bitmap bmp = new Bitmap(imgBack.Width, imgBack.Height); //画板位置/大小
            float tw = bmp.Width;  //画板的宽度
            float th = bmp.Height; //画板的高度
            float IcoWidth = img.Width;
            float IcoHeight = img.Height;
            float yscale = IcoHeight / IcoWidth;  //图片的高比宽
            float tscale = tw / th;      //画板的宽比高

            //设置图片的宽、高
            if (tscale * yscale > 1)
            {
                IcoHeight = th;
                IcoWidth = IcoHeight / yscale;
            }
            else
            {
                IcoWidth = tw;
                IcoHeight = IcoWidth * yscale;
            }

            Graphics g = Graphics.FromImage(bmp);//开始绘图
            g.Clear(Color.White);
            g.DrawImage(imgBack, 0, 0, imgBack.Width, imgBack.Height);

            g.DrawImage(img, (imgBack.Width - IcoWidth) / 2 + xDeviation, (imgBack.Height - IcoHeight) / 2 + yDeviation, IcoWidth, IcoHeight);

            GC.Collect();
            return bmp;
        }
    }
}
