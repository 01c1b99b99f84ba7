/*
 * Loads the music library stored on an iDevice and copies chosen tracks off it. The constructor
 * probes the device's drive for an old binary iTunesDB file first and for a SQLite Library.itdb
 * second, and hands the work to the nested iTunesDBFile reader or to one of the two
 * iPhoneSQLiteDBLoader classes. Every loader fills the same shape: a list of Playlist objects
 * whose first entry, named "Library", holds every Track, while later playlists reuse those same
 * Track objects. transferTracks then uses the idev field to stream files from the device to a
 * local folder and, optionally, adds them to an iTunes playlist.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Collections.Generic;
using iTunesLib;
using Pomme;
using System.Data.SQLite;
using System.Data;


namespace PodLift
{
    /// <summary>
    /// Represents a user's iPod library. Can locate and read a user's iTunes library on their iPod and represent the library as a
    /// listing of tracks and playlists that can be manipulated
    /// </summary>
    public class MusicLibrary
    {
        public string iPodDrive
        {
            get { return ipodDrive; }
        }
        public string iPodName
        {
            get { return ipodName; }
        }
        /// <summary>
        /// Element 0 is always the whole-library playlist built by whichever loader ran, and every
        /// other playlist refers to Track objects from that list, so a change to a track shows up
        /// in every playlist holding it.
        /// </summary>
        public List<Playlist> PlaylistList
        {
            get { return playlistList; }
        }

        /// <summary>
        /// Contains the name of the iPod drive
        /// </summary>
        protected string ipodDrive;

        /// <summary>
        /// The name of the iPod as stored in the iTunesDB file
        /// </summary>
        protected string ipodName;

        /// <summary>
        /// The relative folders below are tried in this fixed order after "&lt;drive&gt;:\": the
        /// standard iPod folder, the iPhone folder, then the two layouts whose basepath constants
        /// are prefixed to track paths read from the database.
        /// </summary>
        protected const string ipoddbpath = "iPod_Control\\iTunes\\";
        protected const string iphonedbpath = "iTunes_Control\\iTunes\\";
        protected const string iphonedbpath_jbroken = "User\\Media\\iTunes_Control\\iTunes\\";
        protected const string iphone_jbroken_basepath = "\\User\\Media";
        protected const string itouch_old_jbroken = "var\\root\\media\\iTunes_Control\\iTunes\\";
        protected const string itouch_old_jbroken_basepath = "\\var\\root\\media";
        protected const string iphone_sqlite_dir = "iTunes Library.itlp\\";
        protected const string iphone_sqlite_libraryfile = "Library.itdb";
        protected const string iphone_sqlite_locationsfile = "Locations.itdb";
        protected const string ipod_dbname = "iTunesDB";
        /// <summary>
        /// Wrapped around a local file path to give a read-only SQLite connection string; the path
        /// sits between the two double quotes.
        /// </summary>
        protected const string iphone_sqlite_connection_string_base = "data source=\"";
        protected const string iphone_sqlite_connection_string_suffix = "\";read only=True";
        protected const string EX_NO_IPOD_FOUND = "No iPod was found!";
        protected const string EX_DB_FORMAT_UNKNOWN = "iPod database format not recognized!";
        protected const string EX_TRACKNUM_OOR = "There are no more tracks to read!";
        protected const string EX_IO_ERR = "There was an error accessing your iPod!";
        /// <summary>
        /// Set once by the constructor through loadOldStyleDB or loadSQLiteDB and never replaced
        /// afterwards.
        /// </summary>
        protected List<Playlist> playlistList;
        /// <summary>
        /// Kept from construction so later copies and database reads go through the same device
        /// object.
        /// </summary>
        protected iDevice idev;

        /// <summary>
        /// Throws EX_NO_IPOD_FOUND when no device is given, when its type is Unknown, or when
        /// neither database kind is found; a library that constructs successfully therefore always
        /// has a playlist list.
        /// </summary>
        public MusicLibrary(iDevice idev)
        {
            this.idev = idev;
            if (idev == null || idev.DeviceType == iDeviceType.Unknown)
            {
                throw new Exception(EX_NO_IPOD_FOUND);
            }
            ipodDrive = idev.DriveLetter;
            // The binary iTunesDB check runs first, so a device holding both database kinds is
            // read through the iTunesDB path.
            if (isIpodOrOldiPhone())
            {
                loadOldStyleDB();

            }
            else if (isUpdatediPhone())
            {
                loadSQLiteDB();
            }
            else
            {
                throw new Exception(EX_NO_IPOD_FOUND);
            }
             
        }

        /// <summary>
        /// Tries the loader that also reads genre and file type; a SQLiteException, as raised when
        /// the query names a table the database lacks, makes it retry with iPhoneSQLiteDBLoader300,
        /// which leaves those columns out. Only a second SQLiteException becomes
        /// EX_DB_FORMAT_UNKNOWN; any other exception passes through unchanged.
        /// </summary>
        private void loadSQLiteDB()
        {
            try
            {
                iPhoneSQLiteDBLoader loader = new iPhoneSQLiteDBLoader(idev);
                playlistList = loader.PlaylistList;
                ipodName = loader.iPhoneName;
            }
            catch (SQLiteException)
            {
                // The fallback loader copies the database files from the device again, because the
                // first loader deletes its temporary copies in its finally block.
                try
                {
                    iPhoneSQLiteDBLoader300 loader = new iPhoneSQLiteDBLoader300(idev);
                    playlistList = loader.PlaylistList;
                    ipodName = loader.iPhoneName;
                }
                catch (SQLiteException)
                {
                    throw new Exception(EX_DB_FORMAT_UNKNOWN);
                }
                
            }
        }


        /// <summary>
        /// Probes the same folders as the iTunesDB check, minus the standard iPod one, each with
        /// the iTunes Library.itlp\Library.itdb suffix, and answers with the existence of the last
        /// file probed. Any exception raised while probing is replaced by EX_IO_ERR.
        /// </summary>
        private bool isUpdatediPhone()
        {
            iFileInfo libraryFile;
            string libraryFileLocation;
            string driveLetter = idev.DriveLetter;
            try
            {
                // For drive letter "E" this builds "E:\iTunes_Control\iTunes\iTunes
                // Library.itlp\Library.itdb".
                libraryFileLocation = driveLetter + ":\\" + iphonedbpath + iphone_sqlite_dir + iphone_sqlite_libraryfile;
                libraryFile = new iFileInfo(libraryFileLocation, idev);
                if (!libraryFile.Exists)
                {
                    libraryFileLocation = driveLetter + ":\\" + iphonedbpath_jbroken + iphone_sqlite_dir + iphone_sqlite_libraryfile;
                    libraryFile = new iFileInfo(libraryFileLocation, idev);
                    if (!libraryFile.Exists)
                    {
                        libraryFileLocation = driveLetter + ":\\" + itouch_old_jbroken + iphone_sqlite_dir + iphone_sqlite_libraryfile;
                        libraryFile = new iFileInfo(libraryFileLocation, idev);
                    }
                }
            }
            catch
            {
                throw new Exception(EX_IO_ERR);
            }
            return libraryFile.Exists;
        }

        /// <summary>
        /// Must be called only after ipodDrive and idev are set. getiPodName runs before
        /// getMainLibrary because it moves the reader to playlist 0; getMainLibrary then resets
        /// currentPlaylist to 0, so each readNextPlaylist call steps to playlist 1, 2 and onward.
        /// </summary>
        private void loadOldStyleDB()
        {
            playlistList = new List<Playlist>();
            Playlist newPlaylist;
            // Created outside the try because a failing constructor has already closed its own
            // stream, and there is no object to close here.
            iTunesDBFile iTunesDBStream = new iTunesDBFile(idev);
            try
            {
                // The device name is the name stored on the first playlist in the database.
                ipodName = iTunesDBStream.getiPodName();

                newPlaylist = iTunesDBStream.getMainLibrary();
                playlistList.Add(newPlaylist);
                // Starts at 1 because playlist 0 is the device's own playlist, whose place is
                // taken by the library list just added; with a PlaylistCount of 3 this reads
                // playlists 1 and 2.
                for (int playlistCounter = 1; playlistCounter < iTunesDBStream.PlaylistCount; playlistCounter++)
                    {
                    // Every playlist's items are matched by track ID against the library in
                    // playlistList[0], so the library must be loaded before this loop runs.
                    newPlaylist = iTunesDBStream.readNextPlaylist(playlistList[0]);
                    playlistList.Add(newPlaylist);
                    }
            }
            finally
            {
                // Releases the device stream even when parsing throws midway.
                iTunesDBStream.Close();
            }
        }
        
        /// <summary>
        /// Returns true only when one of the four probed files exists and is non-empty, so a
        /// zero-length iTunesDB lets the SQLite check run instead. Any exception while probing
        /// becomes EX_IO_ERR.
        /// </summary>
        private bool isIpodOrOldiPhone()
        {
            try
            {
                string driveLetter = idev.DriveLetter;
                // The probe order matches the iTunesDBFile constructor, so both settle on the same
                // file.
                string libraryFileLocation = driveLetter + ":\\" + ipoddbpath + ipod_dbname;
                iFileInfo libraryFile = new iFileInfo(libraryFileLocation, idev);
                if (!libraryFile.Exists)
                {
                    libraryFileLocation = driveLetter + ":\\" + iphonedbpath + ipod_dbname;
                    libraryFile = new iFileInfo(libraryFileLocation, idev);
                    if (!libraryFile.Exists)
                    {
                        libraryFileLocation = driveLetter + ":\\" + iphonedbpath_jbroken + ipod_dbname;
                        libraryFile = new iFileInfo(libraryFileLocation, idev);
                        if (!libraryFile.Exists)
                        {
                            libraryFileLocation = driveLetter + ":\\" + itouch_old_jbroken + ipod_dbname;
                            libraryFile = new iFileInfo(libraryFileLocation, idev);
                        }
                    }
                }
                return libraryFile.Exists && libraryFile.Length > 0;
            }
            catch
            {
                throw new Exception(EX_IO_ERR);
            }
        }

        /// <summary>
        /// Sends back the drive letter of the ipod
        /// </summary>
        /// <returns></returns>
        public string findIpodDrive()
        {           
                return idev.DriveLetter;
        }

        /// <summary>
        /// Writes the library's playlists, each followed by its tracks, to a text file
        /// </summary>
        public void testDump(string dumpfile)
        {
            // Writes one line per playlist name, then one tab-indented, tab-separated line per
            // track: number, artist, album, title and device path. An existing file is
            // overwritten.
            StreamWriter writer = new StreamWriter(dumpfile);
            foreach (Playlist playlist in playlistList)
            {
                writer.WriteLine(playlist.name);
                foreach (Track track in playlist.trackList)
                {
                    writer.WriteLine("\t" + track.TrackNum + "\t" + track.artist + "\t" + track.album + "\t" + track.title + "\t" + track.path);
                }
            }
            writer.Close();
        }

        /// <summary>
        /// Copies the tracks off the device and adds them to iTunes, as the settings say
        /// </summary>
        /// <returns>the file names of the duplicates that were skipped</returns>
        public List<string> transferTracks(List<Track> tracks, TransferSettings settings, bool warnDuplicates)
        {
            // Collects the file names of the copies that were skipped, returned once every track
            // has been handled.
            List<string> duplicates = new List<string>();
            foreach (Track track in tracks)
            {
                // When files are not copied, the device path itself is what gets added to iTunes.
                string file = track.path;
                if (settings.copyFiles)
                {
                    string folder = settings.destination;
                    if (settings.createDirectories)
                    {
                        // Artist and album go through cleanFileName, so a null artist or album
                        // becomes an empty folder name, and a slash in "AC/DC" becomes "AC_DC".
                        folder = Path.Combine(folder, cleanFileName(track.artist), cleanFileName(track.album));
                        Directory.CreateDirectory(folder);
                    }
                    // The extension comes from the device file, so a track named "03 - Artist -
                    // Title" read from "...\ABCD.m4a" becomes "03 - Artist - Title.m4a"; with no
                    // name fields chosen the file name is the extension alone.
                    file = Path.Combine(folder, makeFileName(track, settings.fileNameFields) + Path.GetExtension(track.path));
                    // A skipped duplicate is not added to iTunes either, because continue jumps
                    // past the addToiTunes step. Without warnDuplicates an existing file is
                    // overwritten, since copyFromDevice opens the target with FileMode.Create.
                    if (warnDuplicates && File.Exists(file))
                    {
                        duplicates.Add(Path.GetFileName(file));
                        continue;
                    }
                    // The copied flag is set only after the copy returns; an exception during the
                    // copy leaves it unset and ends the whole transfer.
                    copyFromDevice(track.path, idev, file);
                    track.copied = true;
                }
                if (settings.addToiTunes)
                {
                    // destinationPlaylist is cast to the iTunes library playlist interface; the
                    // added track taken from the result is kept on the Track for later use.
                    track.iTrack = ((IITLibraryPlaylist)settings.destinationPlaylist).AddFile(file).Tracks[1];
                }
            }
            return duplicates;
        }

        /// <summary>
        /// Both streams sit in using blocks, so they are closed even when the copy fails partway,
        /// which may leave a partial target file behind.
        /// </summary>
        private static void copyFromDevice(string devicePath, iDevice idev, string file)
        {
            using (iFileStream source = new iFileStream(devicePath, idev, FileAccess.Read, FileShare.Read))
            using (FileStream target = new FileStream(file, FileMode.Create))
            {
                source.CopyTo(target);
            }
        }

        /// <summary>
        /// Joins the chosen fields in the settings dialog's order
        /// </summary>
        private static string makeFileName(Track track, FileNameFields fields)
        {
            // Fields are added in a fixed order, track number, artist, album, title, whatever
            // order the flags were set in.
            List<string> parts = new List<string>();
            if (fields.TrackNum)
            {
                // The "00" format pads to two digits: 3 gives "03" and 12 stays "12"; a track with
                // no number gives "00" because TrackNum returns 0 for null.
                parts.Add(track.TrackNum.ToString("00"));
            }
            if (fields.Artist)
            {
                parts.Add(track.artist);
            }
            if (fields.Album)
            {
                parts.Add(track.album);
            }
            if (fields.Title)
            {
                parts.Add(track.title);
            }
            // Cleaning the joined name rather than each part also covers the separators; with
            // track 3, artist "A" and title "T" chosen the result is "03 - A - T".
            return cleanFileName(string.Join(" - ", parts));
        }

        private static string cleanFileName(string name)
        {
            // Null becomes an empty string so the Replace calls have a string to work on.
            name = name ?? "";
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }
            return name;
        }


        /// <summary>
        /// Reads the binary iTunesDB through a single stream that every method shares, so each
        /// method relies on where the previous one left the position. Chunks begin with a
        /// four-character ID followed by little-endian lengths, and the methods hop between chunks
        /// by seeking over those lengths.
        /// </summary>
        protected class iTunesDBFile
        {
            public int TrackCount
            {
                get { return trackCount; }
            }
            public int PlaylistCount
            {
                get { return playlistCount; }
            }
            public int CurrentPlaylist
            {
                get { return currentPlaylist; }
            }
            public int CurrentTrack
            {
                get { return currentTrack; }
            }
            //how many tracks are in the database file?
            protected int trackCount = -1;
            //how many playlists are in the database file?
            protected int playlistCount = -1;
            /// <summary>
            /// Filled by findPlaylist from a playlist's type-1 string chunk and read by
            /// readNextPlaylist and getiPodName.
            /// </summary>
            protected string currentPlaylistName = "";
            private iFileStream dbstream;
            /// <summary>
            /// Advanced only by readTrack and compared there against trackCount.
            /// </summary>
            protected int currentTrack;
            protected int currentPlaylist;
            /// <summary>
            /// Stays empty for the first two probed folders; for the other two it holds the prefix
            /// that readTrack puts between the drive and a track's stored path.
            /// </summary>
            protected string devicebasepath = "";
            private string ipodDrive;
            
            /// <summary>
            /// Call to automatically find the iTunesDB file on the device
            /// </summary>
            public iTunesDBFile(iDevice idev)
            {
                // Same device checks as the MusicLibrary constructor.
                if (idev == null || idev.DeviceType == iDeviceType.Unknown)
                {
                    throw new Exception(EX_NO_IPOD_FOUND);
                }
                devicebasepath = "";
                ipodDrive = idev.DriveLetter;
                iFileInfo dbFile;
                string dbpath = ipodDrive + ":\\" + ipoddbpath;
                dbFile = new iFileInfo(dbpath + ipod_dbname, idev);
                if (!dbFile.Exists)
                {
                    dbpath = ipodDrive + ":\\" + iphonedbpath;
                    dbFile = new iFileInfo(dbpath + ipod_dbname, idev);
                    if (!dbFile.Exists)
                    {
                        dbpath = ipodDrive + ":\\" + iphonedbpath_jbroken;
                        dbFile = new iFileInfo(dbpath + ipod_dbname, idev);
                        // Set before the existence check on purpose: if this folder is missing the
                        // next branch overwrites it, and if no folder exists the constructor
                        // throws.
                        devicebasepath = iphone_jbroken_basepath;
                        if (!dbFile.Exists)
                        {
                            dbpath = ipodDrive + ":\\" + itouch_old_jbroken;
                            dbFile = new iFileInfo(dbpath + ipod_dbname, idev);
                            devicebasepath = itouch_old_jbroken_basepath;
                            if (!dbFile.Exists)
                            {
                                throw new Exception(EX_NO_IPOD_FOUND);
                            }
                        }
                    }
                }
                // The stream stays open for the object's lifetime, and the owner must call Close
                // when finished.
                dbstream = new iFileStream(dbpath + ipod_dbname, idev, FileAccess.Read, FileShare.Read);
                // On failure the stream is closed here before rethrowing, because the caller never
                // receives an object whose Close it could call.
                try
                {
                    playlistCount = getPlaylistCount();
                }
                catch
                {
                    dbstream.Close();
                    throw;
                }
            }

            public void Close()
            {
                dbstream.Close();
            }

            /// <summary>
            /// Reads the four-byte chunk ID such as "mhbd" and advances the position by four bytes.
            /// </summary>
            protected string readHeaderID()
            {
                byte[] buffer = new byte[4];
                dbstream.Read(buffer, 0, 4);

                return Encoding.Default.GetString(buffer, 0, 4);
            }

            /// <summary>
            /// Little-endian: bytes 0x34 0x12 become 0x1234, as the high-index byte is added first
            /// and shifted up by each later multiply.
            /// </summary>
            protected int readLEShort()
            {
                int value = 0;
                byte[] buffer = new byte[2];
                dbstream.Read(buffer, 0, 2);

                for (int byteIndex = 1; byteIndex >= 0; byteIndex--)
                {
                    value *= 256;
                    value += buffer[byteIndex];
                }
                return value;
            }
            /// <summary>
            /// Same scheme over four bytes: 0x10 0x00 0x00 0x00 gives 16.
            /// </summary>
            protected int readLEInt()
            {
                int value = 0;
                byte[] buffer = new byte[4];
                dbstream.Read(buffer, 0, 4);

                for (int byteIndex = 3; byteIndex >= 0; byteIndex--)
                {
                    value *= 256;
                    value += buffer[byteIndex];
                }
                return value;
            }

            /// <summary>
            /// Eight-byte form of the same scheme, used for the track's sample count.
            /// </summary>
            protected long readLELong()
            {
                long value = 0;
                byte[] buffer = new byte[8];
                dbstream.Read(buffer, 0, 8);

                for (int byteIndex = 7; byteIndex >= 0; byteIndex--)
                {
                    value *= 256;
                    value += buffer[byteIndex];
                }
                return value;
            }

            /// <summary>
            /// Refuses a length that is negative or runs past the end of the stream, so a damaged
            /// length field raises EX_DB_FORMAT_UNKNOWN instead of allocating a huge buffer.
            /// </summary>
            private byte[] readBytes(int length)
            {
                if (length < 0 || length > dbstream.Length - dbstream.Position)
                {
                    throw new Exception(EX_DB_FORMAT_UNKNOWN);
                }
                byte[] buffer = new byte[length];
                dbstream.Read(buffer, 0, length);
                return buffer;
            }
            
            /// <summary>
            /// Leaves the position at the start of the first "mhsd" chunk, ready for getmhsdInfo.
            /// </summary>
            protected void findFirstmhsd()
            {
                dbstream.Seek(0, SeekOrigin.Begin);

                if (readHeaderID() != "mhbd")
                {
                    throw new Exception(EX_DB_FORMAT_UNKNOWN);
                }
                // The four ID bytes and four length bytes are already read, so subtracting 8 from
                // the header length lands right after the "mhbd" header; a length of 104 skips 96
                // more bytes.
                int memoryOffset = readLEInt() - 8;

                dbstream.Seek(memoryOffset, SeekOrigin.Current);

                if (readHeaderID() != "mhsd")
                {
                    throw new Exception(EX_DB_FORMAT_UNKNOWN);
                }
                // Steps back over the ID just checked so the caller starts at the chunk boundary.
                dbstream.Seek(-4, SeekOrigin.Current);
            }

            /// <summary>
            /// Reads the chunk's offset and three length and type fields, then seeks back the 16
            /// bytes read so the position is unchanged when it returns.
            /// </summary>
            private mhsdInfo getmhsdInfo()
            {
                mhsdInfo tmhsdInfo;

                tmhsdInfo.offset = dbstream.Position;

                if( readHeaderID() != "mhsd")
                {
                    throw new Exception(EX_DB_FORMAT_UNKNOWN);
                }
                tmhsdInfo.headerLength = readLEInt();
                tmhsdInfo.totalLength = readLEInt();
                tmhsdInfo.type = readLEInt();

                dbstream.Seek(-16, SeekOrigin.Current);
                return tmhsdInfo;
            }

            /// <summary>
            /// offset is an absolute stream position; headerLength and totalLength are counted from
            /// it, so offset plus totalLength is where the next chunk starts.
            /// </summary>
            private struct mhsdInfo
            {
                public long offset;
                public int headerLength;
                public int totalLength;
                public int type;
            }
            
            /// <summary>
            /// Reads the 12 bytes of ID, header length and track count, then rewinds them so the
            /// caller can skip the header from the chunk start.
            /// </summary>
            private mhltInfo getmhltInfo()
            {
                if (readHeaderID() != "mhlt")
                {
                    throw new Exception(EX_DB_FORMAT_UNKNOWN);
                }
                mhltInfo tmhltInfo;

                tmhltInfo.headerLength = readLEInt();
                tmhltInfo.trackCount = readLEInt();
                dbstream.Seek(-12, SeekOrigin.Current);
                return tmhltInfo;
            }

            private struct mhltInfo
            {
                public int headerLength;
                public int trackCount;
            }
            


            /// <summary>
            /// Reads a track in the library, stores in it a struct, and returns that struct
            /// </summary>
            /// <returns></returns>
            public Track readTrack()
            {

                // Must be called with the position on an "mhit" chunk; on return the position is
                // at the end of that track's chunk, so consecutive calls walk the track list.
                int headerLength;
                //used to seek to next track
                long totalTrackHeaderLength;
                int subsections;
               
                Track newTrack = new Track();

                // Every fixed field below is read at headerStart plus a set offset, so the order
                // of reads matters only within each run of consecutive fields.
                long headerStart = dbstream.Position;

                // Once currentTrack has passed trackCount the method throws EX_TRACKNUM_OOR
                // instead of reading.
                if (currentTrack <= trackCount)
                {

                if (readHeaderID() != "mhit")
                {
                    throw new Exception(EX_DB_FORMAT_UNKNOWN);
                }
                headerLength = readLEInt();
                // Stored as an absolute position, which is where the stream is moved after the
                // string chunks.
                totalTrackHeaderLength = headerStart + readLEInt();
                subsections = readLEInt();
                newTrack.trackID = readLEInt();

                dbstream.Position = headerStart + 24;
                newTrack.fileType = readLEInt();
                dbstream.Position = headerStart + 30;
                newTrack.isCompilation = (dbstream.ReadByte() == 1);
                newTrack.rating = dbstream.ReadByte();
                dbstream.Position = headerStart + 36;
                newTrack.fileSize = readLEInt();
                newTrack.trackLength = readLEInt();
                newTrack.trackNum = readLEInt();
                newTrack.totalTracks = readLEInt();
                newTrack.year = readLEInt();
                newTrack.bitRate = readLEInt();
                newTrack.sampleRate = readLEInt();
                newTrack.volume = readLEInt();
                newTrack.startTime = readLEInt();
                newTrack.stopTime = readLEInt();
                newTrack.soundCheckVal = readLEInt();
                // Two consecutive counts are read and added together into one play count.
                newTrack.playCount = readLEInt() + readLEInt();
                
                dbstream.Position = headerStart + 92;
                newTrack.discNumber = readLEInt();
                newTrack.totalDiscs = readLEInt();
                newTrack.userid = readLEInt();

                dbstream.Position = headerStart + 122;
                newTrack.bpm = readLEShort();
                dbstream.Position = headerStart + 146;
                newTrack.isExplicit = (readLEShort() == 1);
                dbstream.Position = headerStart + 177;
                newTrack.isMovie = (dbstream.ReadByte() == 1);
                dbstream.Position = headerStart + 184;
                newTrack.preGap = readLEInt();
                newTrack.sampleCount = readLELong();
                dbstream.Position = headerStart + 200;
                newTrack.postGap = readLEInt();
                dbstream.Position = headerStart + 208;
                newTrack.mediaType = readLEInt();
                newTrack.seasonNo = readLEInt();
                newTrack.episodeNo = readLEInt();
                dbstream.Position = headerStart + 248;
                newTrack.gaplessData = readLEInt();
                dbstream.Position = headerStart + 256;
                newTrack.isGapless = (readLEShort() == 1);
                newTrack.isGaplessAlbum = (readLEShort() == 1);

                // String chunks start right after the track header, whose length was read from the
                // chunk itself.
                dbstream.Position = headerStart + headerLength;
                for (int subsection = 0; subsection < subsections; subsection++)
                    {
                        long sectionStart = dbstream.Position;

                        if (readHeaderID() != "mhod")
                        {
                            throw new Exception(EX_DB_FORMAT_UNKNOWN);
                        }
                        readLEInt();
                        int sectionInfoLength = readLEInt();
                        int sectionType = readLEInt();

                        // Only types up to 31, apart from 15, 16 and 17, are decoded as strings;
                        // others are skipped whole by the position reset below.
                        if (sectionType <= 31 && sectionType != 15 && sectionType != 16 && sectionType != 17)
                        {
                            // The byte length of the string sits 28 bytes into the chunk and the
                            // text starts at byte 40; it is decoded as UTF-16 little-endian.
                            dbstream.Position = sectionStart + 28;
                            int sectionLength = readLEInt();

                            dbstream.Position = sectionStart + 40;
                            byte[] stringInfoByteArray = readBytes(sectionLength);
                            string sectionString = Encoding.Unicode.GetString(stringInfoByteArray);
                
                        switch(sectionType)
                            {
                            case 1:
                                newTrack.title = sectionString;
                                break;
                            case 2:
                                // A path under the ":Purchases:" folder marks the track as
                                // purchased.
                                if (sectionString.StartsWith(":Purchases:"))
                                {
                                    newTrack.purchased = true;
                                }
                                else
                                {
                                    newTrack.purchased = false;
                                }
                                // Colons become backslashes and the drive and base path are put in
                                // front: with drive "E" and no base path, ":a:b.mp3" becomes
                                // "E:\a\b.mp3".
                                newTrack.path = ipodDrive + ":" + devicebasepath + sectionString.Replace(':', '\\');
                                break;
                            case 3:
                                newTrack.album = sectionString;
                                break;
                            case 4:
                                newTrack.artist = sectionString;
                                break;
                            case 5:
                                newTrack.genre = sectionString;
                                break;
                            case 6:
                                newTrack.fileTypeStr = sectionString;
                                break;
                            case 7:
                                newTrack.EQSetting = sectionString;
                                break;
                            case 8:
                                newTrack.comment = sectionString;
                                break;
                            case 12:
                                newTrack.composer = sectionString;
                                break;
                            case 14:
                                newTrack.description = sectionString;
                                break;
                            case 18:
                                newTrack.subtitle = sectionString;
                                break;
                            case 19:
                                newTrack.show = sectionString;
                                break;
                            case 20:
                                newTrack.episode = sectionString;
                                break;
                            case 21:
                                newTrack.network = sectionString;
                                break;
                            case 22:
                                 newTrack.albumArtist = sectionString;
                                 break;
                            case 23:
                                newTrack.artistSortable = sectionString;
                                break;
                            case 24:
                                newTrack.keyWords = sectionString;
                                break;
                            case 27:
                                newTrack.titleSortable = sectionString;
                                break;
                            case 28:
                                newTrack.albumSortable = sectionString;
                                break;
                            case 29:
                                newTrack.albumArtistSortable = sectionString;
                                break;
                            case 30:
                                newTrack.composerSortable = sectionString;
                                break;
                            case 31:
                                newTrack.showSortable = sectionString;
                                break;
                            default:
                                
                                break;
                            }
                        }
                        //some track headers aren't followed by a payload. in this case the new mhod follows
                        //straight away
                        dbstream.Position = (sectionStart + sectionInfoLength);
                        
                    }
                //skip to the next track header if you aren't already there from just reading the track
                dbstream.Seek(totalTrackHeaderLength, SeekOrigin.Begin);
                // Counted only after a successful read, so an exception midway leaves currentTrack
                // unchanged.
                currentTrack++;
                }
                else
                {
                    throw new Exception(EX_TRACKNUM_OOR);
                }

                return newTrack;
            }
             
            /// <summary>
            /// Walks past the "mhbd" header and across "mhsd" chunks until it finds one of type 2,
            /// then reads the playlist count from the "mhlp" chunk that follows. It ends with the
            /// stream at 0 and currentPlaylist reset.
            /// </summary>
            protected int getPlaylistCount()
            {
                int skipLength = 0;
                int playlistCount = 0;
                int tempOffset = 0;
                
                
                dbstream.Seek(0, SeekOrigin.Begin);
                string foundHeader;
                if ((foundHeader = readHeaderID()) != "mhbd")
                {
                    throw new Exception(EX_DB_FORMAT_UNKNOWN);
                }
                // 8 bytes of the header were already read.
                skipLength = readLEInt() - 8;
                dbstream.Seek(skipLength, SeekOrigin.Current);
                int mhsdType = 0;
                do
                {
                    string nextHeader;
                    if ((nextHeader = readHeaderID()) != "mhsd")
                    {
                        throw new Exception("iPod database format not recognized! didn't get far - " + foundHeader + " " + tempOffset);
                    }

                    // 16 bytes of this chunk (ID and three fields) are read by now, so skipLength
                    // reaches the end of its header and tempOffset the start of the next chunk.
                    skipLength = readLEInt() - 16;
                    tempOffset = readLEInt() - 16;
                    mhsdType = readLEInt();
                    if (mhsdType != 2)
                    {
                        // A total length of 16 or less would leave the walk in place or move it
                        // backwards, so it is treated as a bad format instead of looping.
                        if (tempOffset <= 0)
                        {
                            throw new Exception(EX_DB_FORMAT_UNKNOWN);
                        }
                        dbstream.Seek(tempOffset, SeekOrigin.Current);
                    }
                    foundHeader = nextHeader;

                } while (mhsdType != 2);

                // Moves from the end of the four fields to the end of the type-2 chunk's header,
                // where "mhlp" must begin.
                dbstream.Seek(skipLength, SeekOrigin.Current);


                if (readHeaderID() != "mhlp")
                {
                    throw new Exception("iPod database format not recognized! Playcount 1");
                }
                
                // The "mhlp" header length is read only to reach the count after it.
                readLEInt();
                playlistCount = readLEInt();

                // Rewinds so later readers start from a known position, as findPlaylist and
                // findFirstmhsd each seek to 0 themselves anyway.
                dbstream.Seek(0, SeekOrigin.Begin);
                currentPlaylist = 0;
                return playlistCount;
            }

            //this will get a playlist by index, starting at the first one
            //remember indexes start at zero
            //best way to use this would be to find the playlist size then read all consecutive playlists
            protected void findPlaylist(int index)
            {
                // Repeats getPlaylistCount's walk to the type-2 section on every call, so each
                // lookup costs a scan from the start of the file.
                dbstream.Seek(0,SeekOrigin.Begin);

                if (readHeaderID() != "mhbd")
                {
                    throw new Exception(EX_DB_FORMAT_UNKNOWN);
                }
                int skipLength = readLEInt() - 8;
                dbstream.Seek(skipLength, SeekOrigin.Current);
                int mhsdType;
                int tempOffset;
                do
                {
                    if(readHeaderID() != "mhsd")
                    {
                        throw new Exception(EX_DB_FORMAT_UNKNOWN);
                    }
                   
                    skipLength = readLEInt() -16;
                    tempOffset = readLEInt()-16;
                    mhsdType = readLEInt();
                    if (mhsdType != 2)
                    {
                        if (tempOffset <= 0)
                        {
                            throw new Exception(EX_DB_FORMAT_UNKNOWN);
                        }
                        dbstream.Seek(tempOffset, SeekOrigin.Current);
                    }
                    
                } while (mhsdType != 2);
                
                dbstream.Seek(skipLength, SeekOrigin.Current);
                if (readHeaderID() != "mhlp")
                {
                    throw new Exception(EX_DB_FORMAT_UNKNOWN);
                }
                // 12 bytes of "mhlp" (ID, header length, count) are read, so this skips the rest
                // of its header to the first "mhyp".
                skipLength = readLEInt() - 12;
                int playlistCount = readLEInt();

                dbstream.Seek(skipLength, SeekOrigin.Current);
                // An index past the last playlist raises EX_DB_FORMAT_UNKNOWN; with 5 playlists
                // the valid indexes are 0 to 4.
                if (index > playlistCount-1)
                {
                    throw new Exception(EX_DB_FORMAT_UNKNOWN);
                }

                // Each earlier "mhyp" chunk is skipped whole using the field after its header
                // length, minus the 12 bytes already read.
                for (int skipCounter = 0; skipCounter < index; skipCounter++)
                {
                    if (readHeaderID() != "mhyp")
                    {
                        throw new Exception(EX_DB_FORMAT_UNKNOWN);
                    }
                    readLEInt();
                    skipLength = readLEInt() - 12;
                    dbstream.Seek(skipLength, SeekOrigin.Current);
                }

                if (readHeaderID() != "mhyp")
                {
                    throw new Exception(EX_DB_FORMAT_UNKNOWN);
                }

                // 20 bytes are read by the time the seek below runs (ID and four fields), hence
                // the 20 subtracted before skipping the rest of the header.
                skipLength = readLEInt() - 20;
                tempOffset = readLEInt() - 20;
                int subsections = readLEInt();
                // trackCount now holds this playlist's item count, which readNextPlaylist uses as
                // its loop bound.
                trackCount = readLEInt();

                // Leaves the position on the playlist's first string chunk; after the loop it
                // rests on the first "mhip" item, which readNextPlaylist reads next.
                dbstream.Seek(skipLength, SeekOrigin.Current);
                for (int subsection = 0; subsection < subsections; subsection++)
                    {
                        long sectionStart = dbstream.Position;

                        if (readHeaderID() != "mhod")
                        {
                            throw new Exception("iPod database format not recognized! Playcount 4");
                        }
                        readLEInt();
                        int sectionInfoLength = readLEInt();
                        int sectionType = readLEInt();

                        // Only type 1 is decoded, using the same 28 and 40 byte layout as the
                        // track strings, and it becomes currentPlaylistName.
                        if(sectionType == 1)
                        {
                            dbstream.Position = sectionStart + 28;
                            int stringInfoLength = readLEInt();

                            dbstream.Position = sectionStart + 40;
                            byte[] stringInfoByteArray = readBytes(stringInfoLength);
                            string sectionString = Encoding.Unicode.GetString(stringInfoByteArray);
                            currentPlaylistName = sectionString;
                        }

                        //some track headers aren't followed by a payload. in this case the new mhod follows
                        //straight away
                        dbstream.Position = (sectionStart + sectionInfoLength);
                    }
            }

            /// <summary>
            /// Reads one "mhip" item and leaves the position where the next item begins.
            /// </summary>
            private int readTrackID()
            {
                int trackID, playlistHeaderLength;
                long sectionStart = dbstream.Position;

                if (readHeaderID() != "mhip")
                {
                    throw new Exception(EX_DB_FORMAT_UNKNOWN);
                }
                readLEInt();
                playlistHeaderLength = readLEInt();

                // The track ID is read 24 bytes into the item.
                dbstream.Position = sectionStart + 24;
                trackID = readLEInt();
                // Moves past the item by the length taken from its third four-byte field, rather
                // than by the bytes read.
                dbstream.Position = sectionStart+playlistHeaderLength;
                return trackID;
            }

            /// <summary>
            /// Reads the next playlist and resolves its tracks against the main library
            /// </summary>
            /// <param name="mainLibrary"></param>
            /// <returns></returns>
            public Playlist readNextPlaylist(Playlist mainLibrary)
            {
                List<Track> newTrackList = new List<Track>();
                Playlist newPlaylist = new Playlist();
                int itemPosition;

                //here we're comparing this to our main library playlist's tracklist
                //then we just add the track from the track's position in the other list
                
                TrackComparer comp = new TrackComparer();

                // Moved to the next index before finding it, so after getMainLibrary reset it to 0
                // the first call reads playlist 1.
                currentPlaylist++;
                // Also sets trackCount to this playlist's item count and currentPlaylistName to
                // its name.
                findPlaylist(currentPlaylist);

                Track newTrack = new Track();
                // The loop variable hides the field, so this.trackCount is the playlist's item
                // count set by findPlaylist.
                for (int trackCount = 0; trackCount < this.trackCount; trackCount++)
                {
                         newTrack.trackID = readTrackID();
                        // A linear search by ID through the library for every item; an item whose
                        // ID is not in the library is dropped from the playlist.
                        itemPosition = mainLibrary.trackList.FindIndex(track => comp.Compare(track, newTrack) == 0);

                        if (itemPosition >= 0)
                        {
                            newTrackList.Add(mainLibrary.trackList[itemPosition]);
                        }
                }

                newPlaylist.name = currentPlaylistName;
                newPlaylist.trackList = newTrackList;

                return newPlaylist;
            }

            /// <summary>
            /// Walks every "mhsd" section from the first to the end of the stream and reads the
            /// tracks of sections of type 1 or 6 into a single "Library" playlist, leaving
            /// trackCount equal to the number of tracks read.
            /// </summary>
            public Playlist getMainLibrary()
            {
                List<Track> newTrackList = new List<Track>();
                Playlist newPlaylist = new Playlist();

                currentPlaylist=0;
                findFirstmhsd();
                do
                {
                    mhsdInfo info = getmhsdInfo();
                    // A zero or negative length would stop the walk from moving, so it is rejected
                    // rather than looping forever.
                    if (info.totalLength <= 0)
                    {
                        throw new Exception(EX_DB_FORMAT_UNKNOWN);
                    }

                    // Tracks from each section of type 1 or 6 found are appended to the same list.
                    if (info.type == 1 || info.type == 6)
                    {
                        // The "mhlt" track list starts right after the section header.
                        dbstream.Seek(info.offset + info.headerLength, SeekOrigin.Begin);
                        mhltInfo trackListing = getmhltInfo();
                        // getmhltInfo rewound to the "mhlt" start, so skipping its header length
                        // reaches the first "mhit".
                        dbstream.Seek(trackListing.headerLength, SeekOrigin.Current);
                        for (int tracksFound = 0; tracksFound < trackListing.trackCount; tracksFound++)
                        {
                            newTrackList.Add(readTrack());
                        }
                    }
                    // Jumps to the next section from the recorded offset, whatever position the
                    // track reads left behind.
                    dbstream.Seek(info.offset + info.totalLength, SeekOrigin.Begin);
                } while (dbstream.Position < dbstream.Length);
                trackCount = newTrackList.Count;
                newPlaylist.name = "Library";
                newPlaylist.trackList = newTrackList;
                return newPlaylist;
            }


            /// <summary>
            /// Moves the shared position to playlist 0 and overwrites trackCount and
            /// currentPlaylistName as a side effect.
            /// </summary>
            public string getiPodName()
            {
                findPlaylist(0);
                return currentPlaylistName;
            }
           
        }

        /// <summary>
        /// Reads an iPhone's SQLite library, Library.itdb with Locations.itdb, into playlists
        /// </summary>
        protected class iPhoneSQLiteDBLoader
        {
            public List<Playlist> PlaylistList
            {
                get { return playlistList; }
            }
            public string iPhoneName
            {
                get { return iphoneName; }
            }
            /// <summary>
            /// Gains the library first and then one playlist per other container, all in the
            /// constructor.
            /// </summary>
            protected List<Playlist> playlistList = new List<Playlist>();
            protected string iphoneName;

            //{0} and {1} take the genre and file type columns and their joins, where the database has them
            protected const string trackQuery = "SELECT item.pid, item.title, item.artist, item.album, item.track_number, item.year, item.media_kind, "
                + "base_location.path, location.location{0} FROM item "
                + "JOIN loc.location ON location.item_pid = item.pid AND location.sub_id = @subID "
                + "JOIN loc.base_location ON base_location.id = location.base_location_id{1} ORDER BY item.pid";

            /// <summary>
            /// Adds the genre and file-type columns (numbers 9 and 10) and LEFT JOINs so tracks
            /// without a genre or kind still appear with nulls.
            /// </summary>
            public iPhoneSQLiteDBLoader(iDevice idev)
                : this(idev, ", genre_map.genre, location_kind_map.kind",
                    " LEFT JOIN genre_map ON genre_map.id = item.genre_id LEFT JOIN location_kind_map ON location_kind_map.id = location.kind_id")
            {
            }

            /// <summary>
            /// Does all the reading at construction, so a failure in any query surfaces from the
            /// constructor, where loadSQLiteDB can catch a SQLiteException.
            /// </summary>
            protected iPhoneSQLiteDBLoader(iDevice idev, string genreAndKindColumns, string genreAndKindJoins)
            {
                string devicebasepath = "";
                // Falls back through the same folders as isUpdatediPhone, setting the base path
                // prefix for the two later layouts; the last folder is used without an existence
                // check.
                string dbpath = idev.DriveLetter + ":\\" + iphonedbpath + iphone_sqlite_dir;
                if (!new iFileInfo(dbpath + iphone_sqlite_libraryfile, idev).Exists)
                {
                    dbpath = idev.DriveLetter + ":\\" + iphonedbpath_jbroken + iphone_sqlite_dir;
                    devicebasepath = iphone_jbroken_basepath;
                    if (!new iFileInfo(dbpath + iphone_sqlite_libraryfile, idev).Exists)
                    {
                        dbpath = idev.DriveLetter + ":\\" + itouch_old_jbroken + iphone_sqlite_dir;
                        devicebasepath = itouch_old_jbroken_basepath;
                    }
                }
                //the device's files aren't on a drive, so SQLite reads local copies
                string libraryFile = Path.GetTempFileName();
                string locationsFile = Path.GetTempFileName();
                try
                {
                    copyFromDevice(dbpath + iphone_sqlite_libraryfile, idev, libraryFile);
                    copyFromDevice(dbpath + iphone_sqlite_locationsfile, idev, locationsFile);
                    // Opened read-only on the local copy of Library.itdb.
                    using (SQLiteConnection connection = new SQLiteConnection(iphone_sqlite_connection_string_base + libraryFile + iphone_sqlite_connection_string_suffix))
                    {
                        connection.Open();
                        // The Locations copy is attached under the name "loc", which the track
                        // query's loc.location and loc.base_location refer to.
                        using (SQLiteCommand attach = new SQLiteCommand("ATTACH DATABASE @locations AS loc", connection))
                        {
                            attach.Parameters.AddWithValue("@locations", locationsFile);
                            attach.ExecuteNonQuery();
                        }
                        // Track paths are built from "<drive>:" plus the base path plus a
                        // backslash, for example "E:\" when there is no base path.
                        Playlist library = readLibrary(connection, idev.DriveLetter + ":" + devicebasepath + "\\",
                            string.Format(trackQuery, genreAndKindColumns, genreAndKindJoins));
                        playlistList.Add(library);
                        // Needs the library's track list to map container items back to Track
                        // objects, so it must run after readLibrary.
                        readPlaylists(connection, library.trackList);
                    }
                }
                finally
                {
                    File.Delete(libraryFile);
                    File.Delete(locationsFile);
                }
            }

            /// <summary>
            /// Turns a NULL column into a null int instead of letting GetInt32 fail.
            /// </summary>
            private static int? readInt(SQLiteDataReader reader, int column)
            {
                return reader.IsDBNull(column) ? (int?)null : reader.GetInt32(column);
            }

            /// <summary>
            /// Reads every track into the "Library" playlist, and the device's name
            /// </summary>
            private Playlist readLibrary(SQLiteConnection connection, string trackPathBase, string query)
            {
                // Every row of the joined query becomes one Track in pid order; the device name is
                // read afterwards from the primary container.
                Playlist library = new Playlist();
                library.name = "Library";
                library.trackList = new List<Track>();
                using (SQLiteCommand command = new SQLiteCommand(query, connection))
                {
                    // Only location rows with sub_id 0 are joined, one per item.
                    command.Parameters.AddWithValue("@subID", 0);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Track newTrack = new Track();
                            newTrack.trackID = reader.GetInt64(0);
                            newTrack.title = reader[1] as string;
                            newTrack.artist = reader[2] as string;
                            newTrack.album = reader[3] as string;
                            newTrack.trackNum = readInt(reader, 4);
                            newTrack.year = readInt(reader, 5);
                            newTrack.mediaType = readInt(reader, 6);
                            // Base folder and file location are joined and forward slashes turned
                            // into backslashes: with base "E:\", "a/b" and "c.mp3" give
                            // "E:\a\b\c.mp3". GetString fails on a NULL in either column.
                            newTrack.path = trackPathBase + (reader.GetString(7) + "\\" + reader.GetString(8)).Replace('/', '\\');
                            // The nine-column query of the older format has no genre or file-type
                            // columns, so those fields stay null for it.
                            if (reader.FieldCount > 9)
                            {
                                newTrack.genre = reader[9] as string;
                                newTrack.fileTypeStr = reader[10] as string;
                            }
                            library.trackList.Add(newTrack);
                        }
                    }
                }
                // The device name is the name of the container marked primary in db_info; with no
                // matching row ExecuteScalar returns null and so does iPhoneName.
                using (SQLiteCommand command = new SQLiteCommand("SELECT container.name FROM container JOIN db_info ON container.pid = db_info.primary_container_pid", connection))
                {
                    iphoneName = command.ExecuteScalar() as string;
                }
                return library;
            }

            /// <summary>
            /// Reads every container but the whole library as a playlist, its tracks in their order
            /// </summary>
            private void readPlaylists(SQLiteConnection connection, List<Track> trackList)
            {
                // Maps each pid to its Track so every container item is found in one lookup;
                // trackID is always set by readLibrary, so Value is safe to read here.
                Dictionary<long, Track> tracks = new Dictionary<long, Track>();
                foreach (Track track in trackList)
                {
                    // The indexer replaces a duplicate pid instead of throwing, so the last track
                    // read with that pid wins.
                    tracks[track.trackID.Value] = track;
                }
                // Every container other than the primary one becomes a playlist, in pid order,
                // even one with no tracks.
                using (SQLiteCommand command = new SQLiteCommand("SELECT container.pid, container.name FROM container, db_info WHERE container.pid <> db_info.primary_container_pid ORDER BY container.pid", connection))
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Playlist newPlaylist = new Playlist();
                        newPlaylist.name = reader[1] as string;
                        newPlaylist.trackList = new List<Track>();
                        // Items come back in their stored physical_order, which keeps the
                        // playlist's track order.
                        using (SQLiteCommand items = new SQLiteCommand("SELECT item_pid FROM item_to_container WHERE container_pid = @containerPid ORDER BY physical_order", connection))
                        {
                            items.Parameters.AddWithValue("@containerPid", reader.GetInt64(0));
                            using (SQLiteDataReader itemReader = items.ExecuteReader())
                            {
                                Track track;
                                while (itemReader.Read())
                                {
                                    // Items with no matching library track are skipped rather than
                                    // failing the load.
                                    if (tracks.TryGetValue(itemReader.GetInt64(0), out track))
                                    {
                                        newPlaylist.trackList.Add(track);
                                    }
                                }
                            }
                        }
                        playlistList.Add(newPlaylist);
                    }
                }
            }
        }

        /// <summary>
        /// Reads an older iPhone library, which has no genre_map or location_kind_map: genre and
        /// file type stay unset
        /// </summary>
        protected class iPhoneSQLiteDBLoader300 : iPhoneSQLiteDBLoader
        {
            /// <summary>
            /// Both format strings are empty, so the query returns only nine columns.
            /// </summary>
            public iPhoneSQLiteDBLoader300(iDevice idev)
                : base(idev, "", "")
            {
            }
        }
    }
}
