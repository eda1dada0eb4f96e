using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using FlexDll;
using Xunit;

namespace FlexDll.Tests
{
    public class FileAndImageTests
    {
        [Fact]
        public void ReadAllBytesGivesTheWholeFile()
        {
            byte[] data = new byte[10000];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(i * 7);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, data);

            Assert.Equal(data, FlexPy.ReadAllBytes(path));
            File.Delete(path);
        }

        [Fact]
        public void ToByteArrayEncodesInTheFormatAsked()
        {
            using (Bitmap image = new Bitmap(3, 2))
            {
                image.SetPixel(0, 0, Color.Red);
                image.SetPixel(2, 1, Color.Blue);

                using (Bitmap decoded = new Bitmap(new MemoryStream(image.ToByteArray(ImageFormat.Png))))
                {
                    Assert.Equal(ImageFormat.Png, decoded.RawFormat);
                    Assert.Equal(Color.Red.ToArgb(), decoded.GetPixel(0, 0).ToArgb());
                    Assert.Equal(Color.Blue.ToArgb(), decoded.GetPixel(2, 1).ToArgb());
                }
            }
        }
    }
}
