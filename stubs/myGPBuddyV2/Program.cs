// Stand-in for myGP Buddy (myGPBuddyV2.exe), the program the Widget Manager starts and talks to, which this machine does not have.
// It connects as client to the Widget Manager's named pipe, prints each line it reads, and exits when it reads STOP.
using System;
using System.IO;
using System.IO.Pipes;

namespace myGPBuddyV2
{
    internal static class Program
    {
        private const string PipeName = "BuddyPipe_2201200900";
        private const string StopMessage = "STOP";

        private static void Main()
        {
            using NamedPipeClientStream pipe = new(".", PipeName, PipeDirection.In);
            pipe.Connect();
            using StreamReader reader = new(pipe);

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                Console.WriteLine(line);
                if (line == StopMessage)
                    return;
            }
        }
    }
}
