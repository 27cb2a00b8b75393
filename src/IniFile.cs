using System.Text;
using System.Runtime.InteropServices;

namespace FenviLia
{
  public class IniFile
  {
    /// <summary>
    /// Full path of the INI file handed to every profile API call; a bare file name would make
    /// Windows look in the Windows directory.
    /// </summary>
    string path;

    [DllImport("kernel32")]
    static extern long WritePrivateProfileString(string section, string key,
                                                 string val, string filePath);
    [DllImport("kernel32")]
    static extern int GetPrivateProfileString(string section, string key, string def,
                                              StringBuilder retVal, int size, string filePath);

    /// <summary>
    /// Creates a new instance of IniFile.
    /// @param iniPath Path to the ini file.
    /// </summary>
    public IniFile(string iniPath)
    {
      path = iniPath;
    }

    /// <summary>
    /// Writes the specified value.
    /// @param section Section name the value to write belongs to.
    /// @param key Key to write the new value to.
    /// </summary>
    public void WriteValue(string section, string key, string value)
    {
      WritePrivateProfileString(section, key, value, this.path);
    }

    /// <summary>
    /// Reads the ini string from file.
    /// @param section Section name containing the key to read.
    /// @param key Key to read.
    /// </summary>
    public string ReadValue(string section, string key)
    {
      // The buffer holds 255 characters; a longer value comes back cut to 254 characters plus the
      // terminator.
      StringBuilder temp = new StringBuilder(255);
      // A missing file, section or key yields the empty default, so the caller sees "" rather than
      // an error.
      GetPrivateProfileString(section, key, string.Empty, temp, 255, this.path);
      return temp.ToString();
    }
  }
}
