/*
 * Client side of a request and reply protocol over a local named pipe to a service process. Each
 * public method opens its own connection and packs a header of a fixed magic value, this process's
 * id and a command code. It then appends the command's arguments and writes one message. Except
 * for hello, it then reads one reply message whose 32-bit status sits at byte offset 12. No state
 * is shared between calls beyond constants, so calls can be made in any order. getList also
 * decodes a run of UTF-16 strings from the reply and hands each record to a callback supplied by
 * the caller.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace IviClientUi
{
    class CommToService
    {
        /// <summary>
        /// Pipe name on the local machine ("." server); the service must listen under this same
        /// name for any call here to connect.
        /// </summary>
        private const string pipeName = "momClient8f4bd";

        /// <summary>
        /// Command codes are written as the third header word. Values 5 and 6 are skipped, so
        /// E_CMD_HALLO is 0, GET_ALOG_CONFIG is 7 and SET_ALOG_CONFIG is 8.
        /// </summary>
        private enum E_CMD : int
        {
            E_CMD_HALLO,
            E_CMD_CHECK_PASSWORD,
            E_CMD_GET_LIST,
            E_CMD_SET_CONFIG,
            E_CMD_SAVE_CONFIG,
            E_CMD_GET_ALOG_CONFIG = 7,
            E_CMD_SET_ALOG_CONFIG,
        }

        /// <summary>
        /// Setting kinds sent as the inf argument of getList. UNKNOWN is -1, and getInfCode never
        /// produces it.
        /// </summary>
        private enum E_INF : int
        {
            E_SETTING_INF_WLAN,
            E_SETTING_INF_APP,
            E_SETTING_INF_PROXY,
            E_SETTING_INF_VPN,
            E_SETTING_INF_UNKNOWN = -1,
        }
        private const string kindStringWlan = "WLAN";
        private const string kindStringProxy = "Proxy";
        private const string kindStringVPN = "VPN";
        private const string kindStringAppInstall = "AppInstall";
        private const string kindStringUnkown = "unknown";
        /// <summary>
        /// Maps a kind string to its E_INF code by exact, case-sensitive comparison: "Proxy" gives
        /// 2, "VPN" gives 3 and "AppInstall" gives 1. An unmatched or null string leaves code at 0,
        /// the same value as WLAN.
        /// </summary>
        public static int getInfCode(string aInf)
        {
            int code = 0;

            if (string.Compare(aInf, kindStringWlan) == 0)
            {
                code = (int)E_INF.E_SETTING_INF_WLAN;
            }
            else if (string.Compare(aInf, kindStringProxy) == 0)
            {
                code = (int)E_INF.E_SETTING_INF_PROXY;
            }
            else if (string.Compare(aInf, kindStringVPN) == 0)
            {
                code = (int)E_INF.E_SETTING_INF_VPN;
            }
            else if (string.Compare(aInf, kindStringAppInstall) == 0)
            {
                code = (int)E_INF.E_SETTING_INF_APP;
            }
            return code;
        }

        /// <summary>
        /// Announces this process to the service with a 12-byte message and reads no reply. The
        /// result is always 0 unless creating the stream or Connect throws, and that exception
        /// reaches the caller.
        /// </summary>
        static public int hello()
        {
            using (NamedPipeClientStream stream = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Impersonation))
            {
                using (BinaryWriter w = new System.IO.BinaryWriter(stream))
                {

                    // Bytes 8 to 11 stay zero, which is the E_CMD_HALLO code, so the command word
                    // needs no separate write.
                    byte[] sendb = new byte[12] { 0x78, 0x56, 0x34, 0x12, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
                    System.Diagnostics.Process prc = System.Diagnostics.Process.GetCurrentProcess();
                    uint magic = 0x12345678;
                    uint id = (uint)prc.Id;

                    // Packs magic least significant byte first, giving 78 56 34 12. This is the
                    // layout BitConverter produces on a little-endian machine in the other
                    // methods.
                    sendb[3] = (byte)((magic & 0xff000000) >> 24);
                    sendb[2] = (byte)((magic & 0x00ff0000) >> 16);
                    sendb[1] = (byte)((magic & 0x0000ff00) >> 8);
                    sendb[0] = (byte)((magic & 0x000000ff) >> 0);

                    // The process id is packed the same way, so pid 4660 (0x1234) becomes 34 12 00
                    // 00.
                    sendb[7] = (byte)((id & 0xff000000) >> 24);
                    sendb[6] = (byte)((id & 0x00ff0000) >> 16);
                    sendb[5] = (byte)((id & 0x0000ff00) >> 8);
                    sendb[4] = (byte)((id & 0x000000ff) >> 0);

                    // Connect with no timeout blocks until the server pipe is available. It sits
                    // outside the try, so its failures propagate.
                    stream.Connect();
                    // Must follow Connect, because a pipe's read mode can only be set once it is
                    // connected.
                    stream.ReadMode = System.IO.Pipes.PipeTransmissionMode.Message;
                    // Write failures are swallowed, and the caller still gets 0.
                    try
                    {
                        w.Write(sendb);
                        w.Flush();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Writes the four bytes of aValue at aPos in machine byte order and returns the position
        /// just past them, so calls chain as pos = setSendBuffer(...). Writing past the end of
        /// aBuffer throws from BlockCopy.
        /// </summary>
        private static int setSendBuffer(byte[] aBuffer, int aPos, uint aValue)
        {
            byte[] ary = BitConverter.GetBytes(aValue);
            Buffer.BlockCopy(ary, 0, aBuffer, aPos, ary.Length);
            aPos+=ary.Length;
            return aPos;
        }

        /// <summary>
        /// Writes aString as UTF-16LE with no terminator and returns the new position, so "abc" at
        /// pos 12 fills bytes 12 to 17 and returns 18. The terminator comes from the zeroed bytes
        /// left in the new buffer.
        /// </summary>
        private static int setSendBuffer(byte[] aBuffer, int aPos, string aString)
        {
            byte[] ary = Encoding.Unicode.GetBytes(aString);
            Buffer.BlockCopy(ary, 0, aBuffer, aPos, ary.Length);
            aPos += ary.Length;
            return aPos;
        }



        /// <summary>
        /// Returns 0 when the service replies with status 0, and -2 when the connection attempt
        /// times out. Any other failure or a non-zero status gives -1.
        /// </summary>
        static public int checkPassword(string aPassword)
        {
            int ret = -1;
            using (NamedPipeClientStream stream = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Impersonation))
            {
                using (BinaryWriter w = new System.IO.BinaryWriter(stream))
                using (BinaryReader r = new System.IO.BinaryReader(stream))
                {
                    int pos = 0;

                    // Header is 12 bytes, which leaves 84 bytes, or 42 UTF-16 chars, for the
                    // password. A 42-char password fills the buffer with no room for a terminator,
                    // and a longer one throws from BlockCopy inside the try block, leaving ret -1.
                    byte[] sendb = new byte[96];
                    System.Diagnostics.Process prc = System.Diagnostics.Process.GetCurrentProcess();
                    uint magic = 0x12345678;
                    uint id = (uint)prc.Id;
                    // Header words go in at fixed offsets: magic at 0, process id at 4, command at
                    // 8, and the password then starts at 12.
                    uint cmd = (uint)E_CMD.E_CMD_CHECK_PASSWORD;

                    pos = setSendBuffer(sendb, pos, magic);
                    pos = setSendBuffer(sendb, pos, id);
                    pos = setSendBuffer(sendb, pos, cmd);

                    try
                    {
                        // Placed inside the try, so a null or too-long password ends in -1 instead
                        // of an exception.
                        pos = setSendBuffer(sendb, pos, aPassword);
                        // Waits up to 10000 ms for the server; on expiry it throws
                        // TimeoutException, which maps to -2 below.
                        stream.Connect(10000);
                        stream.ReadMode = System.IO.Pipes.PipeTransmissionMode.Message;
                        w.Write(sendb);
                        w.Flush();
                        // In message mode one Read returns at most one reply message, up to
                        // InBufferSize bytes; the rest of recvBuffer stays zero.
                        int bufferSize = stream.InBufferSize;
                        byte[] recvBuffer = new byte[bufferSize];
                        r.Read(recvBuffer, 0, bufferSize);
                        uint ret32 = BitConverter.ToUInt32(recvBuffer, 12);
                        if (ret32 == 0)
                        {
                            ret = 0;
                        }
                    }
                    catch (Exception e)
                    {
                        // A timeout is told by the exception's type, whatever the UI culture.
                        if (e is TimeoutException)
                        {
                            ret = -2;
                        }
                    }
                }
            }

            return ret;
        }



        /// <summary>
        /// Receives one list record as four strings, in the order they appear in the reply.
        /// </summary>
        public delegate void dataCallback(string aInf, string aTitle, string aDateTime, string aIndex);

        /// <summary>
        /// Asks the service for the records of kind inf (an E_INF code, as from getInfCode) and
        /// calls callback once per record, in order, before returning. Pipe and parsing exceptions
        /// after Connect are swallowed, so records already delivered stay delivered.
        /// </summary>
        static public int getList(dataCallback callback, uint inf)
        {
            int ret = -1;
            using (NamedPipeClientStream stream = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Impersonation))
            {
                using (BinaryWriter w = new System.IO.BinaryWriter(stream))
                using (BinaryReader r = new System.IO.BinaryReader(stream))
                {
                    int pos = 0;

                    byte[] sendb = new byte[96];
                    System.Diagnostics.Process prc = System.Diagnostics.Process.GetCurrentProcess();
                    uint magic = 0x12345678;
                    uint id = (uint)prc.Id;
                    uint cmd = (uint)E_CMD.E_CMD_GET_LIST;

                    pos = setSendBuffer(sendb, pos, magic);
                    pos = setSendBuffer(sendb, pos, id);
                    pos = setSendBuffer(sendb, pos, cmd);
                    // inf takes bytes 12 to 15 of the request; the rest of the 96 bytes stay zero.
                    pos = setSendBuffer(sendb, pos, inf);

                    stream.Connect();
                    stream.ReadMode = System.IO.Pipes.PipeTransmissionMode.Message;
                    try
                    {
                        w.Write(sendb);
                        w.Flush();
                        int bufferSize = stream.InBufferSize;
                        byte[] recvBuffer = new byte[bufferSize];
                        r.Read(recvBuffer, 0, bufferSize);
                        // Records start at byte 16, just past the status word at 12.
                        pos = 12;
                        uint ret32 = BitConverter.ToUInt32(recvBuffer, pos);
                        pos += 4;

                        // Each record is four NUL-terminated UTF-16 strings: kind, title,
                        // date-time and index. A record "WLAN", "T", "D", "1" takes 10 + 4 + 4 + 4
                        // = 22 bytes, so the next record begins 22 bytes later.
                        while (true)
                        {
                            // A zero UTF-16 unit where a record would start, that is an empty
                            // first string, ends the list.
                            if (BitConverter.ToUInt16(recvBuffer, pos) == 0)
                            {
                                break;
                            }

                            int startPos = pos;
                            int byteLength = 0;
                            /* get inf */
                            while (BitConverter.ToUInt16(recvBuffer, pos) != 0)
                            {
                                pos+=2;
                                byteLength+=2;
                            }

                            string strInf = Encoding.Unicode.GetString(recvBuffer, startPos, byteLength);
                            // Skips the terminator so pos points at the next string.
                            pos += 2;

                            /* get title */
                            byteLength = 0;
                            startPos = pos;

                            while (BitConverter.ToUInt16(recvBuffer, pos) != 0)
                            {
                                pos += 2;
                                byteLength += 2;
                            }

                            string strTitle = Encoding.Unicode.GetString(recvBuffer, startPos, byteLength);
                            pos += 2;

                            /* get strDateTime */
                            byteLength = 0;
                            startPos = pos;

                            while (BitConverter.ToUInt16(recvBuffer, pos) != 0)
                            {
                                pos += 2;
                                byteLength += 2;
                            }

                            string strDateTime = Encoding.Unicode.GetString(recvBuffer, startPos, byteLength);
                            pos += 2;

                            /* get index */
                            byteLength = 0;
                            startPos = pos;

                            while (BitConverter.ToUInt16(recvBuffer, pos) != 0)
                            {
                                pos += 2;
                                byteLength += 2;
                            }

                            string strIndex = Encoding.Unicode.GetString(recvBuffer, startPos, byteLength);
                            // The callback runs on this thread while the pipe is still open. An
                            // exception it throws is caught below and stops the loop.
                            callback(strInf, strTitle, strDateTime, strIndex);
                            // Moves past the index terminator to the start of the next record.
                            pos += 2;
                            byteLength = 0;
                            startPos = pos;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return ret;
        }



        /// <summary>
        /// Sends kind aInf and index aIndex to the service. Returns 0 if the reply status is 0,
        /// else -1.
        /// </summary>
        static public int setConfig(int aInf, int aIndex)
        {
            int ret = -1;
            using (NamedPipeClientStream stream = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Impersonation))
            {
                using (BinaryWriter w = new System.IO.BinaryWriter(stream))
                using (BinaryReader r = new System.IO.BinaryReader(stream))
                {
                    int pos = 0;

                    byte[] sendb = new byte[96];
                    System.Diagnostics.Process prc = System.Diagnostics.Process.GetCurrentProcess();
                    uint magic = 0x12345678;
                    uint id = (uint)prc.Id;
                    uint cmd = (uint)E_CMD.E_CMD_SET_CONFIG;
                    // The casts keep the bit pattern, so -1 is sent as 0xFFFFFFFF.
                    uint intInf = (uint)aInf;
                    uint intIndex = (uint)aIndex;
                    pos = setSendBuffer(sendb, pos, magic);
                    pos = setSendBuffer(sendb, pos, id);
                    pos = setSendBuffer(sendb, pos, cmd);
                    pos = setSendBuffer(sendb, pos, intInf);
                    pos = setSendBuffer(sendb, pos, intIndex);
                    // Connect waits with no timeout and sits outside the try, so its failures
                    // reach the caller.
                    stream.Connect();
                    stream.ReadMode = System.IO.Pipes.PipeTransmissionMode.Message;

                    try
                    {
                        w.Write(sendb);
                        w.Flush();
                        int bufferSize = stream.InBufferSize;
                        byte[] recvBuffer = new byte[bufferSize];
                        r.Read(recvBuffer, 0, bufferSize);
                        uint ret32 = BitConverter.ToUInt32(recvBuffer, 12);
                        if (ret32 == 0)
                        {
                            ret = 0;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return ret;
        }



            /// <summary>
            /// Returns the signed 32-bit value at reply offset 12 as is. If writing or reading
            /// fails after connecting, it returns 1.
            /// </summary>
            static public int getALogConfig()
            {
                int ret = 1;
                using (NamedPipeClientStream stream = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Impersonation))
                {
                    using (BinaryWriter w = new System.IO.BinaryWriter(stream))
                    using (BinaryReader r = new System.IO.BinaryReader(stream))
                    {
                        int pos = 0;

                        byte[] sendb = new byte[96];
                        System.Diagnostics.Process prc = System.Diagnostics.Process.GetCurrentProcess();
                        uint magic = 0x12345678;
                        uint id = (uint)prc.Id;
                        uint cmd = (uint)E_CMD.E_CMD_GET_ALOG_CONFIG;
                        pos = setSendBuffer(sendb, pos, magic);
                        pos = setSendBuffer(sendb, pos, id);
                        pos = setSendBuffer(sendb, pos, cmd);
                        stream.Connect();
                        stream.ReadMode = System.IO.Pipes.PipeTransmissionMode.Message;

                        try
                        {
                            w.Write(sendb);
                            w.Flush();
                            int bufferSize = stream.InBufferSize;
                            byte[] recvBuffer = new byte[bufferSize];
                            r.Read(recvBuffer, 0, bufferSize);
                            // Unlike the other commands, the value at offset 12 is returned itself
                            // rather than checked against zero.
                            ret = BitConverter.ToInt32(recvBuffer, 12);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                return ret;
            }


            /// <summary>
            /// Sends the flag as 1 or 0 in the fourth header word, bytes 12 to 15. Returns 0 if the
            /// reply status is 0, else -1.
            /// </summary>
            static public int setALogConfig(bool onlyOnWifi)
            {
                int ret = -1;
                using (NamedPipeClientStream stream = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Impersonation))
                {
                    using (BinaryWriter w = new System.IO.BinaryWriter(stream))
                    using (BinaryReader r = new System.IO.BinaryReader(stream))
                    {
                        int pos = 0;

                        byte[] sendb = new byte[96];
                        System.Diagnostics.Process prc = System.Diagnostics.Process.GetCurrentProcess();
                        uint magic = 0x12345678;
                        uint id = (uint)prc.Id;
                        uint cmd = (uint)E_CMD.E_CMD_SET_ALOG_CONFIG;
                        // true becomes 1 and false becomes 0.
                        uint ow = onlyOnWifi ? 1u : 0u;
                        pos = setSendBuffer(sendb, pos, magic);
                        pos = setSendBuffer(sendb, pos, id);
                        pos = setSendBuffer(sendb, pos, cmd);
                        pos = setSendBuffer(sendb, pos, ow);
                        stream.Connect();
                        stream.ReadMode = System.IO.Pipes.PipeTransmissionMode.Message;

                        try
                        {
                            w.Write(sendb);
                            w.Flush();
                            int bufferSize = stream.InBufferSize;
                            byte[] recvBuffer = new byte[bufferSize];
                            r.Read(recvBuffer, 0, bufferSize);
                            uint ret32 = BitConverter.ToUInt32(recvBuffer, 12);
                            if (ret32 == 0)
                            {
                                ret = 0;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                return ret;
            }

        }
}
