/*
 * Declares the COM structured-storage types Launcher uses. StgOpenStorage opens a compound file as
 * IStorage, which is cast to IPropertySetStorage to open a property set as IPropertyStorage. Its
 * ReadMultiple and WriteMultiple methods exchange PROPSPEC and PROPVARIANT arrays with the native
 * code. Interface methods are bound by their position in the native method table rather than by
 * name, so their order must not change and members cannot be removed from the middle.
 */
using System;
using System.Runtime.InteropServices;

namespace FenviLia
{
  // -----------------------------------------------------------------
  // property storage
  // -----------------------------------------------------------------

  [StructLayout(LayoutKind.Sequential)]
  public struct PROPSPEC
  {
    /// <summary>
    /// A value of 1 selects PRSPEC_PROPID, where unionmember holds the numeric property ID; 0 would
    /// mean it points to a property name string.
    /// </summary>
    public uint ulKind;       // kind of property
    public IntPtr unionmember;
  }
    
  /// <summary>
  /// Laid out to match the native PROPVARIANT: an 8-byte tag block followed by the value union at
  /// offset 8, two pointers wide, so an element takes 16 bytes in 32-bit and 24 in 64-bit.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack=8)] 
  public struct PROPVARIANT
  {   
    public ushort VariantType;         // variant type (check possible values at MSDN)
    public byte wReserved1;
    public byte wReserved2;
    /// <summary>
    /// The three reserved fields fill the tag block to 8 bytes (2+1+1+4), putting unionmember at
    /// offset 8.
    /// </summary>
    public uint wReserved3;
    /// <summary>
    /// Only pointer-sized values are read here, which is enough for the BSTR strings this program
    /// reads and writes.
    /// </summary>
    public IntPtr unionmember;
    /// <summary>
    /// Gives the union its second pointer, so each array element has the native size and
    /// ReadMultiple writes element n at the offset managed code expects.
    /// </summary>
    public IntPtr unionmemberSecondWord;
  }
  
  [ComImport, 
	InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
	Guid("00000138-0000-0000-C000-000000000046")] 
  public interface IPropertyStorage
  {
    /// <summary>
    /// cpspec sizes both arrays through SizeParamIndex=0, and [Out] copies the filled PROPVARIANT
    /// values back. The methods return void because a failing HRESULT is turned into an exception.
    /// </summary>
    void ReadMultiple( [In] uint cpspec, 
    				   [In, MarshalAs(UnmanagedType.LPArray, 
    				                  SizeParamIndex=0)] PROPSPEC[] rgpspec, 
    				   [Out, MarshalAs(UnmanagedType.LPArray, 
    				                  SizeParamIndex=0)] PROPVARIANT[] rgpropvar);
      
    /// <summary>
    /// propidNameFirst is the lowest ID to use for properties named by string; Launcher addresses
    /// properties by ID only.
    /// </summary>
    void WriteMultiple( [In] uint cpspec, 
                    [In, MarshalAs(UnmanagedType.LPArray, 
                                   SizeParamIndex=0)] PROPSPEC[] rgpspec,
                    [In, MarshalAs(UnmanagedType.LPArray, 
                                   SizeParamIndex=0)] PROPVARIANT[] rgpropvar, 
                    [In] uint propidNameFirst);
      
    void DeleteMultiple( [In] uint cpspec, 
    	                 [In, MarshalAs(UnmanagedType.LPArray, 
    	                                SizeParamIndex=0)] PROPSPEC[] rgpspec);
                             
    void ReadPropertyNames( [In] uint cpropid, 
                            [In, MarshalAs(UnmanagedType.LPArray, 
                                           SizeParamIndex=0)] uint[] rgpropid,
                            [Out, MarshalAs(UnmanagedType.LPArray,
                                            ArraySubType=UnmanagedType.LPWStr, 
                                            SizeParamIndex=0)] string[] rglpwstrName );
      
    void WritePropertyNames( [In] uint cpropid, 
                             [In, MarshalAs(UnmanagedType.LPArray, 
                                            SizeParamIndex=0)] uint[] rgpropid, 
                             [In, MarshalAs(UnmanagedType.LPArray, 
                                            ArraySubType=UnmanagedType.LPWStr,
                                            SizeParamIndex=0)] string[] rglpwstrName );
      
    void DeletePropertyNames( [In] uint cpropid, 
    	                      [In, MarshalAs(UnmanagedType.LPArray, 
    	                                     SizeParamIndex=0)] uint[] rgpropid);
    
    void Commit( [In] uint grfCommitFlags );
    
    void Revert();
  }// IPropertyStorage

  /// <summary>
  /// Obtained by casting an IStorage, which makes the runtime query the same COM object for this
  /// interface.
  /// </summary>
  [ComImport, 
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("0000013A-0000-0000-C000-000000000046")]
  public interface IPropertySetStorage 
  {
    void Create( [In] ref Guid rfmtid, 
                 [In] ref Guid pClsid, 
                 [In] uint grfFlags, 
                 [In] uint grfMode, 
                 [MarshalAs(UnmanagedType.Interface)] out IPropertyStorage ppprstg);
    
    /// <summary>
    /// grfMode takes the same STGM flags Launcher uses for the file, and the property set must
    /// already exist, since this only opens it.
    /// </summary>
    void Open( [In] ref Guid rfmtid, 
               [In] uint grfMode, 
               [MarshalAs(UnmanagedType.Interface)] out IPropertyStorage ppprstg);
    
    void Delete( [In] ref Guid rfmtid );
  }

  /// <summary>
  /// Launcher only casts this object to IPropertySetStorage; none of the methods listed here are
  /// called in this program.
  /// </summary>
  [ComImport, 
    ComConversionLoss, 
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("0000000B-0000-0000-C000-000000000046")]
  public interface IStorage 
  {
    void CreateStream( [In, MarshalAs(UnmanagedType.LPWStr)] String pwcsName, 
                       [In] uint grfMode, 
                       [In] uint reserved1, 
                       [In] uint reserved2, 
                       [MarshalAs(UnmanagedType.Interface)] out System.Runtime.InteropServices.ComTypes.IStream ppstm );
    
    void OpenStream( [In, MarshalAs(UnmanagedType.LPWStr)] String pwcsName, 
                     [In] IntPtr reserved1, 
                     [In] uint grfMode, 
                     [In] uint reserved2, 
                     [MarshalAs(UnmanagedType.Interface)] out System.Runtime.InteropServices.ComTypes.IStream ppstm );
    
    void CreateStorage( [In, MarshalAs(UnmanagedType.LPWStr)] String pwcsName, 
                         [In] uint grfMode,
                         [In] uint reserved1, 
                         [In] uint reserved2, 
                         [MarshalAs(UnmanagedType.Interface)] out IStorage ppstg );
    
    void OpenStorage( [In, MarshalAs(UnmanagedType.LPWStr)] String pwcsName, 
                       [In, MarshalAs(UnmanagedType.Interface)] IStorage pstgPriority, 
                       [In] uint grfMode, 
                       [In] IntPtr snbExclude, 
                       [In] uint reserved, 
                       [MarshalAs(UnmanagedType.Interface)] out IStorage ppstg );
    
    void CopyTo( [In] uint ciidExclude, 
                  [In, MarshalAs(UnmanagedType.LPArray, 
                                 SizeParamIndex=0)] Guid[] rgiidExclude, 
                  [In] IntPtr snbExclude,
                  [In, MarshalAs(UnmanagedType.Interface)] IStorage pstgDest );

    void MoveElementTo( [In, MarshalAs(UnmanagedType.LPWStr)] String pwcsName, 
                         [In,  MarshalAs(UnmanagedType.Interface)]  IStorage pstgDest, 
                         [In, MarshalAs(UnmanagedType.LPWStr)] String pwcsNewName, 
                         [In] uint grfFlags );

    void Commit( [In] uint grfCommitFlags );
    
    void Revert();
  }

  internal class StorageNative
  {
    /// <summary>
    /// Returns the HRESULT as an int instead of throwing, and Launcher treats only 0 (S_OK) as
    /// success. Launcher passes null, zero and 0 for the priority storage, the exclusion list and
    /// the reserved value.
    /// </summary>
    [DllImport("ole32.dll")]
    public extern static int StgOpenStorage( [MarshalAs(UnmanagedType.LPWStr)] string pwcsName, 
                                             IStorage pstgPriority, 
                                             uint grfMode, 
                                             IntPtr snbExclude, 
                                             uint reserved, 
                                             out IStorage ppstgOpen);       
  }
}
