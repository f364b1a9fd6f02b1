/*
 * xUnit tests drive ImgOTP's public calls end to end: key generation, encryption of byte arrays
 * and files, and hiding data in and reading it back from a bitmap. Each test writes its key and
 * inputs as files into a temporary folder, then checks round trips and the exact exception
 * messages for bad input. xUnit creates a new instance for every test and calls Dispose
 * afterwards, so the folder never outlives one test.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;
namespace TCrypt.Tests
{
    /// <summary>
    /// Tests der öffentlichen Aufrufe von ImgOTP, alle Dateien in einem temporären Ordner
    /// </summary>
    public class ImgOTPTests : IDisposable
    {
        /// <summary>
        /// The initializer runs once per test instance, so tests that reuse names like k.key never
        /// see each other's files.
        /// </summary>
        private readonly String dir = Directory.CreateTempSubdirectory("tcrypt").FullName;

        public void Dispose()
        {
            // Recursive delete is required because the folder still holds the key, data and image
            // files.
            Directory.Delete(dir, true);
        }

        private String Pfad(String name)
        {
            return Path.Combine(dir, name);
        }

        [Fact]
        public void GenerateKey_SchreibtZufaelligeBytesDerLaenge()
        {
            ImgOTP.GenerateKey(Pfad("a.key"), 64);
            ImgOTP.GenerateKey(Pfad("b.key"), 64);

            byte[] a = File.ReadAllBytes(Pfad("a.key"));
            Assert.Equal(64, a.Length);
            // Two separately generated keys must differ; with 64 random bytes an equal pair is
            // practically impossible.
            Assert.NotEqual(a, File.ReadAllBytes(Pfad("b.key")));
        }

        [Fact]
        public void EncryptDecrypt_ByteArray_AddiertSchluesselModulo256()
        {
            File.WriteAllBytes(Pfad("k.key"), new byte[] { 0, 1, 200, 255 });
            byte[] input = { 10, 255, 100, 1 };

            byte[] data = ImgOTP.Encrypt(Pfad("k.key"), input);

            // Byte-wise sum modulo 256: 255+1=256 gives 0, 100+200=300 gives 44, 1+255=256 gives
            // 0, while 10+0 stays 10.
            Assert.Equal(new byte[] { 10, 0, 44, 0 }, data);
            Assert.Equal(input, ImgOTP.Decrypt(Pfad("k.key"), data));

            // Schlüssel kürzer als die Eingabe
            byte[] lang = { 1, 2, 3, 4, 5 };
            // Input of five bytes against a four-byte key fails; the four-byte input above shows
            // that an equal length is accepted.
            Assert.Equal("Schlüssel-Datei ist zu kurz!", Assert.Throws<Exception>(() => ImgOTP.Encrypt(Pfad("k.key"), lang)).Message);
            Assert.Equal("Schlüssel-Datei ist zu kurz!", Assert.Throws<Exception>(() => ImgOTP.Decrypt(Pfad("k.key"), lang)).Message);
        }

        [Fact]
        public void EncryptDecrypt_Dateien_UndFehlendeDateien()
        {
            byte[] input = { 1, 2, 3, 250, 251 };
            ImgOTP.GenerateKey(Pfad("k.key"), input.Length);
            File.WriteAllBytes(Pfad("klar.bin"), input);
            // The path overloads read the plain and cipher files themselves, so the encrypted
            // result is written to disk to test Decrypt the same way.
            File.WriteAllBytes(Pfad("geheim.bin"), ImgOTP.Encrypt(Pfad("k.key"), Pfad("klar.bin")));

            Assert.Equal(input, ImgOTP.Decrypt(Pfad("k.key"), Pfad("geheim.bin")));

            Assert.Equal("Datei existiert nicht!", Assert.Throws<Exception>(() => ImgOTP.Encrypt(Pfad("k.key"), Pfad("fehlt.bin"))).Message);
            Assert.Equal("Datei existiert nicht!", Assert.Throws<Exception>(() => ImgOTP.Decrypt(Pfad("k.key"), Pfad("fehlt.bin"))).Message);
            Assert.Equal("Schlüssel-Datei existiert nicht!", Assert.Throws<Exception>(() => ImgOTP.Encrypt(Pfad("fehlt.key"), input)).Message);
            Assert.Equal("Schlüssel-Datei existiert nicht!", Assert.Throws<Exception>(() => ImgOTP.Decrypt(Pfad("fehlt.key"), input)).Message);
        }

        [Fact]
        public void EncryptToImg_DecryptFromImg_GibtNachrichtZurueck()
        {
            byte[] input = { 0, 1, 127, 128, 254, 255, 42 };
            ImgOTP.GenerateKey(Pfad("k.key"), input.Length);
            Bitmap cover = new Bitmap(7, 5, PixelFormat.Format24bppRgb);
            // 7x5 gives 35 pixels with varied colours; 255 - j*40 is at least 15 and j*40 at most
            // 240, so every channel stays in range.
            for (int i = 0; i < cover.Height; i++)
                for (int j = 0; j < cover.Width; j++)
                    cover.SetPixel(j, i, Color.FromArgb(255 - j * 40, j * 40, (i * 60 + j) % 256));

            // The output is saved as PNG, which is lossless, so the embedded values survive
            // reloading.
            ImgOTP.EncryptToImg(cover, Pfad("k.key"), input, Pfad("aus.png"));

            using Bitmap outImg = new Bitmap(Pfad("aus.png"));
            Assert.Equal(input, ImgOTP.DecryptFromImg(outImg, Pfad("k.key")));
            for (int i = 0; i < cover.Height; i++)
                for (int j = 0; j < cover.Width; j++)
                {
                    Color a = cover.GetPixel(j, i), b = outImg.GetPixel(j, i);
                    // Each channel may change by at most one against the cover.
                    Assert.True(Math.Abs(a.R - b.R) <= 1 && Math.Abs(a.G - b.G) <= 1 && Math.Abs(a.B - b.B) <= 1);
                }
        }

        [Fact]
        public void Bild_Fehler_ZuKleinPixelformatDatenlaenge()
        {
            ImgOTP.GenerateKey(Pfad("k.key"), 10);

            Exception e = Assert.Throws<Exception>(() =>
                ImgOTP.EncryptToImg(new Bitmap(2, 2, PixelFormat.Format24bppRgb), Pfad("k.key"), new byte[10], Pfad("aus.png")));
            // StartsWith is used because the message may carry more text after this prefix.
            Assert.StartsWith("Bild-Datei ist zu klein!", e.Message);
            // A 32-bit ARGB image is rejected before any data is read.
            Assert.Equal("ungültiges Pixelformat!", Assert.Throws<Exception>(() =>
                ImgOTP.DecryptFromImg(new Bitmap(8, 8, PixelFormat.Format32bppArgb), Pfad("k.key"))).Message);
            // A 24-bit image into which nothing was embedded is refused with a length error rather
            // than returning bytes.
            Assert.Equal("ungültige Datenlänge!", Assert.Throws<Exception>(() =>
                ImgOTP.DecryptFromImg(new Bitmap(8, 8, PixelFormat.Format24bppRgb), Pfad("k.key"))).Message);
        }
    }
}
