using System;
using System.Drawing;
using System.Text;
using TCrypt;

// Beispiel: Schlüssel erzeugen, Nachricht im Bild verstecken, wieder auslesen
if (args.Length != 4)
{
    Console.WriteLine("Aufruf: dotnet run --project example -- <Eingabebild> <Nachricht> <Ausgabebild> <Schlüsseldatei>");
    return 1;
}
String input_img_file = args[0], output_img_file = args[2], key_filename = args[3];
byte[] message = Encoding.UTF8.GetBytes(args[1]);
try
{
    // Schlüssel so lang wie die Nachricht
    ImgOTP.GenerateKey(key_filename, message.Length);

    // Nachricht im Bild verstecken
    using (Bitmap bmp = new Bitmap(input_img_file))
        ImgOTP.EncryptToImg(bmp, key_filename, message, output_img_file);

    // Nachricht aus dem Ausgabebild wieder auslesen
    using (Bitmap outImg = new Bitmap(output_img_file))
        Console.WriteLine(Encoding.UTF8.GetString(ImgOTP.DecryptFromImg(outImg, key_filename)));
    return 0;
}
catch (Exception e)
{
    Console.WriteLine(e.Message);
    return 1;
}
