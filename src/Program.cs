/*
 * Command-line entry point that takes a project file and an optional /l:xx or -l:xx language
 * option in either order. When no option is given, it falls back to the Language value in an
 * EvraRel.ini found beside the project. It then sets the language through Launcher, starts
 * SAFEPROG with the project and waits for it to exit. Returns 0 on success and 1 on a reported
 * error or a usage request.
 */
using System;
using System.IO;
using System.Reflection;

namespace FenviLia
{
  class Program
  {
    static int Main(string[] args)
    {
      // Get executing assembly
      string executingAssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
      
      // Create new launcher
      Launcher launcher = new Launcher();
      
      // Check arguments
      string languageString = string.Empty;
      // A value of -1 marks an argument not found; the project index is derived from the language
      // index further down.
      int argIndexLanguageString = -1;
      string projectFile = string.Empty;
      int argIndexProjectFile = -1;
      
      OutputMessage.WriteLine("====== {0} started. ======", executingAssemblyName);
      for (int i=0; i<args.Length; ++i)
        OutputMessage.WriteLine("Arg[{0}] = [{1}]", i, args[i]);

      if ((args.Length == 0) || (args.Length > 2))
      {
        OutputMessage.WriteLine("Error: wrong number of arguments.");
        OutputMessage.WriteLine("Usage: {0} [/l:{{en|de}}] <project file>", executingAssemblyName);
        return 1;
      }
      
      if (args.Length == 1)
      {
        if ((args[0].ToLower().Equals(@"/?")) || (args[0].ToLower().Equals(@"-?")))
        {
          OutputMessage.WriteLine("Usage: {0} [/l:{{en|de}}] <project file>", executingAssemblyName);
          return 1;
        }
      }
      
      // Check first and second arguments
      for (int i=0;i<2;++i)
      {
        // Only arguments exactly five characters long are checked, and only the first match is
        // kept; e.g. "/L:DE" lowers to "/l:de" and gives "de". The code itself is validated later
        // by SetLanguage.
        if ((args.Length > i) && (languageString.Length == 0))
        {
          if (args[i].Length != "/l:en".Length)
            continue;
          
          string argLower = args[i].ToLower();
          
          if (argLower.StartsWith("/l:") || argLower.StartsWith("-l:"))
          {
            languageString = argLower.Substring("/l:".Length,2);
            argIndexLanguageString = i;
          }
        }
      }

      // With two arguments one of them must be the language argument
      if ((args.Length == 2) && (argIndexLanguageString == -1))
      {
        OutputMessage.WriteLine("Error: Missing language argument.");
        OutputMessage.WriteLine("Usage: {0} [/l:{{en|de}}] <project file>", executingAssemblyName);
        return 1;
      }
      
      // Detect project file argument
      argIndexProjectFile = (argIndexLanguageString+1) % 2;
      // The project file takes the other slot: a language option at 0 gives 1, and one at 1 or
      // none (-1) gives 0. A lone language option therefore leaves projectFile empty, so only the
      // language is set and 0 is returned.
      if (args.Length > argIndexProjectFile)
      {
        projectFile = args[argIndexProjectFile];
      }
            
      // If language can not be selected via command line option then
      // try to read selected language from the project file
      if ((projectFile.Length > 0) && (languageString.Length == 0))
      {
        languageString = ReadLanguageStringFromIniFile(projectFile);
      }
      
      // Set language in the settings file
      if (0 < languageString.Length)
      {
        // The result is not checked, so a failed language change still goes on to the launch.
        launcher.SetLanguage(languageString);
      }
      
      // Start 
      if (projectFile.Length > 0)
      {
        try
        {
          // FileInfo is built inside the try because an invalid path can throw here, which then
          // returns 1.
          FileInfo fileInfo = new FileInfo(projectFile);
          if (fileInfo.Exists)
          {
            if (!launcher.LaunchAndWait(projectFile))
              return 1;
          }
          else
          {
            OutputMessage.WriteLine(@"Project file ""{0}"" not found.", fileInfo.FullName);
            return 1;
          }
        }
        catch (Exception exception)
        {
          OutputMessage.WriteLine(@"Start Launcher Exception: ""{0}""", exception.ToString());
          return 1;
        }
      }
      
      // Exit
      OutputMessage.WriteLine("Done.");
      return 0;
    }
    
    /// <summary>
    /// Looks for EvraRel.ini in a folder named after the project file without extension, next to
    /// the project file, e.g. C:\p\a.prj gives C:\p\a\EvraRel.ini.
    /// </summary>
    static string ReadLanguageStringFromIniFile(string projectFile)
    {
      // Returns an empty string when the folder or ini file is missing or any step throws;
      // ReadValue also gives an empty string for an absent key, so the caller then sets no
      // language.
      string languageString = string.Empty;
      
      try
      {
        FileInfo projectFileInfo = new FileInfo(projectFile);
        DirectoryInfo projectFileDirectory = new DirectoryInfo(Path.Combine(projectFileInfo.DirectoryName,Path.GetFileNameWithoutExtension(projectFileInfo.FullName)));
        if (projectFileDirectory.Exists)
        {
          projectFileInfo = new FileInfo(Path.Combine(projectFileDirectory.FullName,"EvraRel.ini"));
          if (projectFileInfo.Exists)
          {
            OutputMessage.WriteLine(@"Reading language from file ""{0}""", projectFileInfo.FullName);
            IniFile ini = new IniFile(projectFileInfo.FullName);
            languageString = ini.ReadValue("Options","Language");
          }
          else
          {
            OutputMessage.WriteLine(@"File not found: ""{0}""", projectFileInfo.FullName);
          }
        }
        else
        {
          OutputMessage.WriteLine(@"Directory does not exist: ""{0}""", projectFileDirectory.FullName);
        }
      }
      catch (Exception exception)
      {
        OutputMessage.WriteLine(@"Error in readLanguageStringFromIniFile: {0}", exception.Message);
      }
      
      return languageString;
    }
  }
}
