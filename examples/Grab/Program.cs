using System;
using System.IO;
using System.Threading;
using FlexDll;

namespace Grab
{
    // Does the part of FlexDll's caller: opens the grabber, snaps a frame, streams for a second, lets it go.
    class Program
    {
        static int frames;
        static int size;

        static void OnNewImage(IntPtr data, int length)
        {
            Interlocked.Increment(ref frames);
            size = length;
        }

        static void Main(string[] args)
        {
            FlexPy.Init();
            FlexPy.SetOnNewImage(OnNewImage);

            int ret = FlexPy.GetImage();
            Console.WriteLine("GetImage returned " + ret + "; the handler got " + frames + " BMP of " + size + " bytes");

            File.WriteAllBytes(args[0], FlexPy.GetBinImage());
            Console.WriteLine("wrote " + args[0]);

            frames = 0;
            FlexPy.StartStreaming();
            Thread.Sleep(1000);
            FlexPy.Stop();
            Console.WriteLine("streamed " + frames + " frames of " + size + " bytes");

            FlexPy.Close();
        }
    }
}
