// Stand-in for the Fenleno GUI, the program at the other end of TalvoNo's pipes. It does the GUI's
// part of one exchange: it opens the pipe server toFenlenoNativeLibrary, sends its one argument (a
// JSON request line) on toTalvoNo, then prints the line that TalvoNo sends back.
using System;
using System.IO;
using System.IO.Pipes;

namespace FenlenoClient
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: FenlenoClient.exe '<JSON request>'");
                return 2;
            }
            using (NamedPipeServerStream replies = new NamedPipeServerStream("toFenlenoNativeLibrary", PipeDirection.In))
            {
                using (NamedPipeClientStream requests = new NamedPipeClientStream(".", "toTalvoNo", PipeDirection.Out))
                {
                    // TalvoNo reopens its pipe up to a second after each message.
                    requests.Connect(10000);
                    using (StreamWriter writer = new StreamWriter(requests))
                    {
                        writer.WriteLine(args[0]);
                    }
                }
                replies.WaitForConnection();
                using (StreamReader reader = new StreamReader(replies))
                {
                    Console.WriteLine(reader.ReadLine());
                }
            }
            return 0;
        }
    }
}
