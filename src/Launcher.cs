/*
 * Prepares and starts SAFEPROG.exe from the launcher's own folder. SetLanguage maps a language
 * code to a country code and writes it into a structured-storage settings file.
 * GetSafeProgSettingsFileName derives that file's path from properties of mwt.st1 and the
 * executable's file version. LaunchAndWait starts the executable with the project file and blocks
 * until it exits. The folder found in the constructor is the only shared state, and every storage
 * object is opened and released within a single call.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace FenviLia
{
  class Launcher
  {
    /// <summary>
    /// Each value is used as an index into countryCodes, so English yields "001" and Deutsch "049";
    /// a new language needs a member and a code at the same position.
    /// </summary>
    enum SupportedLanguage { English=0, Deutsch=1 };

    string[] countryCodes = { "001", "049" };
    
    string myPath;
      
    public Launcher()
    {
      // Called from Program.Main, the calling assembly is this program itself, so myPath is the
      // launcher's folder, where SAFEPROG.exe and mwt.st1 are looked for.
      myPath = new FileInfo(Assembly.GetCallingAssembly().Location).DirectoryName;
    }
    
    /// <summary>
    /// Accepts "en" or "de" in any case; anything else is logged and returns false before any file
    /// is touched. Returns true only when the settings file exists and the country code was written
    /// to it.
    /// </summary>
    public bool SetLanguage(string languageString)
    {
      SupportedLanguage supportedLanguage = SupportedLanguage.English;
      switch (languageString.ToLower())
      {
        case "en":
          supportedLanguage = SupportedLanguage.English;
          break;
        
        case "de":
          supportedLanguage = SupportedLanguage.Deutsch;
          break;
        
        default:
          OutputMessage.WriteLine("Error: Invalid language string \"{0}\".", languageString);
          return false;
      }
      
      // For example "DE" lowers to "de", selects Deutsch (1) and logs "049".
      OutputMessage.WriteLine("Selected language: {0}.", countryCodes[(int)supportedLanguage]);
      
      // The path is built even when the manifest or version lookups fail, using placeholder folder
      // names, so the existence check below is what catches those cases.
      string propertySetFile = GetSafeProgSettingsFileName();
      bool success = false;
      
      if (File.Exists(propertySetFile))
      {
        OutputMessage.WriteLine(@"Modifying settings file ""{0}""", propertySetFile);
        success = SetSafeProgUILanguage(propertySetFile,countryCodes[(int)supportedLanguage]);
      }
      else
      {
        OutputMessage.WriteLine("Error: Settings file \"{0}\" not found.", propertySetFile);
      }
      
      return success;
    }

    /// <summary>
    /// Returns false when SAFEPROG.exe is missing or cannot be started, and true once the started
    /// process has exited; its exit code is not examined.
    /// </summary>
    public bool LaunchAndWait(string projectFile)
    {
      string fileSafeProgExe = GetSafeProgExeFileName();
      if (fileSafeProgExe.Length == 0)
        return false;

      // Quoting keeps a path with spaces as one argument, e.g. C:\My Projects\a.prj becomes "C:\My
      // Projects\a.prj"; a value that already starts with a quote is left as is.
      if (projectFile.Contains(" ") && (!projectFile.StartsWith(@"""")))
      {
        projectFile = @"""" + projectFile + @"""";
      }      
      
      try
      {
        Process process = new Process();
        process.StartInfo.FileName = fileSafeProgExe;
        process.StartInfo.WorkingDirectory = Path.GetDirectoryName(fileSafeProgExe);
        process.StartInfo.Arguments = projectFile;
        OutputMessage.WriteLine(@"Starting ""{0}"" {1}", fileSafeProgExe, projectFile);
        process.Start();
        // Wait until SafeProg is closed
        process.WaitForExit();
      }
      catch (Exception exception)
      {
        OutputMessage.WriteLine(@"Error starting ""{0}"" {1}" + "\n" + "{2}", fileSafeProgExe, projectFile, exception.Message);
        return false;
      } 

      return true;
    }
    
    /// <summary>
    /// Builds CommonApplicationData\provider\product\version\Properties.st1. A manifest property
    /// that cannot be read keeps its placeholder, and an exception leaves every value not yet set
    /// at its placeholder, so a path is returned in every case.
    /// </summary>
    string GetSafeProgSettingsFileName()
    {
      // Settings file:
      // <CommonApplicationData>\<Vendor>\<Product>\<Manifest version>_<SafeProg version>\Properties.st1
      
      string safeProgVersion  = "???";
      string manifestVersion  = "?.?";
      string manifestProduct  = "[Product]";
      string manifestProvider = "[Vendor]";

      try
      {
        FileInfo manifest = new FileInfo( Path.Combine( myPath, "mwt.st1" ) );
        
        if ( manifest.Exists )
        {
          string temp;
          // Each read replaces a placeholder only when it returns a string property; the numbers
          // are property IDs inside mwt.st1.
          if ( ReadSafeProgStringProperty( manifest.FullName, 5, out temp ) )
            manifestVersion = temp;
          
          if ( ReadSafeProgStringProperty( manifest.FullName, 100000, out temp ) )
            manifestProduct = temp;
          
          if ( ReadSafeProgStringProperty( manifest.FullName, 100500, out temp ) )
            manifestProvider = temp;
        }
        else
          OutputMessage.WriteLine( "Error: file \"{0}\" not found", manifest.FullName );

        // If SAFEPROG.exe is missing, this logs that error again and GetVersionInfo receives an
        // empty path; any resulting exception is caught below.
        FileVersionInfo safeProgInfo = FileVersionInfo.GetVersionInfo( GetSafeProgExeFileName() );
        
        // Use the private part of the file version
        
        safeProgVersion = safeProgInfo.FilePrivatePart.ToString();
      }
      catch ( Exception e )
      {
        OutputMessage.WriteLine( "Error in getSafeProgSettingsFileName: {0}", e.Message );
      }

      // Dots become underscores, so manifest version "2.1" with file private part 7 gives the
      // folder "2_1_7".
      string safeProgVersionString  = manifestVersion.Replace( ".", "_" ) + "_" + safeProgVersion;

      string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), manifestProvider);
      path = Path.Combine(path, manifestProduct);
      path = Path.Combine(path, safeProgVersionString);
      path = Path.Combine(path, "Properties.st1");

      return path;
    }
    
    /// <summary>
    /// Returns the full path of SAFEPROG.exe beside the launcher, or an empty string after logging;
    /// callers test Length rather than null.
    /// </summary>
    string GetSafeProgExeFileName()
    {
      string path = Path.Combine(myPath,"SAFEPROG.exe");
      if (File.Exists(path))
        return path;

      OutputMessage.WriteLine(@"Error: program file ""{0}"" not found.", path);              

      return string.Empty;
    }
    
    /// <summary>
    /// Opens the file for read/write with exclusive sharing, opens the property set by its format
    /// ID, writes the country code as a BSTR to property ID 6 and commits. A nonzero StgOpenStorage
    /// result returns false with no log entry; exceptions are logged and also return false.
    /// </summary>
    bool SetSafeProgUILanguage(string pathAndFilename, string countryCode)
    {
      bool success = false;
      IStorage storage = null;
      IPropertySetStorage storageAsPropertySetStorage = null;
      IPropertyStorage propertyStorage = null;
      
      try
      {
        const uint STGM_FLAGS = 0x00000002 | 0x00000010; // STGM_READWRITE | STGM_SHARE_EXCLUSIVE
        
        int returnCode = StorageNative.StgOpenStorage(pathAndFilename, null, STGM_FLAGS, IntPtr.Zero, 0, out storage);
        
        if (returnCode == 0)
        {
          storageAsPropertySetStorage = (IPropertySetStorage) storage;
          
          Guid guidUserDefinedProperties = new Guid("{20CA08E1-0201-11D2-8AEB-444553540001}");
          storageAsPropertySetStorage.Open(ref guidUserDefinedProperties, STGM_FLAGS, out propertyStorage);
          
          PROPSPEC[] propSpec = new PROPSPEC[1];
          propSpec[0].ulKind = 1; // PRSPEC_PROPID
          // With PRSPEC_PROPID the union carries the property ID itself, here 6, as a
          // pointer-sized integer.
          propSpec[0].unionmember = new IntPtr(6);
          
          PROPVARIANT[] propVariant = new PROPVARIANT[1];
          propVariant[0].VariantType = 8; // VT_BSTR
          // StringToBSTR allocates unmanaged memory, which FreeBSTR releases once the write is
          // committed.
          propVariant[0].unionmember = Marshal.StringToBSTR(countryCode);

          propertyStorage.WriteMultiple( 1, propSpec, propVariant, 2 );
          propertyStorage.Commit(0);
          Marshal.FreeBSTR(propVariant[0].unionmember);
          
          // Released innermost first; after an exception, the finally block releases what is left.
          Marshal.ReleaseComObject(propertyStorage);
          // Each reference is set to null after release so the finally block does not release it a
          // second time.
          propertyStorage = null;
          
          Marshal.ReleaseComObject(storageAsPropertySetStorage);
          storageAsPropertySetStorage = null;
          
          Marshal.ReleaseComObject(storage);
          storage = null;
          
          success = true;
        }
      }
      catch (Exception e)
      {
        OutputMessage.WriteLine("Error in setSafeProgUILanguage: {0}", e.Message);
      }
      finally
      {
        if (propertyStorage != null)
          Marshal.ReleaseComObject(propertyStorage);
        if (storageAsPropertySetStorage != null)
          Marshal.ReleaseComObject(storageAsPropertySetStorage);
        if (storage != null)
          Marshal.ReleaseComObject(storage);
      }
      
      return success;
    }

    /// <summary>
    /// Opens the file read-only with exclusive sharing and reads one property from the same
    /// property set. Returns true with the text only when the value is a BSTR; any other type, a
    /// failed open or an exception leaves propertyValue empty and returns false.
    /// </summary>
    bool ReadSafeProgStringProperty(string propertySetFile, int propertyID, out string propertyValue)
    {
      bool success = false;
      propertyValue = string.Empty;
      IStorage storage = null;
      IPropertySetStorage storageAsPropertySetStorage = null;
      IPropertyStorage propertyStorage = null;
      
      try
      {
        const uint STGM_FLAGS = 0x00000000 | 0x00000010; // STGM_READ | STGM_SHARE_EXCLUSIVE
        
        int returnCode = StorageNative.StgOpenStorage(propertySetFile, null, STGM_FLAGS, IntPtr.Zero, 0, out storage);
        
        if (returnCode == 0)
        {
          storageAsPropertySetStorage = (IPropertySetStorage) storage;
          
          Guid guidUserDefinedProperties = new Guid("{20CA08E1-0201-11D2-8AEB-444553540001}");
          storageAsPropertySetStorage.Open(ref guidUserDefinedProperties, STGM_FLAGS, out propertyStorage);
          
          PROPSPEC[] propSpec = new PROPSPEC[1];
          propSpec[0].ulKind = 1; // PRSPEC_PROPID
          propSpec[0].unionmember = new IntPtr(propertyID);
          
          PROPVARIANT[] propVariant = new PROPVARIANT[1];
          
          propertyStorage.ReadMultiple( 1, propSpec, propVariant );
          
          if (propVariant[0].VariantType == 8) // VT_BSTR
          {
            propertyValue = Marshal.PtrToStringBSTR(propVariant[0].unionmember);
            success = true;
          }
          
          Marshal.ReleaseComObject(propertyStorage);
          propertyStorage = null;
          
          Marshal.ReleaseComObject(storageAsPropertySetStorage);
          storageAsPropertySetStorage = null;
          
          Marshal.ReleaseComObject(storage);
          storage = null;
        }
      }
      catch (Exception e)
      {
        OutputMessage.WriteLine("Error in readSafeProgStringProperty: {0}", e.Message);
      }
      finally
      {
        if (propertyStorage != null)
          Marshal.ReleaseComObject(propertyStorage);
        if (storageAsPropertySetStorage != null)
          Marshal.ReleaseComObject(storageAsPropertySetStorage);
        if (storage != null)
          Marshal.ReleaseComObject(storage);
      }
      
      return success;
    }
    
  }
}
