using System;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices.ComTypes;

namespace StructStorageInterface
{
    /// <summary>
    /// Reads and writes streams of the compound file at moFilePath. A node path maps to nested
    /// storages that end in one stream. Every call opens the file, walks the path and releases
    /// everything before it returns.
    /// </summary>
    public class MoStg
    {
        /// <summary>
        /// Process-wide and shared by all callers, so SetMoFilePath must run before any read or
        /// write.
        /// </summary>
        private static string moFilePath;

        /// <summary>
        /// Passed to Stat so the stream name is not allocated; only the size is used.
        /// </summary>
        private const int STATFLAG_NONAME = 1;

        public MoStg()
        {
        }

        /// <summary>
        /// Only these two values are named; any other return value is a failure code. Callers test
        /// for 0, so S_FALSE also counts as failure.
        /// </summary>
        [ComVisible(false)]
        public enum HRESULT : int
        {
            S_OK = 0,
            S_FALSE = 1
        }

        [Flags, ComVisible(false)]
        public enum STGM : int
        {
            STGM_READWRITE = 0x00000002,
            STGM_SHARE_DENY_NONE = 0x00000040,
            STGM_SHARE_EXCLUSIVE = 0x00000010,
        };

        /// <summary>
        /// Methods must stay in the IStorage vtable order. Only the leading four are declared, so
        /// inserting or reordering one would call the wrong slot. PreserveSig returns the HRESULT
        /// instead of throwing.
        /// </summary>
        [ComImport,
        ComVisible(false),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        Guid("0000000B-0000-0000-C000-000000000046")]
        public interface IStorage
        {
            [PreserveSig]
            HRESULT CreateStream(
                [MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
                STGM grfMode,
                int reserved1,
                int reserved2,
                out IStream ppstm);

            [PreserveSig]
            HRESULT OpenStream(
                [MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
                IntPtr reserved1,
                STGM grfMode,
                int reserved2,
                out IStream ppstm);

            [PreserveSig]
            HRESULT CreateStorage(
                [MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
                STGM grfMode,
                int reserved1,
                int reserved2,
                out IStorage ppstg);

            [PreserveSig]
            HRESULT OpenStorage(
                [MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
                IStorage pstgPriority,
                STGM grfMode,
                [MarshalAs(UnmanagedType.LPArray)] string[] snbExclude,
                int reserved,
                out IStorage ppstg);
        };

        [DllImport("ole32.dll")]
        public static extern HRESULT StgOpenStorage(
            [MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
            IStorage pstgPriority,
            STGM grfMode,
            [MarshalAs(UnmanagedType.LPArray)]
            string[] snbExclude,
            int reserved,
            out IStorage ppstgOpen);

        /// <summary>
        /// Set MO file path
        /// </summary>
        /// <param name="path">MO file path</param>
        public static void SetMoFilePath(string path)
        {
            moFilePath = path;
        }

        /// <summary>
        /// Write binary to MO file
        /// </summary>
        /// <param name="node">Target node name, delimiter is '\'. If you write SomeStorage/SomeStream, 'node' should be set 'somestorage\somestream'.
        /// Recommend upper level is in the storage.</param>
        /// <param name="buffer">buffer pointer</param>
        /// <param name="size">buffer size</param>
        /// <returns>Execution result [0: Succeed, minus value: Failed]</returns>
        public static int WriteMoBinaryValue(string node, byte[] buffer, int size)
        {
            // Return codes: -1 file not opened, -3 a storage on the path missing, -4 stream not
            // opened, -5 short write, -6 exception.
            int ret = -1;
            int level = 0;
            IStorage[] storageList = null;
            IStream istream = null;
            // Receives the byte count reported by IStream.Write; freed in finally on every path.
            IntPtr writeSizePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)));

            try
            {
                // Separate a node by '\'
                string[] pathArray = node.Split('\\');
                int deepLevel = pathArray.Count();
                if (deepLevel == 0)
                {   // If the node is just storage or stream.
                    deepLevel = 1;
                    pathArray[0] = node;
                }

                // Create a storage list.
                storageList = new IStorage[deepLevel + 1];
                // Slot 0 holds the root and slot n+1 the storage named by part n. For
                // "DMAcc\ServerID", the root opens storage DMAcc into slot 1, then stream ServerID
                // is opened under slot 1.
                if (MoStg.StgOpenStorage(moFilePath,
                                              null,
                                              STGM.STGM_READWRITE | STGM.STGM_SHARE_EXCLUSIVE,
                                              null,
                                              0,
                                              out storageList[level]) == HRESULT.S_OK)
                {
                    ret = -2;

                    bool errOccured = false;
                    // After this loop, level indexes the last storage opened, and pathArray[level]
                    // is the stream name.
                    for (; level < deepLevel - 1; level++)
                    {   // Open storage from the root level to under last.
                        if (storageList[level].OpenStorage(pathArray[level],
                                                                null,
                                                                STGM.STGM_READWRITE | STGM.STGM_SHARE_EXCLUSIVE,
                                                                null, 0,
                                                                out storageList[level + 1]) != HRESULT.S_OK)
                        {
                            ret = -3;
                            errOccured = true;
                            break;
                        }
                    }

                    if (!errOccured)
                    {   // Open stream under last storage.
                        ret = -4;
                        if (storageList[level].OpenStream(pathArray[level],
                                                                System.IntPtr.Zero,
                                                                STGM.STGM_READWRITE | STGM.STGM_SHARE_EXCLUSIVE,
                                                                0,
                                                                out istream) == HRESULT.S_OK)
                        {   // Write binary to MO file.
                            ret = -5;
                            // Writes size bytes, not buffer.Length, so size must not exceed the
                            // buffer length.
                            istream.Write(buffer, size, writeSizePtr);
                            if (size == Marshal.ReadInt32(writeSizePtr))
                            {   // Write succeed.
                                // Truncates the stream so older, longer content does not remain
                                // after the new bytes.
                                istream.SetSize(size);
                                ret = 0;  // Success
                            }
                            // Commit runs even after a short write.
                            istream.Commit(1);
                        }
                    }
                }
            }
            catch (Exception)
            {
                ret = -6;
            }
            finally
            {
                // Free COM instances, the stream first, also when a stream call threw.
                if (istream != null)
                    Marshal.FinalReleaseComObject(istream);
                for (; level >= 0; level--)
                {
                    // Walks back from the deepest slot opened. After a failed open, level still
                    // points at the last good storage, so that storage is released too. Null slots
                    // are skipped when the root failed to open.
                    if (storageList[level] != null)
                        Marshal.FinalReleaseComObject(storageList[level]);
                }

                Marshal.FreeCoTaskMem(writeSizePtr);
            }

            return ret;
        }

        /// <summary>
        /// Read binary from MO file
        /// </summary>
        /// <param name="node">Target node name, delimiter is '\'. If you write SomeStorage/SomeStream, 'node' should be set 'somestorage\somestream'.
        /// Recommend upper level is in the storage.</param>
        /// <param name="buffer">buffer pointer</param>
        /// <param name="readSize">read buffer size</param>
        /// <returns>Execution result [0: Succeed, minus value: Failed]</returns>
        public static int ReadMoBinaryValue(string node, out byte[] buffer, ref int readSize)
        {
            System.Runtime.InteropServices.ComTypes.STATSTG stg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            int ret = -1;
            int level = 0;
            IStorage[] storageList = null;
            IStream istream = null;
            buffer = null;
            readSize = 0;
            IntPtr readSizePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)));

            try
            {
                // Separate a node by '\'
                string[] pathArray = node.Split('\\');
                int deepLevel = pathArray.Count();
                if (deepLevel == 0)
                {   // If the node is just storage or stream.
                    deepLevel = 1;
                    pathArray[0] = node;
                }

                // Create a storage list.
                storageList = new IStorage[deepLevel + 1];
                // Reading also opens read-write with exclusive sharing, so it fails with -1 while
                // another handle holds the file.
                if (MoStg.StgOpenStorage(moFilePath,
                                              null,
                                              STGM.STGM_READWRITE | STGM.STGM_SHARE_EXCLUSIVE,
                                              null,
                                              0,
                                              out storageList[level]) == HRESULT.S_OK)
                {
                    ret = -2;

                    bool errOccured = false;
                    for (; level < deepLevel - 1; level++)
                    {   // Open storage from the root level to under last.
                        if (storageList[level].OpenStorage(pathArray[level],
                                                                null,
                                                                STGM.STGM_READWRITE | STGM.STGM_SHARE_EXCLUSIVE,
                                                                null, 0,
                                                                out storageList[level + 1]) != HRESULT.S_OK)
                        {
                            ret = -3;
                            errOccured = true;
                            break;
                        }
                    }

                    if (!errOccured)
                    {   // Open stream under last storage.
                        ret = -4;
                        if (storageList[level].OpenStream(pathArray[level],
                                                               System.IntPtr.Zero,
                                                               STGM.STGM_READWRITE | STGM.STGM_SHARE_EXCLUSIVE,
                                                               0,
                                                               out istream) == HRESULT.S_OK)
                        {
                            stg.cbSize = 0;
                            istream.Stat(out stg, STATFLAG_NONAME);
                            // A 0-byte stream is rejected here and returns -4, as is any size that
                            // does not fit an int-indexed array.
                            if (stg.cbSize > 0 && stg.cbSize < Int32.MaxValue)
                            {
                                int size = (int)stg.cbSize;
                                byte[] readBuffer = new byte[size];
                                ret = -5;
                                istream.Read(readBuffer, size, readSizePtr);
                                // readSize is set even after a short read, but buffer stays null
                                // then, so callers must check the return code.
                                readSize = size;
                                if (size == Marshal.ReadInt32(readSizePtr))
                                {
                                    buffer = readBuffer;
                                    ret = 0;  // Success
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                ret = -6;
            }
            finally
            {
                // Free COM instances, the stream first, also when a stream call threw.
                if (istream != null)
                    Marshal.FinalReleaseComObject(istream);
                for (; level >= 0; level--)
                {
                    if (storageList[level] != null)
                        Marshal.FinalReleaseComObject(storageList[level]);
                }

                Marshal.FreeCoTaskMem(readSizePtr);
            }

            return ret;
        }

        /// <summary>
        /// Save Unicode string to MO file (Invoke in Management Agent)
        /// </summary>
        /// <param name="node">Target node name(It use a prefix \Device\Vendor\MSFT\DMRoot\MyNode/), delimiter is '\'. If you write SomeStorage/SomeStream, 'node' should be set 'somestorage\somestream'.
        /// Recommend upper level is in the storage. </param>
        /// <param name="value">Unicode string</param>
        /// <returns>Execution result [0: Succeed, minus value: Failed]</returns>
        public static int WriteMoValue(string node, string value)
        {
            // Stored as UTF-8, not UTF-16, and size always equals the buffer length.
            byte[] buffer = Encoding.UTF8.GetBytes(value);
            // An empty string writes a 0-byte stream and succeeds, but ReadMoValue returns null
            // for it.
            int size = Encoding.UTF8.GetByteCount(value);

            return WriteMoBinaryValue(node, buffer, size);
        }

        /// <summary>
        /// Read Unicode string from MO file (Invoke in Management Agent)
        /// </summary>
        /// <param name="node">Target node name(It use a prefix \Device\Vendor\MSFT\DMRoot\MyNode/), delimiter is '\'. If you write SomeStorage/SomeStream, 'node' should be set 'somestorage\somestream'.
        /// Recommend upper level is in the storage. </param>
        /// <returns>Unicode string, return NULL if a node does not exist</returns>
        public static string ReadMoValue(string node)
        {
            string value = null;
            byte[] buf = null;
            int size = 0;

            // Null covers a missing node, a failed open and an empty stream alike.
            if (ReadMoBinaryValue(node, out buf, ref size) == 0 && size > 0)
            {
                value = Encoding.GetEncoding("utf-8").GetString(buf);
            }

            return value;
        }
    }
}
