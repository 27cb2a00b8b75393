/*
 * Writes a timestamp, a tab and the formatted message to Trace, swallowing any exception such as a
 * bad format.
 */
using System;

namespace FenviLia
{
  internal class OutputMessage
  {
    public static void WriteLine(string format, params object[] arg)
    {
      try
      {
        System.Diagnostics.Trace.Write(DateTime.Now + "\t");
        System.Diagnostics.Trace.WriteLine(string.Format(format, arg));
      }
      catch  {}
    }
  }
}
