/*
 * Reads a rolling log that another process may extend or roll over, following it through a
 * shared-memory description when a segment with the file's name can be opened. Without that
 * segment the class reads one plain file. Length prefers the total length from the description's
 * XML. Read retries short reads, and if data is still missing it switches to the first file in the
 * description. It then deletes tracked files the description no longer lists.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Native;
using NorveRix;

namespace Cassini
{
	public class RollingFile
	{
		private SharedMemoryHelper sharedMemoryHelper;
		private FileStream file;
		/// <summary>
		/// Names of the files being followed, starting with the constructor's filename; the first
		/// entry is compared against the description to detect a rollover.
		/// </summary>
		private List<string> previousFileList = new List<string>();


		private RollingFile(string filename)
		{
			sharedMemoryHelper = new SharedMemoryHelper();
			if (!sharedMemoryHelper.Open(filename))
			{
				// A null helper puts every member into single-file mode: no description lookups
				// and no deletions.
				sharedMemoryHelper = null;
			}

			file = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			previousFileList.Add(filename);
		}


		public static RollingFile Open(string filename)
		{
			RollingFile rollingFile = new RollingFile(filename);
			return rollingFile.file != null ? rollingFile : null;
		}


		public void Close()
		{
			if (file != null)
			{
				file.Close();
			}
			// Files are deleted only in shared-memory mode, and a failed delete is skipped so the
			// helper is still closed.
			if (sharedMemoryHelper != null)
			{
				foreach (string fn in previousFileList)
				{
					try
					{
						File.Delete(fn);
					}
					catch (Exception)
					{
						// just ignore it
					}
				}
				sharedMemoryHelper.Close();
			}
		}


		public long Position
		{
			get
			{
				return file.Position;
			}
		}


		public long Length
		{
			get
			{
				if (sharedMemoryHelper != null)
				{
					try
					{
						string filesXml = sharedMemoryHelper.GetDescription();
						XmlDocument xmlDoc = new XmlDocument();
						// Disabling the resolver keeps loading the description from fetching
						// external entities or DTDs.
						xmlDoc.XmlResolver = null;
						xmlDoc.LoadXml(filesXml);
						return long.Parse(xmlDoc.SelectSingleNode("/Files/Length").InnerText); // Note: Length is total length of all files in rolling log
					}
					catch (Exception)
					{
					}
				}
				// Any missing helper, parse failure or absent Length node falls back to the
				// current file's own length.
				return file.Length;
			}
		}


		public void Seek(long position, SeekOrigin origin)
		{
			if (sharedMemoryHelper != null)
			{
				try
				{
					string filesXml = sharedMemoryHelper.GetDescription();
					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.XmlResolver = null;
					xmlDoc.LoadXml(filesXml);
				}
				catch (Exception)
				{
				}
			}
			file.Seek(position, origin);
		}


		public int Read(byte[] buffer, int offset, int bytesToRead)
		{
			long currentPosition = file.Position;
			int bytesRead = file.Read(buffer, offset, bytesToRead);
			if (bytesRead != bytesToRead)
			{
				// a second chance to get all the data
				for (int i = 0; i < 5; i++)
				{
					// A retry happens only while the reported total extends past the requested
					// range. For example, suppose 100 bytes are asked for at position 1000 and 40
					// arrive. If Length exceeds 1100, the code waits 250 ms and reads the
					// remaining 60 bytes into offset + 40, for up to five attempts.
					if (currentPosition + bytesToRead < this.Length)
					{
						Logger.Debug("Doing second chance read... (requested " + bytesToRead + " bytes, but only got " + bytesRead + ")");
						Logger.Debug("file position now " + file.Position + ", file length now " + file.Length);
						int bytesLeftToRead = bytesToRead - bytesRead;
						Logger.Debug("Remaining bytes required=" + bytesLeftToRead);
						Thread.Sleep(250);
						int bytesNowRead = file.Read(buffer, offset + bytesRead, bytesLeftToRead);
						bytesRead += bytesNowRead;
						Logger.Debug("Got bytes=" + bytesNowRead);
						if (bytesRead == bytesToRead)
						{
							Logger.Debug("Got all remaining bytes: " + bytesRead);
							break;
						}
					}
				}
			}

			if (bytesRead != bytesToRead)
			{
				Logger.Debug("Not all bytes read");

				// the rolling log has probably rolled over, so we need to reopen new file/s
				FileStream oldFile = null;
				try
				{
					if (sharedMemoryHelper != null)
					{
						string filesXml = sharedMemoryHelper.GetDescription();
						XmlDocument xmlDoc = new XmlDocument();
						xmlDoc.XmlResolver = null;
						xmlDoc.LoadXml(filesXml);
						List<string> newFileList = new List<string>();
						XmlNode firstFileNode = xmlDoc.SelectSingleNode("/Files/File");
						// An unchanged first file means no rollover has happened, so the partial
						// count is returned as it is.
						if (firstFileNode != null && previousFileList.Count > 0 && firstFileNode.InnerText == previousFileList[0]) return bytesRead;
						// The old stream is set aside before the list is walked, so the first listed
						// file becomes the new current file.
						oldFile = file;
						file = null;
						XmlNodeList filenames = xmlDoc.SelectNodes("/Files/File");
						foreach (XmlNode filenameNode in filenames)
						{
							string newFilename = filenameNode.InnerText;
							newFileList.Add(newFilename);

							if (file == null)
							{
								file = File.Open(newFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

								// Only the first listed file is opened; the rest of the buffer is
								// filled from its start, and later names are just recorded.
								int newBytesRead = file.Read(buffer, offset + bytesRead, bytesToRead - bytesRead);
								bytesRead += newBytesRead;
							}
						}
						// An empty file list restores the old stream so the reader keeps working.
						if (file == null)
						{
							file = oldFile;
							return bytesRead;
						}
						if (oldFile != null) oldFile.Close();

						// free up memory we are no longer using
						foreach (string oldFilename in previousFileList)
						{
							// Only files dropped from the new list are deleted; failures are
							// ignored.
							if (!newFileList.Contains(oldFilename))
							{
								try
								{
									File.Delete(oldFilename);
								}
								catch (Exception)
								{
									// just ignore it
								}
							}
						}
						previousFileList = newFileList;
					}
				}
				catch (Exception)
				{
					// just ignore it
					if (file == null) file = oldFile;
					else if (oldFile != null) oldFile.Close();
				}
			}

			return bytesRead;
		}
	}
}
