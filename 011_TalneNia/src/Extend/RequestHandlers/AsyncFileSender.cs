/*
 * Streams a file to a client socket in fixed-size chunks while the file may still be growing. It
 * sends either one file, with an optional start offset and byte limit, or a series of numbered
 * ".ts" segment files read one after another. A start method opens the file, sizes the buffer and
 * sends the first chunk. Each later SendNextChunk call waits for enough data, reads one chunk and
 * sends it, either directly in blocking mode or, in async mode, by chaining through SendCallback.
 * The shared finished flag is set on short reads, send errors, a reached limit or 20 seconds
 * without data; the caller reads it through IsFinished and then calls Dispose.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Collections.Generic;
using NorveRix;

namespace TalneNia.Extend.RequestHandlers
{
    public class AsyncFileSender
    {
        /// <summary>
        /// originalFilename is the base from which segment names are built; currentFilename follows
        /// the file being read now and appears in error messages.
        /// </summary>
        private string originalFilename;
        private string currentFilename;
        private FileStream file;
        private FileStream dump;
        private bool finished;

        /// <summary>
        /// Placeholder buffer; both start methods replace it with one of blockSize bytes, and its
        /// length is the chunk size for every read.
        /// </summary>
        byte[] chunk = new byte[32];
        /// <summary>
        /// Bytes handed to the socket so far; compared against sendLimit to end a ranged send.
        /// </summary>
        private long totalSent;

        /// <summary>
        /// Maximum bytes to send; 0 means no limit.
        /// </summary>
        private int sendLimit;
        private NetworkStream networkStream;
        private bool multipartMode;

        /// <summary>
        /// Both start methods set this to false, so SendNextChunk sends synchronously and each call
        /// sends at most one chunk; further chunks need further calls.
        /// </summary>
        private bool doAsyncSend = true;
        private DateTime lastDataSent = DateTime.Now;

        /// <summary>
        /// A read goes ahead only when at least a chunk plus 64 KiB more exist past the current
        /// position, keeping reads back from the end of a file that may still be written.
        /// </summary>
        private int avoidLastBytes = 65536;
        /// <summary>
        /// Number of the next segment: "name.ts" is followed by "name-2.ts", "name-3.ts" and so on.
        /// </summary>
        private int nextChunk = 2;
        /// <summary>
        /// Every segment file used in multipart mode; Dispose deletes them all.
        /// </summary>
        private Queue<string> oldChunkFiles = new Queue<string>();

        public AsyncFileSender()
        {
            Logger.Debug("AsyncFileSender() will avoid the last " + avoidLastBytes + " bytes of file");
        }

        public long TotalSent()
        {
            return totalSent;
        }
        /// <summary>
        /// Closes the open streams and deletes each queued segment file, ignoring errors on each.
        /// In single-file mode the queue is empty, so nothing is deleted. Marks the sender
        /// finished.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (file != null)
                {
                    file.Close();
                }
                if (dump != null)
                {
                    dump.Close();
                }
            }
            catch(Exception e)
            {
            }

            foreach(string f in oldChunkFiles)
            {
                try
                {
                    File.Delete(f);
                }
                catch(Exception e)
                {
                }
            }

            file = null;
            finished = true;
        }
        /// <summary>
        /// Opens the file with read/write sharing so another process can keep appending, seeks to
        /// offset, limits the send to size bytes (0 for no limit) and sends the first chunk in
        /// blocking mode. Returns true; File.Open failures throw instead.
        /// </summary>
        public bool StreamTranscoded(Socket handler, string filename, int blockSize, long offset, int size)
        {
            this.originalFilename = filename;
            this.currentFilename = filename;

            file = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            finished = false;
            
            if (offset != 0)
            {
                file.Seek(offset, SeekOrigin.Begin);
            }
            sendLimit = size;

            chunk = new byte[blockSize];
            doAsyncSend = false;
            handler.Blocking = true;

            SendNextChunk(handler);
            
            return true;
        }

        /// <summary>
        /// Same setup without offset or limit, in multipart mode. The first file is queued after
        /// the first send, so Dispose deletes it too.
        /// </summary>
        public bool StreamMultipartNative(Socket handler, string filename, int blockSize)
        {
            multipartMode = true;
            this.originalFilename = filename;
            this.currentFilename = filename;

            file = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            finished = false;
            chunk = new byte[blockSize];
            doAsyncSend = false;
            handler.Blocking = true;

            SendNextChunk(handler);
            oldChunkFiles.Enqueue(filename);

            return true;
        }

        /// <summary>
        /// A sender also counts as finished once 20 seconds pass since the last successful read,
        /// even if no error was seen.
        /// </summary>
        public bool IsFinished()
        {
            if (lastDataSent.AddSeconds(20) < DateTime.Now)
            {
                Logger.Debug("Been quite a while since data sent. Assuming connection has gone.");
                finished = true;
            }
            return finished;
        }

        /// <summary>
        /// True in blocking mode or when a network stream is set; SendNextChunk only asks this in
        /// async mode, where it reduces to networkStream being non-null.
        /// </summary>
        public bool UsingNetworkStream()
        {
            if (networkStream != null)
            {
                return true;
            }
            if (!doAsyncSend)
            {
                return true;
            }
            return false;
        }
        public void SendNextChunk(Socket handler)
        {
            // Clips the last chunk of a ranged send: with sendLimit 1000, totalSent 900 and a
            // 256-byte buffer, chunkLength becomes 100.
            int chunkLength = chunk.Length;
            if ((sendLimit != 0) && ((totalSent + chunkLength) > sendLimit))
            {
                chunkLength = (int)(sendLimit - totalSent);
            }
            Console.WriteLine("SendNextChunk() chunkLength=" + chunkLength + ", totalSent=" + totalSent);
            int n = 0;
            bool switchedFiles = false;
            // Waits up to 100 × 100 ms (10 s) for the file to hold chunkLength bytes plus the 64
            // KiB margin past the current position; after the wait the read goes ahead regardless.
            for (int j = 0; j < 100; j++)
            {
                if ((file.Position + chunkLength) < (file.Length - avoidLastBytes))
                {
                    break;
                }

                if (multipartMode)
                {
                    // In multipart mode, the existence of the next segment file is taken to mean
                    // the current one is complete, so its tail can be read without keeping the
                    // margin.
                    string newfile = originalFilename.Replace(".ts", "-" + nextChunk + ".ts");
                    if (File.Exists(newfile))
                    {
                        // There is still a full chunk in the current file, so it is read normally
                        // below.
                        if ((file.Position + chunkLength) < file.Length)
                        {
                            break;
                        }
                        // Reads the remaining tail of the current file into the start of the
                        // buffer; the rest of the chunk comes from the next file at offset n.
                        n = file.Read(chunk, 0, chunkLength);
                        file.Close();

                        Logger.Debug("switching to next file: " + newfile);
                        string realNewFile = newfile;
                        file = File.Open(realNewFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        currentFilename = realNewFile;
                        oldChunkFiles.Enqueue(realNewFile);
                        switchedFiles = true;

                        nextChunk++;
                        break;
                    }
                }

                System.Threading.Thread.Sleep(100);
            }

            if (switchedFiles)
            {
                // The new segment may have only just been created; wait up to 50 × 100 ms (5 s)
                // for it to hold a full chunk.
                for (int i = 0; i < 50; i++)
                {
                    if ((file.Position + chunkLength) < (file.Length))
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }

            // Fills the buffer from n onward, so a chunk spanning two segment files goes out as
            // one send.
            n += file.Read(chunk, n, chunkLength - n);
            // A short read ends the stream, but any bytes that were read are still sent.
            if (n != chunkLength)
            {
                Logger.Error("Unable to read full chunk from " + currentFilename + ". Wanted " + chunkLength + " bytes, but only got " + n + " bytes. File length now=" + file.Length);
                finished = true;
                if (n <= 0)
                {
                    return;
                }
            }

            lastDataSent = DateTime.Now;

            if (!doAsyncSend)
            {
                // On a connected socket, a readable state is taken to mean the client has closed
                // the connection.
                if (handler.Poll(100, SelectMode.SelectRead))
                {
                    Logger.Error("SelectRead indicates end of stream");
                    finished = true;
                    return;
                }

                if(!handler.Poll(100, SelectMode.SelectWrite))
                {
                    Logger.Error("SelectWrite indicates write not possible");
                }

                Logger.Debug("About to send " + n + " bytes to client");
                // Blocking send of one chunk; a partial send ends the stream after counting what
                // went out.
                int sent = handler.Send(chunk, 0, n, SocketFlags.None);
                if (sent != n)
                {
                    Logger.Error("socket.Send() failed to send all bytes !!!!");
                    finished = true;
                }

                totalSent += sent;

                long bytesStillInFile = file.Length - file.Position;
                Logger.Debug("Streamed " + n + " bytes from transcoded file (using socket) (total " + totalSent + " bytes) (" + bytesStillInFile + " bytes still in file)");
                if (dump != null)
                {
                    dump.Write(chunk, 0, n);
                    dump.Flush();
                }

                // Ends a ranged send once the requested byte count has gone out.
                if ((sendLimit != 0) && (totalSent >= sendLimit))
                {
                    Logger.Debug("Send requested byte range. " + sendLimit + " bytes");
                    finished = true;
                    return;
                }
            }
            else
            {
                if (UsingNetworkStream())
                {
                    if (handler.Poll(100, SelectMode.SelectRead))
                    {
                        finished = true;
                        return;
                    }

                    networkStream.Write(chunk, 0, n);
                    totalSent += n;
                    Logger.Debug("Streamed " + n + " bytes from transcoded file (using netwriter) (total " + totalSent + " bytes)");
                    if (dump != null)
                    {
                        dump.Write(chunk, 0, n);
                        dump.Flush();
                    }
                    return;
                }

                // In async mode the callback counts the bytes and calls SendNextChunk again, so
                // chunks chain until a read or send fails.
                handler.BeginSend(chunk, 0, n, SocketFlags.None, new AsyncCallback(SendCallback), handler);

                if (dump != null)
                {
                    dump.Write(chunk, 0, n);
                    dump.Flush();
                }
            }

        }

        /// <summary>
        /// Completes a BeginSend. Any exception, including one from the next chained send, marks
        /// the sender finished.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                Socket handler = (Socket)ar.AsyncState;
                int sent = handler.EndSend(ar);
                totalSent += sent;
                if (sent < 1024)
                {
                    Logger.Debug("Streamed " + sent + " bytes from transcoded file (total " + totalSent + " bytes)        !!!!!!small delivery!!!!!");
                }
                else
                {
                    Logger.Debug("Streamed " + sent + " bytes from transcoded file (total " + totalSent + " bytes)");
                }

                SendNextChunk(handler);
                return;
            }
            catch (Exception e)
            {
                finished = true;
                Logger.Error("SendCallback error: " + e.ToString());
            }
        }
    }
}
