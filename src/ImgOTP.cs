/*
 * Hides a message inside the pixels of an image. The message bytes are first combined with a key
 * file by adding bytes modulo 256. The result gets a 4-byte length prefix, and each bit is stored
 * in the parity of one R, G or B channel value, pixel by pixel from the top-left. DecryptFromImg
 * reverses this: it reads the length prefix, reads that many bytes from the channel stream and
 * subtracts the same key bytes. Key bytes are always read from the start of the key file, so data
 * byte i always pairs with key byte i. GenerateKey writes such a key file from a cryptographic
 * random source.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.IO;
namespace TCrypt
{
    /// <summary>
    /// Durch Verschlüsseln einer PNG-Datei lässt sich ein Byte-Array
    /// genau gleich rekonstruieren. Diese Methode bietet sich also an um Dateien
    /// versteckt in den Pixeln einer Bilddatei zu verschlüsseln.
    /// </summary>
    public static class ImgOTP
    {
        #region _____ Verschlüsseln mit Bild-Datei _____

        /// <summary>
        /// bettet die OTP-verschlüsselte Nachricht in den Pixeln der PNG-Bilddatei ein
        /// </summary>
        /// <param name="bmp">die Eingabe-Bilddatei</param>
        /// <param name="key_filename">der Schlüssel zum Ver- und Entschlüsseln</param>
        /// <param name="input">input</param>
        /// <param name="output_img_file">die Ausgabe-Bilddatei</param>
        public static void EncryptToImg(Bitmap bmp, String key_filename, byte[] input, String output_img_file)
        {
            // Only the message is encrypted, so the key file must be at least input.Length bytes
            // long; the length prefix built next is stored unencrypted.
            byte[] data = Encrypt(key_filename, input);
            // The prefix is the ciphertext length, which always equals the input length.
            // BitConverter.ToInt32 in DecryptFromImg uses the same byte order to read it back.
            byte[] length = BitConverter.GetBytes(data.Length);
            // Layout of the embedded stream: 4 length bytes, then the ciphertext. An empty input
            // still embeds a 4-byte prefix of zero, and decrypting it yields an empty array.
            byte[] b = new byte[data.Length + 4];
            Array.Copy(length, 0, b, 0, 4);
            Array.Copy(data, 0, b, 4, data.Length);
            // The stego bitmap is disposed once saved, but the caller's bmp is not. PNG is
            // lossless, so the channel parities survive saving and reloading.
            using (Bitmap outImg = WriteBytesToImg(bmp, b))
                outImg.Save(output_img_file, ImageFormat.Png);

        }

        /// <summary>
        /// verschlüsselt eine Datei (Einzel- Schlüssel mit One-Time-Pad)
        /// </summary>
        /// <param name="input_file">die Eingabe-Datei</param>
        /// <param name="key_filename">der Schlüssel zum Ver- und Entschlüsseln</param>
        /// <returns>das verschlüsselte Byte-Array</returns>
        public static byte[] Encrypt(String key_filename, String input_file)
        {
            if (!File.Exists(input_file))
                throw new Exception("Datei existiert nicht!");
            // The whole file is loaded into memory, sized by the stream length, before the
            // byte-array overload encrypts it.
            FileStream fsInput = new FileStream(input_file, FileMode.Open, FileAccess.Read); // Ein-Ausgabestrom für die Eingabe-Datei
            byte[] input = new byte[fsInput.Length]; // speichere den Inhalt der Datei in ein Byte-Array ab
            fsInput.Read(input, 0, input.Length); // lies den Stream aus
            fsInput.Close(); fsInput.Dispose();

            return Encrypt(key_filename, input);
        }

        /// <summary>
        /// verschlüsselt ein Byte-Array (Einzel- Schlüssel mit One-Time-Pad)
        /// </summary>
        /// <param name="input">die Eingabe, Array</param>
        /// <param name="key_filename">der Schlüssel zum Ver- und Entschlüsseln</param>
        /// <returns>das verschlüsselte Byte-Array</returns>
        public static byte[] Encrypt(String key_filename, byte[] input)
        {
            // The key length is checked against the input before any output is produced, so a
            // short key never yields a partially encrypted array.
            if (!File.Exists(key_filename))
                throw new Exception("Schlüssel-Datei existiert nicht!");

            // Verschlüsseln
            int output_len = input.Length;
            byte[] output = new byte[output_len];
            FileStream fsKey = new FileStream(key_filename, FileMode.Open, FileAccess.Read); // Ein-Ausgabestrom für den Schlüssel

            // key_max is the key file size cast to int. It only serves the length check; the loop
            // reads key bytes sequentially from offset 0.
            int index, byte_inpt, byte_key, byte_out, key_max = (int)fsKey.Length;
            // This check guarantees ReadByte below never reaches end of stream, so it never
            // returns -1 during the loop.
            if (key_max < output_len)
            {
                fsKey.Dispose();
                throw new Exception("Schlüssel-Datei ist zu kurz!");
            }
            for (index = 0; index < output_len; index++)
            {
                byte_inpt = input[index];
                byte_key = fsKey.ReadByte();
                // Addition wraps modulo 256. For example, input 200 and key 100 give 300, which
                // becomes 44 after the next step; Decrypt then computes 44 - 100 = -56 and adds
                // 256 to get 200 back.
                byte_out = byte_inpt + byte_key;
                if (byte_out > 255)
                    byte_out -= 256;
                output[index] = (byte)byte_out;
            }
            fsKey.Close();
            fsKey.Dispose();
            return output;
        }

        /// <summary>
        /// entschlüsselt eine OTP-verschlüsselte Nachricht aus einer PNG-Bilddatei
        /// </summary>
        /// <param name="input_bmp">die OTP-verschlüsselte Bilddatei</param>
        /// <param name="key_filename">der Schlüssel zum Ver- und Entschlüsseln</param>
        /// <returns>der Entschlüsselte Datenteil</returns>
        public static byte[] DecryptFromImg(Bitmap input_bmp, String key_filename)
        {
            // The first 4 embedded bytes (32 channel values, spread over the first 11 pixels) hold
            // the ciphertext length written by EncryptToImg.
            int length = BitConverter.ToInt32(
                ReadBytesFromImg(input_bmp, 0, 4), 0);
            // Capacity is the number of whole or partial bytes the image's channels can hold,
            // minus the prefix. For example, a 10×10 image has 300 channels, so (300 + 7) / 8 = 38
            // bytes, and 34 remain for data. A corrupt or foreign prefix outside 0 to capacity is
            // rejected here before any large array is allocated.
            long capacity = ((long)input_bmp.Width * input_bmp.Height * 3 + 7) / 8 - 4;
            if (length < 0 || length > capacity)
                throw new Exception("ungültige Datenlänge!");
            // Reading again with offset 4 skips the prefix; the payload is then subtracted with
            // the key bytes starting at key offset 0, matching Encrypt.
            return Decrypt(key_filename,
                ReadBytesFromImg(input_bmp, 4, length));

        }

        /// <summary>
        /// entschlüsselt eine Datei (Einzel- Schlüssel mit One-Time-Pad)
        /// </summary>
        /// <param name="input_file">die Eingabe-Datei</param>
        /// <param name="key_filename">der Schlüssel zum Ver- und Entschlüsseln</param>
        /// <returns>das entschlüsselte Byte-Array</returns>
        public static byte[] Decrypt(String key_filename, String input_file)
        {
            if (!File.Exists(input_file))
                throw new Exception("Datei existiert nicht!");
            FileStream fsInput = new FileStream(input_file, FileMode.Open, FileAccess.Read); // Ein-Ausgabestrom für die Eingabe-Datei
            byte[] input = new byte[fsInput.Length]; // speichere den Inhalt der Datei in ein Byte-Array ab
            fsInput.Read(input, 0, input.Length); // lies den Stream aus
            fsInput.Close(); fsInput.Dispose();

            return Decrypt(key_filename, input);
        }

        /// <summary>
        /// entschlüsselt ein Byte-Array (Einzel- Schlüssel mit One-Time-Pad)
        /// </summary>
        /// <param name="input">die Eingabe, Array</param>
        /// <param name="key_filename">der Schlüssel zum Ver- und Entschlüsseln</param>
        /// <returns>das entschlüsselte Byte-Array</returns>
        public static byte[] Decrypt(String key_filename, byte[] input)
        {
            if (!File.Exists(key_filename))
                throw new Exception("Schlüssel-Datei existiert nicht!");

            // Entschlüsseln
            int output_len = input.Length;
            byte[] output = new byte[output_len];
            FileStream fsKey = new FileStream(key_filename, FileMode.Open, FileAccess.Read); // Ein-Ausgabestrom für den Schlüssel

            int index, byte_inpt, byte_key, byte_out, key_max = (int)fsKey.Length;
            if (key_max < output_len)
            {
                fsKey.Dispose();
                throw new Exception("Schlüssel-Datei ist zu kurz!");
            }
            for (index = 0; index < output_len; index++)
            {
                byte_inpt = input[index];
                byte_key = fsKey.ReadByte();
                // This is the inverse of the addition in Encrypt. A negative difference wraps back
                // into 0 to 255 by adding 256.
                byte_out = byte_inpt - byte_key;
                if (byte_out < 0)
                    byte_out += 256;
                output[index] = (byte)byte_out;
            }
            fsKey.Close();
            fsKey.Dispose();
            return output;
        }

        /// <summary>
        /// liest Daten aus einer Bilddatei
        /// </summary>
        /// <param name="bmp">die Eingabebild</param>
        /// <param name="offset">die Startposition, in Bytes</param>
        /// <param name="length">die Länge des ausgelesenen Teils, in Bytes</param>
        /// <returns>der ausgelesene Teil einer Datei</returns>
        private static byte[] ReadBytesFromImg(Bitmap bmp, int offset, int length)
        {
            // Only 24-bit RGB bitmaps are accepted, and any other pixel format throws before
            // reading. WriteBytesToImg always produces this format.
            if (bmp.PixelFormat != PixelFormat.Format24bppRgb)
                throw new Exception("ungültiges Pixelformat!");

            byte[] b = new byte[length]; // die zu entschlüsselnden Bytes
            int width = bmp.Width,
                height = bmp.Height;

            int posb = 0; // Stelle, an der im Erfolgsfall das nächste Byte geschrieben wird.
            int bita = 0; // geht von 0-7

            // The same 8-slot BitArray is reused for every byte. Each of its slots is overwritten
            // before the next conversion, so bits from the previous byte never carry over.
            BitArray ba = new BitArray(8); // Array für die 8 Bits, die grade drankommen
            Color clr; // die Pixel-Wert-Variable

            // current counts channel values visited, in the order R, G, B per pixel and pixels row
            // by row. Bits are collected only once current reaches offset * 8, which skips exactly
            // the first offset bytes.
            int current = 0;
            // für alle Pixel, von oben links nach unten rechts
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    clr = bmp.GetPixel(j, i);
                    // Slot bita receives the channel's bit, and slot 0 becomes the least
                    // significant bit in BitArrayToByte. This matches the 1-based GetBit numbering
                    // used when writing, where bit 1 is the least significant.
                    if (posb < length && current >= offset * 8)
                    {
                        ba.Set(bita, DecodeToBit(clr.R));
                        bita++;
                        if (bita == 8)
                        {
                            bita = 0;
                            b[posb] = BitArrayToByte(ba);
                            posb++;
                        }
                    }
                    // current advances for every channel whether or not a bit was taken, so the
                    // skip position stays aligned with the write order.
                    current++;
                    if (posb < length && current >= offset * 8)
                    {
                        ba.Set(bita, DecodeToBit(clr.G));
                        bita++;
                        if (bita == 8)
                        {
                            bita = 0;
                            b[posb] = BitArrayToByte(ba);
                            posb++;
                        }
                    }
                    current++;
                    if (posb < length && current >= offset * 8)
                    {
                        ba.Set(bita, DecodeToBit(clr.B));
                        bita++;
                        if (bita == 8)
                        {
                            bita = 0;
                            b[posb] = BitArrayToByte(ba);
                            posb++;
                        }
                    }
                    current++;
                }
            }

            // The loop always visits every pixel, even after length bytes are filled. If the image
            // holds fewer bits than requested, the remaining bytes stay zero.
            return b;
        }

        private static byte BitArrayToByte(BitArray bits)
        {
            if (bits.Count != 8)
                throw new ArgumentException("bits");
            byte[] bytes = new byte[1];
            // BitArray.CopyTo packs index 0 into the lowest bit of the byte, so slot order maps
            // directly to bit significance.
            bits.CopyTo(bytes, 0);
            return bytes[0];
        }

        /// <summary>
        /// schreibt Bytes in eine Bilddatei - ein Bit pro Farbkanal (8 Pixel für 3 Byte)
        /// </summary>
        /// <param name="bmp">das Eingabe-Bild</param>
        /// <param name="data">Byte-Array, das eingebettet werden soll</param>
        /// <returns>die Ausgabebilddatei</returns>
        private static Bitmap WriteBytesToImg(Bitmap bmp, byte[] data)
        {
            int width = bmp.Width,
            height = bmp.Height,
            count = data.Length;

            // The capacity check uses floating point so partial bytes count. For example, a 10×10
            // image holds 300 bits = 37.5 bytes, so count 37 passes and count 38 throws. The
            // message reports count * 8 / 3 pixels as the minimum.
            if (width * height * 3 / 8.0f < count)
                throw new Exception("Bild-Datei ist zu klein!\nDas Bild muss mindestens " +
                                    (count * 8.0f / 3.0f).ToString() + " Pixel haben.");

            // The result is a fresh 24-bit bitmap, so any alpha channel of the source is dropped;
            // every pixel is written opaque through FromArgb(R, G, B).
            Bitmap res = new Bitmap(width, height, PixelFormat.Format24bppRgb);

            int posb = 0; // Stelle, an der im Erfolgsfall das nächste Byte geschrieben wird.
            // Unlike the reader, the bit position here is 1-based because GetBit expects 1 to 8.
            // After bit 8, posb moves to the next data byte.
            int bita = 1; // geht von 1-8, wie DDDD DDDD
            Color clr;
            byte R, G, B;
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    clr = bmp.GetPixel(j, i);
                    // Once all data is written, the remaining pixels are copied unchanged.
                    if (posb >= count)
                    {
                        res.SetPixel(j, i, clr);
                        continue;
                    }

                    // Channels default to the original values, so when data ends partway through a
                    // pixel, its unused channels stay untouched.
                    R = clr.R;
                    G = clr.G;
                    B = clr.B;

                    if (posb < count)
                    {
                        R = EncodeToBitByte(clr.R, data[posb], bita);
                        bita++;
                        if (bita > 8)
                        {
                            bita = 1;
                            posb++;
                        }
                    }
                    if (posb < count)
                    {
                        G = EncodeToBitByte(clr.G, data[posb], bita);
                        bita++;
                        if (bita > 8)
                        {
                            bita = 1;
                            posb++;
                        }
                    }
                    if (posb < count)
                    {
                        B = EncodeToBitByte(clr.B, data[posb], bita);
                        bita++;
                        if (bita > 8)
                        {
                            bita = 1;
                            posb++;
                        }
                    }

                    res.SetPixel(j, i, Color.FromArgb(R, G, B));
                }
            }
            return res;
        }

        /// <summary>
        /// kodiert ein Bit in einem Farbkanal (z.B. Grün)
        /// </summary>
        /// <param name="color_channel">der Wert des Farbkanals im Eingabebild</param>
        /// <param name="data_b">das Datenbyte</param>
        /// <param name="bitNumber">das Nummer des Bits, um das es geht</param>
        /// <returns>der codierte Farbkanal</returns>
        private static byte EncodeToBitByte(byte color_channel, byte data_b, int bitNumber)
        {
            bool data_bit = GetBit(data_b, bitNumber);
            // The channel is shifted by one so that data bit 1 is stored as an even channel value
            // and 0 as an odd one, matching DecodeToBit. For example, 200 with bit 1 stays 200;
            // 200 with bit 0 becomes 201; 0 with bit 0 becomes 1.
            int res_bit = color_channel + 1;
            if (data_bit)
            {
                if (res_bit % 2 == 0)
                    res_bit++;
            }
            else
            {
                if (res_bit % 2 != 0)
                    res_bit++;
            }
            // Only channel 255 with data bit 1 reaches 257 here. It is pulled back to 255, so the
            // method returns 254, which stays even and within byte range.
            if (res_bit > 256)
                res_bit -= 2;
            return (byte)(res_bit - 1);
        }

        /// <summary>
        /// liest ein gegebenes Bit aus einem gegebenen Byte aus
        /// </summary>
        /// <param name="b">das Eingabebyte mit allen Bits</param>
        /// <param name="bitNumber">das Nummer des Bits, um das es geht - von 1-8</param>
        /// <returns>der Wert 1(true) oder 0(false)</returns>
        private static bool GetBit(byte b, int bitNumber)
        {
            // bitNumber must be 1 to 8; bit 1 selects the least significant bit.
            return ((b & (1 << (bitNumber - 1))) != 0);
        }

        /// <summary>
        /// decodiert ein aus einem Pixel gelesenes Daten-Bit
        /// </summary>
        /// <param name="color_channel">das Farbkanalbyte</param>
        private static bool DecodeToBit(byte color_channel)
        {
            // This returns true for even channel values and false for odd ones, the inverse of
            // EncodeToBitByte.
            return ((color_channel + 1) % 2 != 0);
        }
        #endregion

        #region _____ Schlüssel-Generation _____
        /// <summary>
        /// generiert eine Schlüsseldatei
        /// </summary>
        /// <param name="filename">Ausgabedatei</param>
        /// <param name="length">Ausgabe-Länge</param>
        public static void GenerateKey(String filename, int length)
        {
            byte[] data = new byte[length];
            // The key bytes come from the cryptographic random number generator.
            RandomNumberGenerator rng = new RNGCryptoServiceProvider();
            rng.GetBytes(data);
            // FileMode.Create overwrites an existing key file of the same name.
            FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
            fs.Write(data, 0, length);

            fs.Close();
            fs.Dispose();
        }
        #endregion
    }
}
