/*
 * Finds descriptive metadata (title, subtitle, description, genre, duration, year, rating and
 * whether an image exists) for a media file or folder path, and caches the result in two layers.
 * GetMetaData first checks an in-memory dictionary keyed by the exact path. It then checks an XML
 * cache file in the user data "thumbs" folder, named by an MD5 hex string of the path. Only after
 * both miss does it scan the files around the media: a sidecar XML, an NFO file, an NTFS alternate
 * data stream or a show XML under the data directory. Whatever the scan yields goes through
 * SaveToCache into both layers, and ClearMetaDataCacheFor removes both, so the next lookup scans
 * again. GenerateHash has to map a path to the same name in all three places, or the cache file
 * could not be found again or deleted.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;
using NorveRix;

namespace LandaRia.Libraries {

    /// <summary>
    /// Holds one path's metadata. Outside code can read every field but can change only HasImage,
    /// and the private constructor means instances are created only inside this class.
    /// </summary>
    public class MetaDataHelper {

        /// <summary>
        /// Win32 access, sharing and creation-disposition values for CreateFile. The calls below
        /// pass the share mode as the literal 3, which equals FILE_SHARE_READ | FILE_SHARE_WRITE.
        /// </summary>
        private const uint GENERIC_WRITE = (0x40000000);
        private const uint GENERIC_READ = (0x80000000);
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint CREATE_NEW = 1;
        private const uint CREATE_ALWAYS = 2;
        private const uint OPEN_EXISTING = 3;
        private const uint OPEN_ALWAYS = 4;

        /// <summary>
        /// Imported so the code can open names of the form path:stream, which address an NTFS
        /// alternate data stream. A failed open returns a SafeFileHandle whose IsInvalid is true,
        /// and SetLastError keeps the Win32 error code.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        static extern SafeFileHandle CreateFile(
            string filename,
            uint desiredAccess,
            uint shareMode,
            IntPtr attributes,
            uint creationDisposition,
            uint flagsAndAttributes,
            IntPtr templateFile);


        [DllImport("kernel32.dll",
            EntryPoint = "CloseHandle", SetLastError = true)]

        static extern bool
           CloseHandle(
           UInt32 hFile
        );

        /// <summary>
        /// Process-wide cache keyed by the exact path string given to GetMetaData, using the
        /// default ordinal comparer. Paths that differ only in case or separators therefore get
        /// separate entries. A hit returns the same instance every time, so a HasImage change made
        /// through one reference is seen by every later caller for that path.
        /// </summary>
        private static Dictionary<string, MetaDataHelper> metadataCache = new Dictionary<string, MetaDataHelper>();

        /// <summary>
        /// Both flags start false. SaveToCache writes them as lowercase "true"/"false", and the
        /// disk-cache read compares against exactly "true".
        /// </summary>
        private bool hasMetaData = false;
        private bool hasImage = false;

        /// <summary>
        /// Text fields start as empty strings, not null. The genre joining (genre.Length) and the
        /// empty-title test in GetMetaData rely on that, and so does SecurityElement.Escape when an
        /// unset field is written to the cache.
        /// </summary>
        private string title = "";
        private string subtitle = "";
        private string description = "";
        private string genre = "";
        private string duration = "";
        private string year = "";
        private string rating = "";
        /// <summary>
        /// Set only by the per-file image search in GetMetaData and never written to the cache
        /// file. An instance loaded from the disk cache therefore has an empty ImageFile even when
        /// HasImage is true.
        /// </summary>
        private string imageFile = "";

        /// <summary>
        /// Private, so callers obtain instances only through GetMetaData, which also returns a
        /// fresh empty one for a null path.
        /// </summary>
        private MetaDataHelper() {
        }

        public string Title {
            get {
                return title;
            }
        }

        public string Subtitle {
            get {
                return subtitle;
            }
        }

        public string Description {
            get {
                return description;
            }
        }

        public string Genre {
            get {
                return genre;
            }
        }

        public string Duration {
            get {
                return duration;
            }
        }

        public string Year {
            get {
                return year;
            }
        }

        public string Rating {
            get {
                return rating;
            }
        }

        public bool HasMetaData {
            get {
                return hasMetaData;
            }
        }

        /// <summary>
        /// Writable from outside, unlike every other property. On an instance taken from the
        /// in-memory cache, the new value applies for all holders until the entry is cleared.
        /// </summary>
        public bool HasImage {
            get {
                return hasImage;
            }
            set {
                hasImage = value;
            }
        }

        public string ImageFile {
            get {
                return imageFile;
            }
        }

        /// <summary>
        /// Overwrites only title, subtitle and description from the event. Genre, duration, year,
        /// rating, both flags and both caches are left as they were, so the disk cache keeps the
        /// earlier values unless SaveToCache runs again.
        /// </summary>
        public void LoadFromEPGEvent(EPGEvent epgEvent) {
            title = epgEvent.Title;
            subtitle = epgEvent.Subtitle;
            description = epgEvent.Description;
        }

        /// <summary>
        /// Turns a path into the hex name of its cache file. SaveToCache, ClearMetaDataCacheFor and
        /// GetMetaData all call it on the same string, so they agree on one file per path.
        /// </summary>
        static private string GenerateHash(string sDataToHash) {
            string hash = "";
            string[] sTemp = new string[16];
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
            Byte[] dataMd5;
            // ASCII encoding replaces every non-ASCII character with '?' before hashing. Two paths
            // that differ only in such characters therefore map to the same cache file name.
            Byte[] dataToHash = UTF8Encoding.ASCII.GetBytes(sDataToHash);
            dataMd5 = md5Hasher.ComputeHash(dataToHash);
            // Each of the 16 MD5 bytes is appended in uppercase hex without zero padding. For
            // example, 0x0A gives "A" and 0xFF gives "FF", so the name is 16 to 32 characters
            // long.
            for (int i = 0; i < dataMd5.Length; i++) {
                sTemp[i] = dataMd5[i].ToString("X");
                hash += sTemp[i];
            }
            return hash;
        }

        /// <summary>
        /// Stores one result in both cache layers. The element names written here must match the
        /// XPath queries in GetMetaData's disk-cache read, or that read throws and falls back to a
        /// rescan.
        /// </summary>
        static private void SaveToCache(string filename, MetaDataHelper metadataHelper) {
            // The dictionary is updated before the file is written. If the write throws, the
            // in-memory entry stays and later calls are served from memory for the rest of the
            // process.
            metadataCache[filename] = metadataHelper;

            string filenameHash = GenerateHash(filename);

            string userdata = SettingsHelper.GetInstance().GetUserDataDirectory();
            // File.CreateText overwrites any earlier cache file for this path. It throws if the
            // thumbs folder does not exist, and nothing here catches that, so the exception
            // reaches GetMetaData's caller. The path is built by plain concatenation onto
            // GetUserDataDirectory's result.
            StreamWriter streamWriter = File.CreateText(userdata + "thumbs" + Path.DirectorySeparatorChar + filenameHash + ".xml");
            if (streamWriter != null) {
                // WriteLine already ends each line, so the extra "\n" adds blank lines. The XML
                // parser treats them as whitespace between elements.
                streamWriter.WriteLine("<MetaData>\n");
                // SecurityElement.Escape turns &, <, >, " and ' into entities, so text containing
                // them still parses when GetMetaData reads it back.
                streamWriter.WriteLine("  <Title>" + SecurityElement.Escape(metadataHelper.Title) + "</Title>\n");
                streamWriter.WriteLine("  <Subtitle>" + SecurityElement.Escape(metadataHelper.Subtitle) + "</Subtitle>\n");
                streamWriter.WriteLine("  <Description>" + SecurityElement.Escape(metadataHelper.Description) + "</Description>\n");
                streamWriter.WriteLine("  <Duration>" + SecurityElement.Escape(metadataHelper.Duration) + "</Duration>\n");
                streamWriter.WriteLine("  <Genre>" + SecurityElement.Escape(metadataHelper.Genre) + "</Genre>\n");
                streamWriter.WriteLine("  <Year>" + SecurityElement.Escape(metadataHelper.Year) + "</Year>\n");
                streamWriter.WriteLine("  <Rating>" + SecurityElement.Escape(metadataHelper.Rating) + "</Rating>\n");
                // bool.ToString gives "True"/"False", and lowering it matches the exact "true"
                // comparison in the reader.
                streamWriter.WriteLine("  <HasMetaData>" + metadataHelper.HasMetaData.ToString().ToLower() + "</HasMetaData>\n");
                streamWriter.WriteLine("  <HasImage>" + metadataHelper.HasImage.ToString().ToLower() + "</HasImage>\n");
                streamWriter.WriteLine("</MetaData>\n");
                streamWriter.Close();
            }
        }

        /// <summary>
        /// Reads the XML stored in the file's alternate data stream named metadata.xml and returns
        /// it re-serialised. It returns null when the stream cannot be opened, for example when the
        /// file has no such stream.
        /// </summary>
        static public string GetEmbbededMetaDataXml(string filename) {
            string retXml = null;
            string xkey = filename + ":metadata.xml";
            SafeFileHandle h = CreateFile(xkey, GENERIC_READ, 3, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (!h.IsInvalid) {
                FileStream fs = new FileStream(h, FileAccess.Read);
                XmlDocument metadataXml = new XmlDocument();
                // With no resolver, DTDs and external entities referenced by the stream's XML are
                // not fetched.
                metadataXml.XmlResolver = null;
                metadataXml.Load(fs);
                fs.Close();

                // OuterXml re-serialises the parsed document, so the result is normalised XML
                // rather than the stream's exact bytes.
                retXml = metadataXml.OuterXml;
            }

            return retXml;
        }

        /// <summary>
        /// Removes both cache layers for a path so the next GetMetaData call scans the disk again.
        /// </summary>
        static public void ClearMetaDataCacheFor(string filename) {
            string filenameHash = GenerateHash(filename);

            string userdata = SettingsHelper.GetInstance().GetUserDataDirectory();
            string xmlFile = userdata + "thumbs" + Path.DirectorySeparatorChar + filenameHash + ".xml";

            // Delete failures such as a locked file are swallowed. The in-memory entry is still
            // removed below, so a stale cache file can then serve the next lookup.
            try {
                if (File.Exists(xmlFile)) {
                    File.Delete(xmlFile);
                }
            }
            catch (Exception) { }


            if (metadataCache.ContainsKey(filename)) {
                metadataCache.Remove(filename);
            }
        }

        /// <summary>
        /// Returns metadata for a path, trying sources in this order: memory cache, disk cache,
        /// then a scan of files around the media. Any scan result is cached, including an empty
        /// one, until ClearMetaDataCacheFor is called for the same path string.
        /// </summary>
        static public MetaDataHelper GetMetaData(string filename) {
            // A null path gets a fresh empty instance that is never cached, so each such call
            // returns a different object.
            if (filename == null) {
                return new MetaDataHelper();
            }

            if (metadataCache.ContainsKey(filename)) {
                return metadataCache[filename];
            }

            MetaDataHelper metadataHelper = new MetaDataHelper();

            string filenameHash = GenerateHash(filename);

            string userdata = SettingsHelper.GetInstance().GetUserDataDirectory();
            string xmlFile = userdata + "thumbs" + Path.DirectorySeparatorChar + filenameHash + ".xml";
            // Every element except Genre must be present. SelectSingleNode returns null for a
            // missing one, .InnerText then throws NullReferenceException, and the catch below
            // drops into a full rescan that rewrites the cache file.
            if (File.Exists(xmlFile)) {
                try {
                    XmlDocument metadataXml = new XmlDocument();
                    metadataXml.XmlResolver = null;
                    metadataXml.Load(xmlFile);
                    metadataHelper.title = metadataXml.SelectSingleNode("/MetaData/Title").InnerText;
                    metadataHelper.subtitle = metadataXml.SelectSingleNode("/MetaData/Subtitle").InnerText;
                    metadataHelper.description = metadataXml.SelectSingleNode("/MetaData/Description").InnerText;
                    metadataHelper.duration = metadataXml.SelectSingleNode("/MetaData/Duration").InnerText;
                    metadataHelper.year = metadataXml.SelectSingleNode("/MetaData/Year").InnerText;
                    metadataHelper.rating = metadataXml.SelectSingleNode("/MetaData/Rating").InnerText;
                    if (metadataXml.SelectSingleNode("/MetaData/HasImage").InnerText == "true") {
                        metadataHelper.hasImage = true;
                    }
                    else {
                        metadataHelper.hasImage = false;
                    }
                    if (metadataXml.SelectSingleNode("/MetaData/HasMetaData").InnerText == "true") {
                        metadataHelper.hasMetaData = true;
                    }
                    else {
                        metadataHelper.hasMetaData = false;
                    }
                    // Genre is the one optional element, so an older cache file without it still
                    // loads with an empty genre.
                    if (metadataXml.SelectSingleNode("/MetaData/Genre") != null) {
                        metadataHelper.genre = metadataXml.SelectSingleNode("/MetaData/Genre").InnerText;
                    }
                    else {
                        metadataHelper.genre = "";
                    }
                    // The result read from disk is returned without being added to the in-memory
                    // dictionary, so every later call for this path parses the file again.
                    return metadataHelper;
                }
                catch (Exception) { }
            }

            // Any exception from here to the end of the scan is swallowed. Fields set before the
            // failure stay set, and the partial result is still cached below.
            try {
                bool isDirectory = false;
                try {
                    // Directory.Exists decides between folder rules and single-file rules. A path
                    // that exists as neither is handled by the file rules.
                    if (Directory.Exists(filename)) {
                        isDirectory = true;
                    }
                }
                catch (Exception) { }

                bool foundImage = false;
                string nfoFile = null;
                string xmlMetaFile = null;
                string xmlShowFile = null;
                if (isDirectory) {
                    // Candidates are tried in order: tvshow.nfo, then movie.nfo, then
                    // video_ts\movie.nfo. Whichever is tested last is kept even if it does not
                    // exist, so nfoFile is never null here.
                    nfoFile = filename + "\\tvshow.nfo";
                    if (!File.Exists(nfoFile)) {
                        nfoFile = filename + "\\movie.nfo";
                    }
                    if (!File.Exists(nfoFile)) {
                        nfoFile = filename + "\\video_ts\\movie.nfo";
                    }
                    if (!File.Exists(nfoFile)) {
                        // try for { data directory }/media/shows/{lastDir}.xml
                        string dirName = filename.Substring(filename.LastIndexOf("\\") + 1);
                        xmlShowFile = SettingsHelper.GetInstance().GetDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar + dirName + ".xml";

                    }
                    // Folder images are tried in order: folder.jpg, folder.png, then a .png or
                    // .jpg named after the folder under the data directory's media\shows.
                    string imageFile = filename + "\\folder.jpg";
                    if (!File.Exists(imageFile)) {
                        imageFile = filename + "\\folder.png";
                    }
                    if (!File.Exists(imageFile)) {
                        string dirName = filename;
                        if (dirName.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                            dirName = dirName.Substring(0, dirName.Length - 1);
                        }
                        if (dirName.Contains("\\")) {
                            // This Substring keeps the leading separator. For example, C:\TV\Lost
                            // gives "\Lost", and the candidate becomes thumbDir + "\Lost.png".
                            dirName = dirName.Substring(dirName.LastIndexOf(Path.DirectorySeparatorChar));
                            string thumbDir = SettingsHelper.GetInstance().GetDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar;
                            if (File.Exists(thumbDir + dirName + ".png")) {
                                imageFile = thumbDir + dirName + ".png";
                            }
                            else if (File.Exists(thumbDir + dirName + ".jpg")) {
                                imageFile = thumbDir + dirName + ".jpg";
                            }
                        }
                    }
                    // foundImage becomes true only if the last chosen candidate exists. If none
                    // matched, imageFile is still folder.png and the test fails.
                    if (File.Exists(imageFile)) {
                        foundImage = true;
                    }

                }
                else {
                    // String.Replace changes every occurrence of the extension text, not only the
                    // suffix. For example, D:\Movies\Film.avi gives D:\Movies\Film.nfo and
                    // D:\Movies\Film.xml. With no extension, GetExtension returns "" and Replace
                    // throws ArgumentException, which the outer catch turns into an empty, cached
                    // result.
                    nfoFile = filename.Replace(Path.GetExtension(filename), ".nfo");
                    xmlMetaFile = filename.Replace(Path.GetExtension(filename), ".xml");
                    // If Film.xml is missing, the folder-level mymovies.xml is used as the XML
                    // candidate, whether or not it exists.
                    if (!File.Exists(xmlMetaFile)) {
                        xmlMetaFile = Path.GetDirectoryName(filename) + "\\mymovies.xml";
                    }
                    // NFO candidates are tried in order: Film.nfo, then the folder's tvshow.nfo,
                    // then movie.nfo.
                    if (!File.Exists(nfoFile)) {
                        nfoFile = Path.GetDirectoryName(filename) + "\\tvshow.nfo";
                    }
                    if (!File.Exists(nfoFile)) {
                        nfoFile = Path.GetDirectoryName(filename) + "\\movie.nfo";
                    }
                    // The show XML is considered only when neither candidate exists. For example,
                    // D:\TV\Lost\ep1.avi gives {data}media\shows\Lost.xml.
                    if (!File.Exists(nfoFile) && !File.Exists(xmlMetaFile)) {
                        // try for { data directory }/media/shows/{lastDir}.xml
                        string dirName = Path.GetDirectoryName(filename);
                        if (dirName.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                            dirName = dirName.Substring(0, dirName.Length - 1);
                        }
                        string gotDirName = dirName.Substring(dirName.LastIndexOf("\\") + 1);
                        xmlShowFile = SettingsHelper.GetInstance().GetDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar + gotDirName + ".xml";

                    }
                    // Image candidates for one file, in priority order: same name with .jpg, .png,
                    // .bmp, .thumb.png, .thumb.jpg, -poster.jpg, then the folder's folder.jpg. The
                    // first one that exists sets imageFile and foundImage.
                    string jpgFile = filename.Replace(Path.GetExtension(filename), ".jpg");
                    string pngFile = filename.Replace(Path.GetExtension(filename), ".png");
                    string bmpFile = filename.Replace(Path.GetExtension(filename), ".bmp");
                    string thumbPngFile = filename.Replace(Path.GetExtension(filename), ".thumb.png");
                    string thumbJpgFile = filename.Replace(Path.GetExtension(filename), ".thumb.jpg");
                    string posterFile = filename.Replace(Path.GetExtension(filename), "-poster.jpg");
                    string tvshowFile = Path.GetDirectoryName(filename) + "\\folder.jpg";
                    if (File.Exists(jpgFile)) {
                        foundImage = true;
                        metadataHelper.imageFile = jpgFile;
                    }
                    else if (File.Exists(pngFile)) {
                        foundImage = true;
                        metadataHelper.imageFile = pngFile;
                    }
                    else if (File.Exists(bmpFile)) {
                        foundImage = true;
                        metadataHelper.imageFile = bmpFile;
                    }
                    else if (File.Exists(thumbPngFile)) {
                        foundImage = true;
                        metadataHelper.imageFile = thumbPngFile;
                    }
                    else if (File.Exists(thumbJpgFile)) {
                        foundImage = true;
                        metadataHelper.imageFile = thumbJpgFile;
                    }
                    else if (File.Exists(posterFile)) {
                        foundImage = true;
                        metadataHelper.imageFile = posterFile;
                    }
                    else if (File.Exists(tvshowFile)) {
                        foundImage = true;
                        metadataHelper.imageFile = tvshowFile;
                    }
                }
                // Set only when the XML has one of the recognised roots. If it stays false, the
                // NFO or stream branches below still get a chance.
                bool foundMetaDataXml = false;
                if (xmlMetaFile != null && File.Exists(xmlMetaFile)) {
                    XmlDocument metadataXml = new XmlDocument();
                    metadataXml.XmlResolver = null;
                    metadataXml.Load(xmlMetaFile);
                    metadataHelper.hasImage = foundImage;

                    // /Title root. Each child is optional and copied only when present.
                    // RunningTime fills duration and ProductionYear fills year.
                    if (metadataXml.SelectSingleNode("/Title") != null) {
                        foundMetaDataXml = true;
                        if (metadataXml.SelectSingleNode("/Title/LocalTitle") != null) {
                            metadataHelper.title = metadataXml.SelectSingleNode("/Title/LocalTitle").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/Title/SubTitle") != null) {
                            metadataHelper.subtitle = metadataXml.SelectSingleNode("/Title/SubTitle").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/Title/Description") != null) {
                            metadataHelper.description = metadataXml.SelectSingleNode("/Title/Description").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/Title/RunningTime") != null) {
                            metadataHelper.duration = metadataXml.SelectSingleNode("/Title/RunningTime").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/Title/Rating") != null) {
                            metadataHelper.rating = metadataXml.SelectSingleNode("/Title/Rating").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/Title/ProductionYear") != null) {
                            metadataHelper.year = metadataXml.SelectSingleNode("/Title/ProductionYear").InnerText;
                        }
                        // Genre child elements are joined with ", ". For example, Drama and Comedy
                        // give "Drama, Comedy". With no children, the whole Genres text is used as
                        // it is.
                        if (metadataXml.SelectSingleNode("/Title/Genres") != null) {
                            XmlNode genreRoot = metadataXml.SelectSingleNode("/Title/Genres");
                            XmlNodeList genreNodeList = genreRoot.SelectNodes("Genre");
                            if (genreNodeList.Count == 0) {
                                metadataHelper.genre = genreRoot.InnerText;
                            }
                            else {
                                foreach (XmlNode genreNode in genreNodeList) {
                                    if (metadataHelper.genre.Length > 0) {
                                        metadataHelper.genre += ", ";
                                    }
                                    metadataHelper.genre += genreNode.InnerText;
                                }
                            }
                        }
                    }
                    else if (metadataXml.SelectSingleNode("/details") != null) {
                        // /details root: title, episode_name as subtitle, plot as description,
                        // runtime and year. No genre or rating is read here.
                        foundMetaDataXml = true;
                        if (metadataXml.SelectSingleNode("/details/title") != null) {
                            metadataHelper.title = metadataXml.SelectSingleNode("/details/title").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/details/episode_name") != null) {
                            metadataHelper.subtitle = metadataXml.SelectSingleNode("/details/episode_name").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/details/plot") != null) {
                            metadataHelper.description = metadataXml.SelectSingleNode("/details/plot").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/details/runtime") != null) {
                            metadataHelper.duration = metadataXml.SelectSingleNode("/details/runtime").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/details/year") != null) {
                            metadataHelper.year = metadataXml.SelectSingleNode("/details/year").InnerText;
                        }
                    }
                    else if (metadataXml.SelectSingleNode("/media") != null) {
                        foundMetaDataXml = true;
                        if (metadataXml.SelectSingleNode("/media/title") != null) {
                            metadataHelper.title = metadataXml.SelectSingleNode("/media/title").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/media/description") != null) {
                            metadataHelper.description = metadataXml.SelectSingleNode("/media/description").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/media/duration") != null) {
                            try {
                                // /media duration is taken as seconds and stored as whole minutes
                                // by integer division. For example, 5400 gives "90" and 119 gives
                                // "1". Text that is not an integer is kept unchanged by the catch.
                                int durationSeconds = int.Parse(metadataXml.SelectSingleNode("/media/duration").InnerText);
                                metadataHelper.duration = ((int)(durationSeconds / 60)).ToString() + "";
                            }
                            catch (Exception) {
                                metadataHelper.duration = metadataXml.SelectSingleNode("/media/duration").InnerText;
                            }

                        }
                        if (metadataXml.SelectSingleNode("/media/published") != null) {
                            metadataHelper.year = metadataXml.SelectSingleNode("/media/published").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/media/genres") != null) {
                            XmlNode genreRoot = metadataXml.SelectSingleNode("/media/genres");
                            XmlNodeList genreNodeList = genreRoot.SelectNodes("genre");
                            if (genreNodeList.Count == 0) {
                                metadataHelper.genre = genreRoot.InnerText;
                            }
                            else {
                                foreach (XmlNode genreNode in genreNodeList) {
                                    if (metadataHelper.genre.Length > 0) {
                                        metadataHelper.genre += ", ";
                                    }
                                    metadataHelper.genre += genreNode.InnerText;
                                }
                            }
                        }
                    }
                    // Checked after every root, including unrecognised ones. If no title was
                    // found, /recording elements are read from the same document.
                    if (metadataHelper.title == "") {
                        if (metadataXml.SelectSingleNode("/recording/title") != null) {
                            metadataHelper.title = metadataXml.SelectSingleNode("/recording/title").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/recording/subtitle") != null) {
                            metadataHelper.subtitle = metadataXml.SelectSingleNode("/recording/subtitle").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/recording/description") != null) {
                            metadataHelper.description = metadataXml.SelectSingleNode("/recording/description").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/recording/startTime") != null) {
                            string[] dateFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" };
                            // ParseExact accepts either format, using the current culture because
                            // the provider is null. When startTime is present, endTime must exist
                            // too. If it is missing, the null dereference ends the whole scan
                            // through the outer catch.
                            DateTime start = DateTime.ParseExact(metadataXml.SelectSingleNode("/recording/startTime").InnerText, dateFormats, null, System.Globalization.DateTimeStyles.None);

                            DateTime end = DateTime.ParseExact(metadataXml.SelectSingleNode("/recording/endTime").InnerText, dateFormats, null, System.Globalization.DateTimeStyles.None);
                            // For example, a start of 2020-01-01 20:00:00 and an end of 21:30:00
                            // give 90 TotalMinutes. Convert.ToInt32 rounds fractional minutes to
                            // the nearest whole number, with halves going to the even number, and
                            // the result is stored as "90 minutes".
                            TimeSpan diff = new TimeSpan(end.Ticks - start.Ticks);
                            metadataHelper.duration = Convert.ToInt32(diff.TotalMinutes).ToString() + " minutes";
                        }
                        if (metadataXml.SelectSingleNode("/recording/genres") != null) {
                            XmlNode genreRoot = metadataXml.SelectSingleNode("/recording/genres");
                            XmlNodeList genreNodeList = genreRoot.SelectNodes("genre");
                            if (genreNodeList.Count == 0) {
                                metadataHelper.genre = genreRoot.InnerText;
                            }
                            else {
                                foreach (XmlNode genreNode in genreNodeList) {
                                    if (metadataHelper.genre.Length > 0) {
                                        metadataHelper.genre += ", ";
                                    }
                                    metadataHelper.genre += genreNode.InnerText;
                                }
                            }
                        }
                    }
                    // Set once the XML file has loaded, even if no recognised element was found.
                    metadataHelper.hasMetaData = true;
                }
                // The NFO is used only when no recognised XML root was found. Its title,
                // description, genre and year come from separate priority lists, so one file can
                // mix several of the shapes checked here.
                if (!foundMetaDataXml && nfoFile != null && File.Exists(nfoFile)) {
                    XmlDocument metadataXml = new XmlDocument();
                    metadataXml.XmlResolver = null;
                    metadataXml.Load(nfoFile);
                    metadataHelper.hasImage = foundImage;

                    // Title priority: /xml/movie, /tvshow, /movie, /episodedetails, then
                    // /xbmc_compatible_nfo/episodedetails. Only the first match is used.
                    if (metadataXml.SelectSingleNode("/xml/movie/title") != null) {
                        metadataHelper.title = metadataXml.SelectSingleNode("/xml/movie/title").InnerText;
                    }
                    else if (metadataXml.SelectSingleNode("/tvshow/title") != null) {
                        metadataHelper.title = metadataXml.SelectSingleNode("/tvshow/title").InnerText;
                    }
                    else if (metadataXml.SelectSingleNode("/movie/title") != null) {
                        metadataHelper.title = metadataXml.SelectSingleNode("/movie/title").InnerText;
                    }
                    else if (metadataXml.SelectSingleNode("/episodedetails/title") != null) {
                        metadataHelper.title = metadataXml.SelectSingleNode("/episodedetails/title").InnerText;
                    }
                    else if (metadataXml.SelectSingleNode("/xbmc_compatible_nfo/episodedetails/title") != null) {
                        metadataHelper.title = metadataXml.SelectSingleNode("/xbmc_compatible_nfo/episodedetails/title").InnerText;
                    }

                    if (metadataXml.SelectSingleNode("/xml/movie/outline") != null) {
                        metadataHelper.description = metadataXml.SelectSingleNode("/xml/movie/outline").InnerText;
                    }
                    else if (metadataXml.SelectSingleNode("/xml/movie/plot") != null) {
                        metadataHelper.description = metadataXml.SelectSingleNode("/xml/movie/plot").InnerText;
                    }
                    else if (metadataXml.SelectSingleNode("/tvshow/outline") != null && metadataXml.SelectSingleNode("/tvshow/outline").InnerText.Length>0) {
                        metadataHelper.description = metadataXml.SelectSingleNode("/tvshow/outline").InnerText;
                    }
                    else if (metadataXml.SelectSingleNode("/tvshow/plot") != null) {
                        metadataHelper.description = metadataXml.SelectSingleNode("/tvshow/plot").InnerText;
                    }
                    else if (metadataXml.SelectSingleNode("/movie/plot") != null) {
                        metadataHelper.description = metadataXml.SelectSingleNode("/movie/plot").InnerText;
                    }
                    else if (metadataXml.SelectSingleNode("/episodedetails/plot") != null) {
                        metadataHelper.description = metadataXml.SelectSingleNode("/episodedetails/plot").InnerText;
                    }
                    else if (metadataXml.SelectSingleNode("/xbmc_compatible_nfo/episodedetails/plot") != null) {
                        metadataHelper.description = metadataXml.SelectSingleNode("/xbmc_compatible_nfo/episodedetails/plot").InnerText;
                    }

                    // Genre is read only from the tvshow form. Movie and episode NFOs leave genre
                    // empty.
                    if (metadataXml.SelectSingleNode("/tvshow/genre") != null) {
                        metadataHelper.genre = metadataXml.SelectSingleNode("/tvshow/genre").InnerText;
                    }

                    if (metadataXml.SelectSingleNode("/xml/movie/year") != null) {
                        metadataHelper.year = metadataXml.SelectSingleNode("/xml/movie/year").InnerText;
                    }
                    else if (metadataXml.SelectSingleNode("/movie/year") != null) {
                        metadataHelper.year = metadataXml.SelectSingleNode("/movie/year").InnerText;
                    }
                    else if (metadataXml.SelectSingleNode("/episodedetails/aired") != null) {
                        metadataHelper.year = metadataXml.SelectSingleNode("/episodedetails/aired").InnerText;
                    }
                    else if (metadataXml.SelectSingleNode("/xbmc_compatible_nfo/episodedetails/aired") != null) {
                        metadataHelper.year = metadataXml.SelectSingleNode("/xbmc_compatible_nfo/episodedetails/aired").InnerText;
                    }
                    metadataHelper.hasMetaData = true;
                }
                else if (!foundMetaDataXml) {
                    // With no usable XML or NFO, the file's metadata.xml alternate data stream is
                    // tried next. Only if it cannot be opened is the show XML under the data
                    // directory used.
                    string xkey = filename + ":metadata.xml";
                    SafeFileHandle h = CreateFile(xkey, GENERIC_READ, 3, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                    if (!h.IsInvalid) {
                        FileStream fs = new FileStream(h, FileAccess.Read);
                        XmlDocument metadataXml = new XmlDocument();
                        metadataXml.XmlResolver = null;
                        metadataXml.Load(fs);

                        fs.Close();
                        metadataHelper.hasImage = foundImage;
                        // Uses the same /recording mapping and duration arithmetic as the XML file
                        // branch above.
                        if (metadataXml.SelectSingleNode("/recording/title") != null) {
                            metadataHelper.title = metadataXml.SelectSingleNode("/recording/title").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/recording/subtitle") != null) {
                            metadataHelper.subtitle = metadataXml.SelectSingleNode("/recording/subtitle").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/recording/description") != null) {
                            metadataHelper.description = metadataXml.SelectSingleNode("/recording/description").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/recording/startTime") != null) {
                            string[] dateFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" };
                            DateTime start = DateTime.ParseExact(metadataXml.SelectSingleNode("/recording/startTime").InnerText, dateFormats, null, System.Globalization.DateTimeStyles.None);

                            DateTime end = DateTime.ParseExact(metadataXml.SelectSingleNode("/recording/endTime").InnerText, dateFormats, null, System.Globalization.DateTimeStyles.None);
                            TimeSpan diff = new TimeSpan(end.Ticks - start.Ticks);
                            metadataHelper.duration = Convert.ToInt32(diff.TotalMinutes).ToString() + " minutes";
                        }
                        if (metadataXml.SelectSingleNode("/recording/genres") != null) {
                            XmlNode genreRoot = metadataXml.SelectSingleNode("/recording/genres");
                            XmlNodeList genreNodeList = genreRoot.SelectNodes("genre");
                            if (genreNodeList.Count == 0) {
                                metadataHelper.genre = genreRoot.InnerText;
                            }
                            else {
                                foreach (XmlNode genreNode in genreNodeList) {
                                    if (metadataHelper.genre.Length > 0) {
                                        metadataHelper.genre += ", ";
                                    }
                                    metadataHelper.genre += genreNode.InnerText;
                                }
                            }
                        }
                        metadataHelper.hasMetaData = true;
                    }
                    else if (xmlShowFile != null && File.Exists(xmlShowFile)) {
                        // The show XML is tried in three layouts
                        // (OpenSearchDescription/movies/movie, Data/Series and xml/movie). Title
                        // and description each take the first layout that has them.
                        XmlDocument metadataXml = new XmlDocument();
                        metadataXml.XmlResolver = null;
                        metadataXml.Load(xmlShowFile);
                        metadataHelper.hasImage = foundImage;

                        if (metadataXml.SelectSingleNode("/OpenSearchDescription/movies/movie/name") != null) {
                            metadataHelper.title = metadataXml.SelectSingleNode("/OpenSearchDescription/movies/movie/name").InnerText;
                        }
                        else if (metadataXml.SelectSingleNode("/Data/Series/SeriesName") != null) {
                            metadataHelper.title = metadataXml.SelectSingleNode("/Data/Series/SeriesName").InnerText;
                        }
                        else if (metadataXml.SelectSingleNode("/xml/movie/title") != null) {
                            metadataHelper.title = metadataXml.SelectSingleNode("/xml/movie/title").InnerText;
                        }

                        if (metadataXml.SelectSingleNode("/OpenSearchDescription/movies/movie/overview") != null) {
                            metadataHelper.description = metadataXml.SelectSingleNode("/OpenSearchDescription/movies/movie/overview").InnerText;
                        }
                        else if (metadataXml.SelectSingleNode("/Data/Series/Overview") != null) {
                            metadataHelper.description = metadataXml.SelectSingleNode("/Data/Series/Overview").InnerText;
                        }
                        else if (metadataXml.SelectSingleNode("/xml/movie/outline") != null) {
                            metadataHelper.description = metadataXml.SelectSingleNode("/xml/movie/outline").InnerText;
                        }
                        if (metadataXml.SelectSingleNode("/Data/Series/Genre") != null) {
                            metadataHelper.genre = metadataXml.SelectSingleNode("/Data/Series/Genre").InnerText;
                            // A leading pipe is removed, and a trailing pipe is removed only if a
                            // leading one was. For example, "|Drama|Comedy|" becomes
                            // "Drama|Comedy", and inner pipes are kept.
                            if (metadataHelper.genre.StartsWith("|")) {
                                metadataHelper.genre = metadataHelper.genre.Substring(1);
                                if (metadataHelper.genre.EndsWith("|")) {
                                    metadataHelper.genre = metadataHelper.genre.Substring(0, metadataHelper.genre.Length - 1);
                                }
                            }
                        }

                        if (metadataXml.SelectSingleNode("/Data/Series/Runtime") != null) {
                            metadataHelper.duration = metadataXml.SelectSingleNode("/Data/Series/Runtime").InnerText;
                        }

                        // FirstAired text goes into year unchanged and takes priority over
                        // /xml/movie/year.
                        if (metadataXml.SelectSingleNode("/Data/Series/FirstAired") != null) {
                            metadataHelper.year = metadataXml.SelectSingleNode("/Data/Series/FirstAired").InnerText;
                        }
                        else if (metadataXml.SelectSingleNode("/xml/movie/year") != null) {
                            metadataHelper.year = metadataXml.SelectSingleNode("/xml/movie/year").InnerText;
                        }
                        metadataHelper.hasMetaData = true;
                    }
                }
                if (metadataHelper != null) {
                    // An image found during the search marks HasImage even when no metadata source
                    // was read, because the branches above set hasImage only when they loaded a
                    // file.
                    if (foundImage) {
                        metadataHelper.hasImage = true;
                    }
                }
            }
            catch (Exception) { }

            // Runs after every scan, whether it found anything or threw partway. The result stays
            // cached in memory and on disk until ClearMetaDataCacheFor is called, and an error
            // while writing the cache file reaches the caller.
            SaveToCache(filename, metadataHelper);

            return metadataHelper;
        }

    }
}
