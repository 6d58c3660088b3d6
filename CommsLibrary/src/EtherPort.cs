/*
 * Talks to a laser controller over TCP. Each text command is wrapped in a binary frame, and one
 * framed reply is read back. Open connects to IPAddress:Port and asks for the prompt with an empty
 * query. SendCommand and every GetParam overload go through Transaction, which throttles, sends
 * through WriteLine, and then waits in ReadPacket for a reply that echoes the sequence number
 * WriteLine stamped. PacketToByteArray and ByteArrayToPacket convert between SocketPacket objects
 * and the wire layout: an 8-byte little-endian header, the payload, and one trailing byte. A
 * static mutex serializes Open, Close and Transaction, and the owning thread can re-enter it, so
 * nested calls from inside those methods work.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;

namespace CommsLibrary
{
    public class EtherPort : Device,  ISerial
    {
        const int maxPayloadLength = 3000;

        public string PromptText
        {
            get { return promptText; }
        }

        public int BaudRate
        {
            get { return baudrate; }
            // Setting is ignored; the getter always returns 115200.
            set { }
        }

        public int DelayBetweenBytes
        {
            get { return delayBetweenBytes; }
        }

        public string PortName
        {
            get { return portname; }
            // Setting is ignored; the name stays "Ethernet".
            set 
            {   
            }
        }

        public string IPAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }

        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        /// <summary>
        /// Write-only; when true, WriteLine puts a three-byte length header inside the payload,
        /// ahead of the command text.
        /// </summary>
        public bool Packetized
        {
            set { packetized = value; }
        }

        private string promptText = "";
        private int delayBetweenBytes;
        private int baudrate = 115200;
        private string portname = "Ethernet";
        private string ipAddress;
        private int port = 55000;
        private bool packetized = false;
        private TcpClient etherport;
        private NetworkStream stream;
        /// <summary>
        /// Static, so one mutex serializes every EtherPort instance in the process; each WaitOne
        /// needs a matching ReleaseMutex from the same thread.
        /// </summary>
        private static Mutex mutex = new Mutex();
        /// <summary>
        /// Incremented by every WriteLine, wrapping from 255 to 0, and stamped on the outgoing
        /// frame; a reply counts only when it echoes this value.
        /// </summary>
        private byte GetParamSeqNum = 0;
        public int minTimeBetweenQueries = 10;

        /// <summary>
        /// In-memory form of one frame; the header fields follow the wire byte order, and x and y
        /// are filled only for SystemInfo replies.
        /// </summary>
        private class SocketPacket
        {
            public ushort Signature;
            public ushort Length;
            public byte VersionID;
            public byte TagType;
            public byte SeqNum;
            public byte ChannelID;
            public byte[] Data;
            public int x;
            public int y; // position of spot on virtual display
            /// <summary>
            /// Builds an outgoing frame with the fixed signature, version 1, and a zeroed payload
            /// of the given length.
            /// </summary>
            public SocketPacket(ushort length)
            {
                Signature = 0xC7F6;
                Length = length;
                VersionID = 0x01;
                Data = new byte[length];
                x = y = 0;
            }
            public SocketPacket()
            {
                Signature = 0;
                Length = 0;
                VersionID = 0;
            }
        };

        /// <summary>
        /// WriteLine fills this queue with the echoed command, and ReadByte refills it from the
        /// next matching reply once it is empty.
        /// </summary>
        Queue<byte> replyQueue = new Queue<byte>();

        public EtherPort()
        {
            TypeOfDevice = DeviceType.EthernetLaser;
            DeviceInstance = 0;
        }

        public override void Open()
        {
            if (GetMutex())
            {
                // Both flags are set before connecting because the prompt query below goes through
                // Transaction, which returns false while Connected is false; the catch blocks
                // clear them again.
                Connected = IsOpen = true;

                try
                {
                    // A null address or a refused or unreachable host is caught below and leaves
                    // the port closed.
                    etherport = new TcpClient(ipAddress, port);
                    stream = etherport.GetStream();
                    stream.ReadTimeout = 5000;
                }
                catch (ArgumentNullException)
                { 
                    Connected = IsOpen = false;
                }
                catch (SocketException)
                { 
                    Connected = IsOpen = false;
                }

                if(Connected)
                {
                    Thread.Sleep(500);
                    // An empty query sends only a carriage return, and any reply text becomes the
                    // prompt; this works while the mutex is held because Transaction can take it
                    // again on the same thread.
                    if (GetParam("", out promptText))
                    {
                        if (PromptText != "")
                        {
                            // Keeps the text up to and including the first '>'. If there is no
                            // '>', IndexOf gives -1, so Substring(0, 0) leaves an empty string.
                            promptText = PromptText.Substring(0, PromptText.IndexOf(">") + 1);
                        }
                    }
                }
                ReleaseMutex();
            }
        }

        public override void Close()
        {
            if (GetMutex())
            {
                if (etherport != null)
                {
                    stream.Close();
                    etherport.Close();
                }
                // The flags are cleared even when no client was ever created, so Transaction
                // refuses to send afterwards.
                Connected = IsOpen = false;
                ReleaseMutex();
            }
        }

        public override bool SendCommand(string command)
        {
            string reply;
            return Transaction(command, out reply);
        }

        public bool Transaction(string command, out string reply)
        {
            bool success = false;
            SocketPacket myReply = null;
            reply = "";
            // Checked before the mutex is taken, so a closed port fails at once without waiting
            // for other instances.
            if (!Connected)
            {
                return false;
            }
            if (GetMutex())
            {
                // The mutex is released in finally, so a command with a character that WriteLine
                // cannot convert to a byte throws without leaving the mutex held.
                try
                {
                    // Example: with minTimeBetweenQueries at 10 and the last reply 4 ms ago,
                    // deltaMs is 4 and the thread sleeps 6 ms.
                    TimeSpan delta = System.DateTime.Now - LastReply;
                    int deltaMs = (int)delta.TotalMilliseconds;
                    if (deltaMs < minTimeBetweenQueries)
                    {
                        Thread.Sleep(minTimeBetweenQueries - deltaMs);
                    }


                    command = command.Trim();
                    WriteLine(command);

                    if (etherport != null && etherport.Connected)
                    {
                        try
                        {
                            if (ReadPacket(out myReply))
                            {
                                LastReply = System.DateTime.Now;
                                // A reply carrying an older sequence number is treated as a
                                // failure and is not retried.
                                if (GetParamSeqNum == myReply.SeqNum)
                                {
                                    success = true;
                                }
                                else
                                {
                                    success = false;
                                }
                            }
                            else
                            {
                                success = false;
                            }
                        }
                        catch (TimeoutException)
                        {
                            success = false;
                        }
                        catch (Exception)
                        {
                            // Any other read error closes the port; Close takes the mutex this
                            // thread already holds.
                            Close();
                            success = false;
                        }
                        if (success)
                        {
                            // Data is a zero-filled 3000-byte array, so decoding all of it and
                            // trimming '\0' leaves just the payload text.
                            reply = Encoding.ASCII.GetString(myReply.Data).Trim('\0');
                        }
                    }
                    else
                    {
                        success = false;
                    }
                }
                finally
                {
                    ReleaseMutex();
                }
            }
            return success;
        }

        private bool ReadPacket(out SocketPacket replyPacket)
        {
            byte[] replyBytes = new byte[maxPayloadLength];
            int numBytesRead = 0;
            int offset = 0;
            // One five-second budget, starting here, covers both the header and the payload, so a
            // slow header leaves less time for the payload.
            DateTime sendtime = System.DateTime.Now;
            replyPacket = new SocketPacket(maxPayloadLength);
            foreach (byte b in replyBytes)
            {
                replyBytes[b] = 0;
            }
            TimeSpan timeout = System.DateTime.Now - sendtime;
            // Polls DataAvailable every 10 ms instead of blocking, so a silent device ends the
            // loop at the time limit.
            while (numBytesRead < 8 && timeout.TotalSeconds < 5)
            {
                if (stream.DataAvailable)
                {
                    replyBytes[numBytesRead++] = (byte)stream.ReadByte();
                }
                else
                {
                    Thread.Sleep(10);
                }
                timeout = System.DateTime.Now - sendtime;
            }
            if (numBytesRead == 8)
            {
                // The length is little-endian in bytes 2 and 3; one is added so the trailing byte
                // is read too. Example: 0x05, 0x00 gives 6 bytes to read.
                int payloadLength = replyBytes[2] + (replyBytes[3] << 8);
                payloadLength++;
                // Rejects a frame that would reach the end of the buffer. Example: a Length of
                // 2991 gives 2992 + 8 = 3000, which fails.
                if (payloadLength + 8 < maxPayloadLength)
                {
                    numBytesRead = 0;
                    while (numBytesRead < payloadLength && timeout.TotalSeconds < 5)
                    {
                        if (stream.DataAvailable)
                        {
                            replyBytes[8 + numBytesRead++] = (byte)stream.ReadByte();
                        }
                        else
                        {
                            Thread.Sleep(10);
                        }
                        timeout = System.DateTime.Now - sendtime;
                    }
                    if (numBytesRead == payloadLength)
                    {
                        // The offset is 0 here and the bound above matches ByteArrayToPacket's own
                        // check, so a false result can only come from a wrong signature.
                        if (ByteArrayToPacket(replyBytes, offset, ref replyPacket))
                        {
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the transaction succeeded and the reply is non-empty; param holds
        /// the reply text either way.
        /// </summary>
        public override bool GetParam(string query, out string param)
        {
            if (Transaction(query, out param))
            {
                if (param != "")
                {
                    return true;
                }
            }
            return false;
        }

        public override bool GetParam(string query, out int param)
        {
            string text;
            param = 0;
            // If the query fails, TryParse never runs and param stays 0; a parse failure also
            // leaves 0.
            return GetParam(query, out text) && int.TryParse(text, out param);
        }

        public override bool GetParam(string query, out float param)
        {
            string text;
            param = 0;
            // float.TryParse uses the current culture's number format, so the decimal separator in
            // the reply must match it.
            return GetParam(query, out text) && float.TryParse(text, out param);
        }

        /// <summary>
        /// Writes the signature and length little-endian, then four single header bytes, then the
        /// payload, and leaves one final byte 0 for the caller to set. Example: Length 4 gives a
        /// 13-byte buffer.
        /// </summary>
        private static byte[] PacketToByteArray(SocketPacket obj)
        {
            byte[] buf = new byte[obj.Length + 9];

            buf[0] = (byte)(obj.Signature);
            buf[1] = (byte)(obj.Signature >> 8);
            buf[2] = (byte)(obj.Length);
            buf[3] = (byte)(obj.Length >> 8);
            buf[4] = obj.VersionID;
            buf[5] = obj.TagType;
            buf[6] = obj.SeqNum;
            buf[7] = obj.ChannelID;
            for (int i = 0; i < obj.Length; i++)
            {
                buf[i + 8] = obj.Data[i];
            }

            return buf;
        }

        // arr should represent an object, offset is the position within the array that the object begins and obj is a reference to the object we wish to populate
        // assumes that arr is a valid
        bool ByteArrayToPacket(byte[] arr, int offset, ref SocketPacket obj)
        {
            int payloadLength;
            bool success = true;
            // Rebuilds the signature from two little-endian bytes: 0xF6 followed by 0xC7 gives
            // 0xC7F6.
            obj.Signature = arr[offset + 1];
            obj.Signature = (ushort)((obj.Signature << 8) + arr[offset]);
            if (obj.Signature != 0xC7F6)
            {
                // return if not valid
                return false;
            }
            obj.Length = arr[offset + 3];
            obj.Length = (ushort)((obj.Length << 8) + arr[offset + 2]);
            // If the frame would run past the buffer, only the bytes that fit are copied and false
            // is returned, but the header fields are still filled in.
            if (offset + obj.Length + 9 >= maxPayloadLength)
            {
                // return if packet length goes past buffer size
                payloadLength = maxPayloadLength - offset - 9;
                success = false;
            }
            else
            {
                payloadLength = obj.Length;
            }
            obj.VersionID = arr[offset + 4];
            obj.TagType = arr[offset + 5];
            obj.SeqNum = arr[offset + 6];
            obj.ChannelID = arr[offset + 7];
            for (int i = 0; i < payloadLength; i++)
            {
                obj.Data[i] = arr[i + offset + 8];
            }
            // SystemInfo replies carry a position in their first two payload bytes.
            if (obj.TagType == (byte)PacketTags.SystemInfo)
            {
                obj.x = obj.Data[0];
                obj.y = obj.Data[1];
            }
            return success;
        }

        public void WriteLine(string command)
        {
            // Stamped even when the port turns out to be disconnected and nothing is written.
            LastQuery = System.DateTime.Now;
            command += '\r';
            byte[] buf = new byte[(ushort)command.Length + 9];
            // Example: "ABC" becomes "ABC\r" of length 4; when packetized, the payload is 7 bytes:
            // two zeros, Data[2] = 7, then the text.
            int payloadLength = packetized ? command.Length + 3 : command.Length;
            SocketPacket pack = new SocketPacket((ushort)payloadLength);
            if (packetized)
            {
                pack.Data[0] = 0; pack.Data[1] = 0;
                pack.Data[2] = (byte)(command.Length + 3);
                for (int i = 3; i < command.Length + 3; i++)
                {
                    pack.Data[i] = Convert.ToByte(command[i-3]);
                }
            }
            else
            {
                for (int i = 0; i < command.Length; i++)
                {
                    pack.Data[i] = Convert.ToByte(command[i]);
                }
            }
            GetParamSeqNum++;
            pack.SeqNum = GetParamSeqNum;
            
            buf = PacketToByteArray(pack);
            // The byte reserved by PacketToByteArray after the payload is set to 0xFF.
            buf[payloadLength + 8] = 0xFF;


            if (etherport != null && etherport.Connected)
            {
                try
                {   // ensure data is flushed before it is sent to the device and that the queue is cleared
                    while (stream.DataAvailable)
                    {
                        stream.ReadByte();
                    }
                    replyQueue.Clear();
                    stream.Write(buf, 0, buf.Length);
                    // Trimming drops the appended carriage return, so the echo in the queue holds
                    // only the command text.
                    command = command.Trim();
                    foreach (char c in command) // prime the reply queue with the transmitted characters to be dequeued first
                    {
                        replyQueue.Enqueue((byte)c);
                    }
                }
                catch (Exception)
                {
                    // A failure while draining or writing closes the port, which marks it
                    // disconnected for later transactions.
                    Close();
                }
            }

        }

        public string ReadLine()
        {
            return "";
        }

        public void WriteByte(char x)
        {
        }

        /// <summary>
        /// Queued bytes are served first; only an empty queue makes it wait for one reply frame.
        /// </summary>
        public int ReadByte()
        {
            if (replyQueue.Count == 0)
            {
                SocketPacket replyPacket = null;
                if (etherport != null && etherport.Connected)
                {
                    try
                    {
                        if (ReadPacket(out replyPacket))
                        {
                            LastReply = System.DateTime.Now;
                            if (GetParamSeqNum == replyPacket.SeqNum)
                            {
                                int i = 0;
                                // Copies exactly Length bytes, so the zero padding in Data is not
                                // queued.
                                while (i < replyPacket.Length)
                                {
                                    replyQueue.Enqueue(replyPacket.Data[i++]);
                                }
                            }
                        }
                    }
                    catch (TimeoutException)
                    {

                    }
                    catch (Exception)
                    {
                        Close();
                    }
                }
            }

            if (replyQueue.Count > 0)
            {
                return replyQueue.Dequeue();
            }

            // Thrown when nothing is queued and no matching reply arrived, including when the port
            // is not connected.
            throw new TimeoutException();
        }
        public bool GetMutex()
        {
            // Waits with no time limit and returns true once the mutex is owned.
            return mutex.WaitOne();
        }
        public void ReleaseMutex()
        {
            mutex.ReleaseMutex();
        }
    }
}
