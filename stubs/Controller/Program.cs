// Stand-in for the controller program, which is not part of PressureService: it hosts the server
// end of "pressureServerPipe", waits for PressureService to connect and passes each line of its
// standard input to the pipe as it comes. It exits when its input ends.
using System;
using System.IO;
using System.IO.Pipes;

namespace Controller
{
    static class Program
    {
        private static void Main(string[] args)
        {
            using (NamedPipeServerStream pipeStream = new NamedPipeServerStream("pressureServerPipe", PipeDirection.Out))
            {
                pipeStream.WaitForConnection();
                StreamWriter writer = new StreamWriter(pipeStream);
                writer.AutoFlush = true;
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    writer.WriteLine(line);
                }
                // Lets the service read what is still in the pipe before this end closes.
                pipeStream.WaitForPipeDrain();
            }
        }
    }
}
