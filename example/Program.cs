/*
 * Runs the encoder from the command line. It sets the optional folder and then the text, waits up
 * to five seconds for a GeneratedQRCodePath change notification, and prints that path. Exit codes
 * are 2 for missing arguments, 1 when no notification arrives and 0 on success.
 */
using System;
using System.Threading;

namespace Example
{
    /// <summary>
    /// Usage: Example TEXT [FOLDER]. Encodes TEXT and prints the path of its PNG.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: Example TEXT [FOLDER]");
                return 2;
            }

            var encoder = new QRCodeEncoder.QRCodeEncoder();
            if (args.Length > 1)
                encoder.TempFolder = args[1];

            // The handler is attached before TextToEncode is assigned, so a notification raised
            // during that assignment is not missed.
            var generated = new ManualResetEventSlim();
            encoder.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "GeneratedQRCodePath")
                    generated.Set();
            };
            encoder.TextToEncode = args[0];

            if (!generated.Wait(TimeSpan.FromSeconds(5)))
            {
                Console.WriteLine("No QR code was generated.");
                return 1;
            }
            Console.WriteLine(encoder.GeneratedQRCodePath);
            return 0;
        }
    }
}
