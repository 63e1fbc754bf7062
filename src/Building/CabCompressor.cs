/*
 * Packs a list of files into one cabinet named data.cab, beside the given MSI path, by driving the
 * Windows cabinet library through its create, add-file, flush and destroy calls. The library does
 * no file or memory work itself: it calls back into the static methods here, which allocate with
 * Marshal.AllocHGlobal and serve file I/O through FileStream objects kept in a shared static table
 * keyed by counter-made handles. A handle comes from FileOpen, directly or through GetOpenInfo,
 * and the read, write, seek and close callbacks look it up there. CreateCab creates the context
 * before adding files and flushes before checking for the output. Its finally block destroys a
 * created context and disposes any stream left in the table.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using InstallerStudio.Core.Models;
using InstallerStudio.Core.Scanning;

namespace InstallerStudio.Core.Building;

/// <summary>
/// Instances hold only delegate fields; all file state is static, so the table and counter are
/// shared by every instance and every CreateCab call.
/// </summary>
public class CabCompressor : IDisposable
{
    /// <summary>
    /// Maps each handle given to the library to its open stream. FileOpen adds entries, FileClose
    /// removes them, and CreateCab disposes and clears any left over at the end of a run.
    /// </summary>
    private static readonly ConcurrentDictionary<IntPtr, FileStream> _openHandles = new();
    /// <summary>
    /// Interlocked.Increment makes the first handle 1 and keeps values unique across threads, so no
    /// handle equals the -1 that the callbacks return for failure.
    /// </summary>
    private static int _handleCounter = 0;

    /// <summary>
    /// The same delegate instances are handed to FCICreate and again to every FCIAddFile and
    /// FCIFlushCabinet call; CreateCab reassigns them on each run.
    /// </summary>
    private FciAllocDelegate _alloc = null!;
    private FciFreeDelegate _free = null!;
    private FciOpenDelegate _open = null!;
    private FciReadDelegate _read = null!;
    private FciWriteDelegate _write = null!;
    private FciCloseDelegate _close = null!;
    private FciSeekDelegate _seek = null!;
    private FciDeleteDelegate _delete = null!;
    private FciGetTempFileDelegate _getTemp = null!;
    private FciGetNextCabinetDelegate _getNext = null!;
    private FciStatusDelegate _status = null!;
    private FciGetOpenInfoDelegate _getOpenInfo = null!;
    private FciFilePlacedDelegate _filePlaced = null!;

    /// <summary>
    /// Returns a compression context, or zero on failure with the cause written into perf.
    /// </summary>
    [DllImport("cabinet.dll", EntryPoint = "FCICreate", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr FCICreate(
        ref ERF perf,
        FciFilePlacedDelegate pfnfiledest,
        FciAllocDelegate pfnalloc,
        FciFreeDelegate pfnfree,
        FciOpenDelegate pfnopen,
        FciReadDelegate pfnread,
        FciWriteDelegate pfnwrite,
        FciCloseDelegate pfnclose,
        FciSeekDelegate pfnseek,
        FciDeleteDelegate pfndelete,
        FciGetTempFileDelegate pfngettemp,
        ref CCAB pccab,
        IntPtr pv);

    /// <summary>
    /// Returns nonzero on success. pszFileName is the name stored inside the cabinet, while
    /// pszSourceFile is opened through the GetOpenInfo callback.
    /// </summary>
    [DllImport("cabinet.dll", EntryPoint = "FCIAddFile", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int FCIAddFile(
        IntPtr hfci,
        [MarshalAs(UnmanagedType.LPStr)] string pszSourceFile,
        [MarshalAs(UnmanagedType.LPStr)] string pszFileName,
        int fExecute,
        FciGetNextCabinetDelegate pfnGetNextCab,
        FciStatusDelegate pfnProgress,
        FciGetOpenInfoDelegate pfnOpenInfo,
        ushort typeCompress);

    [DllImport("cabinet.dll", EntryPoint = "FCIFlushCabinet", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int FCIFlushCabinet(
        IntPtr hfci,
        int fGetNextCab,
        FciGetNextCabinetDelegate pfnGetNextCab,
        FciStatusDelegate pfnProgress);

    [DllImport("cabinet.dll", EntryPoint = "FCIDestroy", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr FCIDestroy(IntPtr hfci);

    /// <summary>
    /// Maps the level to the 16-bit type FCIAddFile takes: the low bits pick the method and, for
    /// LZX (3), the high byte holds the window size. Medium gives (15 &lt;&lt; 8) | 3 = 3843 and
    /// High gives (21 &lt;&lt; 8) | 3 = 5379; any other value falls back to 1.
    /// </summary>
    private static ushort GetFciCompressionType(CompressionLevel level) => level switch
    {
        CompressionLevel.None => 0,           // tcompTYPE_NONE
        CompressionLevel.Low => 1,            // tcompTYPE_MSZIP
        CompressionLevel.Medium => (15 << 8) | 0x03, // LZX 15
        CompressionLevel.High => (21 << 8) | 0x03,   // LZX 21
        _ => 1
    };
    public void CreateCab(List<FileEntry> files, string msiPath,
        CompressionLevel compression = CompressionLevel.High)
    {
        // The cabinet is written into the MSI's folder; the current directory is used only when
        // GetDirectoryName gives null, such as for a root path.
        string outputDir = Path.GetDirectoryName(msiPath) ?? Environment.CurrentDirectory;
        string cabFileName = "data.cab";
        ushort fciCompressionType = GetFciCompressionType(compression);
        // cb and cbFolderThresh at int.MaxValue set the largest cabinet and folder sizes before
        // the library splits, stored in uint fields as 2147483647. szCabPath ends in a backslash
        // because the library joins it directly with szCab: outputDir C:\Out becomes C:\Out\ and
        // the cabinet lands at C:\Out\data.cab, the path checked after the flush.
        var ccab = new CCAB
        {
            cb = int.MaxValue,
            cbFolderThresh = int.MaxValue,
            iCab = 1,
            iDisk = 1,
            setID = 12345,
            szCab = cabFileName,
            szCabPath = outputDir.EndsWith('\\') ? outputDir : outputDir + "\\",
            szDisk = "Disk1"
        };

        // ERF with default values
        ERF erf = default;

        // Assign delegates to fields for proper lifetime (prevents GC)
        _alloc = MemAlloc;
        _free = MemFree;
        _open = FileOpen;
        _read = FileRead;
        _write = FileWrite;
        _close = FileClose;
        _seek = FileSeek;
        _delete = FileDelete;
        _getTemp = GetTempFile;
        _getNext = GetNextCabinet;
        _status = OnStatus;
        _getOpenInfo = GetOpenInfo;
        _filePlaced = OnFilePlaced;

        IntPtr hfci = IntPtr.Zero;

        try
        {
            // The library keeps these callbacks and calls them during later calls on this context.
            // pv is zero, and every callback ignores it.
            hfci = FCICreate(ref erf,
                _filePlaced,  // file placed callback
                _alloc, _free, _open, _read, _write, _close, _seek, _delete, _getTemp,
                ref ccab, IntPtr.Zero);

            if (hfci == IntPtr.Zero)
            {
                throw new Exception($"FCICreate failed: erfOper={erf.erfOper}, erfType={erf.erfType}");
            }

            // Files are added in list order. The first failure throws, and the finally block then
            // destroys the context and closes any open streams.
            foreach (var file in files)
            {
                int success = FCIAddFile(hfci,
                    file.SourcePath,
                    file.FileId,
                    0,
                    _getNext, _status, _getOpenInfo, fciCompressionType);

                if (success == 0)
                {
                    throw new Exception($"FCIAddFile failed: {file.SourcePath}");
                }
            }

            // fGetNextCab 0 closes the current cabinet without requesting another. On failure the
            // message carries the erfOper that the library recorded.
            int flushResult = FCIFlushCabinet(hfci, 0, _getNext, _status);

            if (flushResult == 0)
            {
                throw new Exception($"FCIFlushCabinet failed: {erf.erfOper}");
            }

            // Path.Combine gives the same path that szCabPath plus szCab produced, so a missing
            // file here means the flush did not write the expected cabinet.
            string cabPath = Path.Combine(outputDir, cabFileName);
            if (!File.Exists(cabPath))
            {
                throw new Exception("Cabinet not created!");
            }
        }
        finally
        {
            // The destroy runs before the table is emptied, so FileClose calls the library makes
            // during teardown still find their streams.
            if (hfci != IntPtr.Zero)
            {
                FCIDestroy(hfci);
            }
            // Disposes streams left open when an exception ended the run early. Clearing the
            // static table keeps the next CreateCab from seeing stale handles.
            foreach (var kvp in _openHandles)
            {
                kvp.Value.Dispose();
            }
            _openHandles.Clear();
        }
    }

    /// <summary>
    /// Only suppresses finalization; CreateCab releases the context and the streams itself.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Memory handed to the library comes from Marshal.AllocHGlobal and is returned through MemFree
    /// with the matching FreeHGlobal.
    /// </summary>
    private static IntPtr MemAlloc(int bytes) => Marshal.AllocHGlobal(bytes);
    private static void MemFree(IntPtr ptr) => Marshal.FreeHGlobal(ptr);

    /// <summary>
    /// Translates C runtime open flags. Any nonzero access bits in 0x0003 (write-only 1 or
    /// read-write 2) open for read-write, and 0x0100 (create) selects FileMode.Create, which
    /// truncates an existing file. A read-only open of a missing file reports error 2 and any
    /// exception reports 1; both return -1.
    /// </summary>
    private static IntPtr FileOpen(string pszFile, int oflag, int pmode, out int err, IntPtr pv)
    {
        try
        {
            bool write = (oflag & 0x0003) != 0;
            FileMode mode = (oflag & 0x0100) != 0 ? FileMode.Create : FileMode.Open;
            FileAccess access = write ? FileAccess.ReadWrite : FileAccess.Read;

            if (!write && !File.Exists(pszFile))
            {
                err = 2; // File not found
                return new IntPtr(-1);
            }

            // FileShare.Read lets other readers open the same file while this stream is open.
            var stream = new FileStream(pszFile, mode, access, FileShare.Read);
            IntPtr handle = new IntPtr(Interlocked.Increment(ref _handleCounter));
            _openHandles.TryAdd(handle, stream);
            err = 0;
            return handle;
        }
        catch
        {
            err = 1;
            return new IntPtr(-1);
        }
    }

    private static int FileRead(IntPtr hf, IntPtr memory, int cb, out int err, IntPtr pv)
    {
        if (_openHandles.TryGetValue(hf, out var stream))
        {
            // Reads into a managed buffer and copies only the bytes actually read to the library's
            // memory. At end of file, read is 0 and nothing is copied.
            var buffer = new byte[cb];
            int read = stream.Read(buffer, 0, cb);
            Marshal.Copy(buffer, 0, memory, read);
            err = 0;
            return read;
        }
        err = 1;
        return -1;
    }

    private static int FileWrite(IntPtr hf, IntPtr memory, int cb, out int err, IntPtr pv)
    {
        if (_openHandles.TryGetValue(hf, out var stream))
        {
            var buffer = new byte[cb];
            Marshal.Copy(memory, buffer, 0, cb);
            // A failed write (a full disk, say) is returned to the library as -1, which then
            // fails the call that CreateCab checks; an exception must not cross the native frame.
            try { stream.Write(buffer, 0, cb); }
            catch (IOException) { err = 1; return -1; }
            err = 0;
            return cb;
        }
        err = 1;
        return -1;
    }

    private static int FileClose(IntPtr hf, out int err, IntPtr pv)
    {
        // The handle leaves the table before Dispose runs, so it is released even when Dispose
        // throws.
        if (_openHandles.TryRemove(hf, out var stream))
        {
            // Disposing writes out what the stream still buffers, which can fail as a write can.
            try { stream.Dispose(); }
            catch (IOException) { err = 1; return -1; }
            err = 0;
            return 0;
        }
        err = 1;
        return -1;
    }

    private static int FileSeek(IntPtr hf, int dist, int seektype, out int err, IntPtr pv)
    {
        if (_openHandles.TryGetValue(hf, out var stream))
        {
            err = 0;
            // seektype is cast straight to SeekOrigin, so the C values 0, 1 and 2 map to Begin,
            // Current and End. The new position is returned cast to int.
            return (int)stream.Seek(dist, (SeekOrigin)seektype);
        }
        err = 1;
        return -1;
    }

    private static int FileDelete(string pszFile, out int err, IntPtr pv)
    {
        try
        {
            // Deleting a file that does not exist counts as success.
            if (File.Exists(pszFile)) File.Delete(pszFile);
            err = 0;
            return 0;
        }
        catch
        {
            err = 1;
            return -1;
        }
    }

    private static int GetTempFile(IntPtr pszTempName, int cbTempName, IntPtr pv)
    {
        try
        {
            string temp = Path.GetTempFileName();
            // The name is written as ANSI bytes followed by a terminating zero, converted as the
            // callbacks' string parameters are, so the library hands back the same path.
            // Path.GetTempFileName also creates the empty file on disk.
            IntPtr ansi = Marshal.StringToHGlobalAnsi(temp);
            try
            {
                // Measures the ANSI name up to its terminator: a 40-byte path gives length 40 and
                // a 41-byte array with the trailing zero.
                int length = 0;
                while (Marshal.ReadByte(ansi, length) != 0) length++;
                byte[] nameBytes = new byte[length + 1];
                Marshal.Copy(ansi, nameBytes, 0, nameBytes.Length);
                // The name is copied only when the bytes, including the terminator, fit in the
                // library's buffer. Otherwise 0 (FALSE) tells the library that no name was made.
                if (nameBytes.Length < cbTempName)
                {
                    Marshal.Copy(nameBytes, 0, pszTempName, nameBytes.Length);
                    return 1;
                }
            }
            finally { Marshal.FreeHGlobal(ansi); }
        }
        catch { }
        // Reached when the name did not fit or a step threw. When the name did not fit, the file
        // already made by GetTempFileName stays on disk.
        return 0;
    }

    /// <summary>
    /// Opens a source file for FCIAddFile and reports its timestamp and attributes in DOS form. The
    /// result is the handle from FileOpen cast to int, so the later read, seek and close callbacks
    /// find the stream in the table. A missing file gives -1 with err 2.
    /// </summary>
    private static int GetOpenInfo(string pszName, out ushort pdate, out ushort ptime,
        out ushort pattribs, out int err, IntPtr pv)
    {
        try
        {
            var info = new FileInfo(pszName);
            if (!info.Exists)
            {
                pdate = 0; ptime = 0; pattribs = 0; err = 2;
                return -1;
            }

            DateTime modified = info.LastWriteTime;
            // The DOS date packs years since 1980 into bits 9-15, the month into bits 5-8 and the
            // day into bits 0-4. The time packs the hour into bits 11-15, the minute into bits
            // 5-10 and halved seconds into bits 0-4, so 59 seconds is stored as 29.
            pdate = (ushort)(((modified.Year - 1980) << 9) | (modified.Month << 5) | modified.Day);
            ptime = (ushort)((modified.Hour << 11) | (modified.Minute << 5) | (modified.Second / 2));
            // 0x27 keeps ReadOnly (1), Hidden (2), System (4) and Archive (0x20) and drops every
            // other attribute.
            pattribs = (ushort)((int)info.Attributes & 0x27); // Keep essential attribs

            // Also call FileOpen to register the handle
            IntPtr handle = FileOpen(pszName, 0, 0, out err, IntPtr.Zero);
            if (handle == new IntPtr(-1)) return -1;

            return (int)handle;
        }
        catch
        {
            pdate = 0; ptime = 0; pattribs = 0; err = 1;
            return -1;
        }
    }

    private static int GetNextCabinet(IntPtr pccab, uint cbPrevCab, IntPtr pv)
    {
        // Single cabinet - always return 1 to continue
        return 1;
    }

    /// <summary>
    /// Progress reports are ignored, and every call returns 1.
    /// </summary>
    private static int OnStatus(uint typeStatus, uint cb1, uint cb2, IntPtr pv)
    {
        return 1;
    }

    /// <summary>
    /// Returns 1 for every placed file, whatever the arguments.
    /// </summary>
    private static int OnFilePlaced(IntPtr pccab, string pszFile, long cbFile, int fContinuation, IntPtr pv)
    {
        if (pccab != IntPtr.Zero)
        {
            try
            {
                Marshal.PtrToStructure<CCAB>(pccab);
            }
            catch { }
        }
        return 1;
    }

    // Structs
    [StructLayout(LayoutKind.Sequential)]
    internal struct CCAB
    {
        public uint cb;
        public uint cbFolderThresh;
        public uint cbReserveCFHeader;
        public uint cbReserveCFFolder;
        public uint cbReserveCFData;
        public int iCab;
        public int iDisk;
        public int fFailOnIncompressible;
        public ushort setID;
        /// <summary>
        /// Each string is marshaled as an inline 256-byte ANSI buffer, the struct's default
        /// character set, and a longer value is cut to fit.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szDisk;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szCab;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szCabPath;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ERF
    {
        /// <summary>
        /// The library fills this in when a call fails; CreateCab puts erfOper and erfType into its
        /// exception messages.
        /// </summary>
        public int erfOper;
        public int erfType;
        public int fError;
    }

    // Delegates
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate IntPtr FciAllocDelegate(int bytes);

    /// <summary>
    /// Every callback type is cdecl like the imported functions, and its string parameters are
    /// marshaled as ANSI.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FciFreeDelegate(IntPtr ptr);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate IntPtr FciOpenDelegate(string pszFile, int oflag, int pmode, out int err, IntPtr pv);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FciReadDelegate(IntPtr hf, IntPtr memory, int cb, out int err, IntPtr pv);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FciWriteDelegate(IntPtr hf, IntPtr memory, int cb, out int err, IntPtr pv);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FciCloseDelegate(IntPtr hf, out int err, IntPtr pv);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FciSeekDelegate(IntPtr hf, int dist, int seektype, out int err, IntPtr pv);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FciDeleteDelegate(string pszFile, out int err, IntPtr pv);

    /// <summary>
    /// The library supplies the buffer and its size. The callback writes a zero-terminated name
    /// into it and returns 1, or returns 0 when it made no name.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FciGetTempFileDelegate(IntPtr pszTempName, int cbTempName, IntPtr pv);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FciGetNextCabinetDelegate(IntPtr pccab, uint cbPrevCab, IntPtr pv);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FciStatusDelegate(uint typeStatus, uint cb1, uint cb2, IntPtr pv);

    /// <summary>
    /// The int result doubles as a file handle, so it must be a value the other file callbacks find
    /// in the table.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FciGetOpenInfoDelegate(string pszName, out ushort pdate,
        out ushort ptime, out ushort pattribs, out int err, IntPtr pv);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FciFilePlacedDelegate(IntPtr pccab, string pszFile, long cbFile,
        int fContinuation, IntPtr pv);
}
