/*
 * Tests FenviLia.exe end to end by copying the built installation into a fresh temporary folder
 * and starting the copy under mono with its output captured. The constructor also writes an
 * mwt.st1 manifest naming a vendor unique to the test instance, so the settings file lands in a
 * folder no other run shares. Dispose deletes both folders. Tests check the exit code, FenviLia's
 * messages, and the lines the SafeProg stub prints once it is started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace FenviLia.Tests
{
  /// <summary>
  /// Runs FenviLia.exe as a user does, from a copy of the built installation whose manifest names
  /// a vendor of the test's own, so the settings file it writes lies in a folder of its own.
  /// </summary>
  public class FenviLiaTests : IDisposable
  {
    /// <summary>
    /// Read from the test assembly's metadata. First throws if no InstallFolder entry exists.
    /// </summary>
    static readonly string installFolder = typeof(FenviLiaTests).Assembly
      .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "InstallFolder").Value;

    /// <summary>
    /// Header line that both the manifest and the settings file begin with.
    /// </summary>
    const string PropertySet = "[{20CA08E1-0201-11D2-8AEB-444553540001}]\n";

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. xUnit builds one instance per test, so
    /// each test gets its own folder and vendor.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "FenviLia test " + Guid.NewGuid().ToString("N"));
    readonly string vendor = "FenviLiaTest" + Guid.NewGuid().ToString("N");

    string VendorFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), vendor);
    /// <summary>
    /// The missing-settings test expects this exact path in FenviLia's error message, so it must
    /// match where FenviLia looks.
    /// </summary>
    string SettingsFile => Path.Combine(VendorFolder, "SafeProg", "2_1_7", "Properties.st1");

    public FenviLiaTests()
    {
      Directory.CreateDirectory(folder);
      foreach (string file in Directory.GetFiles(installFolder))
        File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
      // Key 100500 carries the unique vendor, which decides VendorFolder.
      File.WriteAllText(Path.Combine(folder, "mwt.st1"),
        PropertySet + "5=2.1\n100000=SafeProg\n100500=" + vendor + "\n");
    }

    public void Dispose()
    {
      Directory.Delete(folder, true);
      // The vendor folder exists only if a test wrote settings or FenviLia created it.
      if (Directory.Exists(VendorFolder))
        Directory.Delete(VendorFolder, true);
    }

    /// <summary>
    /// A project file in the test folder, with EvraRel.ini in the project's folder where a language
    /// is given.
    /// </summary>
    string Project(string language = null)
    {
      string project = Path.Combine(folder, "a.prj");
      // Left empty because only the file's existence matters; a missing project gives exit code 1.
      File.WriteAllText(project, "");
      if (language != null)
      {
        // EvraRel.ini sits in a folder named after the project without its extension: a.prj
        // becomes a.
        Directory.CreateDirectory(Path.Combine(folder, "a"));
        File.WriteAllText(Path.Combine(folder, "a", "EvraRel.ini"), "[Options]\nLanguage=" + language + "\n");
      }
      return project;
    }

    void WriteSettings(string countryCode)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
      File.WriteAllText(SettingsFile, PropertySet + "6=" + countryCode + "\n");
    }

    (int ExitCode, string Output) Run(params string[] args)
    {
      // Each argument is quoted so a path with spaces, such as "my project.prj", stays one
      // argument.
      ProcessStartInfo start = new ProcessStartInfo("mono",
        string.Join(" ", new[] { Path.Combine(folder, "FenviLia.exe") }.Concat(args).Select(a => "\"" + a + "\"")));
      start.UseShellExecute = false;
      start.RedirectStandardOutput = true;
      // Routes trace output to standard output so FenviLia's messages appear in the captured text.
      start.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
      using (Process process = Process.Start(start))
      {
        // Reading to the end before WaitForExit keeps a full output pipe from blocking the child
        // forever.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
      }
    }

    [Fact]
    public void LaunchStartsSafeProgWithTheProjectFileAsOneArgument()
    {
      string project = Path.Combine(folder, "my project.prj");
      File.WriteAllText(project, "");

      var (exitCode, output) = Run(project);

      Assert.Equal(0, exitCode);
      Assert.Contains("SAFEPROG Arg[0] = [" + project + "]", output);
      // A second argument would mean the quoted path was split at its space.
      Assert.DoesNotContain("SAFEPROG Arg[1]", output);
      Assert.Contains("Done.", output);
    }

    [Theory]
    [InlineData(new string[0], "Usage:")]
    [InlineData(new[] { "a.prj", "b.prj", "c.prj" }, "Usage:")]
    [InlineData(new[] { "/?" }, "Usage:")]
    [InlineData(new[] { "-?" }, "Usage:")]
    [InlineData(new[] { "a.prj", "b.prj" }, "Missing language argument")]
    [InlineData(new[] { "missing.prj" }, "missing.prj\" not found.")]
    public void WrongArgumentsGiveExitCode1(string[] args, string message)
    {
      var (exitCode, output) = Run(args);

      Assert.Equal(1, exitCode);
      Assert.Contains(message, output);
      Assert.DoesNotContain("SAFEPROG started", output);
    }

    [Theory]
    [InlineData("de", "Selected language: 049.")]
    [InlineData("fr", "Error: Invalid language string \"fr\".")]
    [InlineData(null, "Directory does not exist")]
    public void LanguageComesFromEvraRelIni(string language, string message)
    {
      string project = Project(language);

      var (exitCode, output) = Run(project);

      Assert.Equal(0, exitCode);
      Assert.Contains(message, output);
      // Only "de" is accepted. "fr" is rejected and a missing ini gives a directory error, yet
      // SafeProg still starts in both cases.
      Assert.Equal(language == "de", output.Contains("Selected language"));
      Assert.Contains("SAFEPROG Arg[0] = [" + project + "]", output);
    }

    [Theory]
    [InlineData("/l:de", "PROJECT", "001", "049")]
    [InlineData("PROJECT", "-l:EN", "049", "001")]
    [InlineData("/l:en", null, "049", "001")]
    public void LanguageOptionWritesTheSettingsFile(string first, string second, string before, string after)
    {
      string project = Project();
      WriteSettings(before);

      // Null drops the absent second argument. PROJECT is a placeholder because attribute data
      // must be constant.
      var (exitCode, output) = Run(new[] { first, second }.Where(a => a != null).Select(a => a.Replace("PROJECT", project)).ToArray());

      Assert.Equal(0, exitCode);
      Assert.Contains("6=" + after, File.ReadAllText(SettingsFile));
      // With the option alone, only the settings are written and SafeProg is not started.
      Assert.Equal(second != null, output.Contains("SAFEPROG Arg[0] = [" + project + "]"));
    }

    [Fact]
    public void MissingSettingsFileLeavesTheLaunchGoingOn()
    {
      string project = Project();

      // No WriteSettings call, so the settings file is absent. The run still exits 0 and starts
      // SafeProg.
      var (exitCode, output) = Run("/l:de", project);

      Assert.Equal(0, exitCode);
      Assert.Contains("Error: Settings file \"" + SettingsFile + "\" not found.", output);
      Assert.Contains("SAFEPROG Arg[0] = [" + project + "]", output);
    }

    [Fact]
    public void IniFileReadsWhatItWrote()
    {
      string path = Path.Combine(folder, "new.ini");
      IniFile ini = new IniFile(path);

      ini.WriteValue("Options", "Language", "de");

      Assert.Equal("de", ini.ReadValue("Options", "Language"));
      // A key that was never written reads as an empty string, not null.
      Assert.Equal("", ini.ReadValue("Options", "Missing"));
    }
  }
}
