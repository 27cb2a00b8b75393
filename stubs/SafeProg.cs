// Stand-in for the host program SAFEPROG.exe, which FenviLia starts with a project file and
// waits for. It prints the arguments it was started with and the folder it runs in, and exits.
using System;
using System.IO;

namespace SafeProg
{
  class Program
  {
    static int Main(string[] args)
    {
      Console.WriteLine("SAFEPROG started in \"{0}\"", Directory.GetCurrentDirectory());
      for (int i=0; i<args.Length; ++i)
        Console.WriteLine("SAFEPROG Arg[{0}] = [{1}]", i, args[i]);
      return 0;
    }
  }
}
