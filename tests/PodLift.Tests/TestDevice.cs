/*
 * Builds temporary device folders for the tests. Each TestDevice makes a fresh temp folder and
 * points POMME_DEVICE_ROOT at it. Dispose clears the variable and deletes the folder, so only one
 * device can be live at a time. The iPod factory assembles a binary database from nested chunks
 * and writes the music files beside it. Each chunk is a tag, a header length and a total length,
 * followed by fields and child chunks. The iPhone factory writes a library and a locations SQLite
 * file under an optional folder prefix.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using Pomme;
using Xunit;

// The tests share POMME_DEVICE_ROOT and the settings store.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PodLift.Tests
{
    /// <summary>
    /// A device folder for the Pomme stand-in, laid out by the test, which is the connected device while it lives
    /// </summary>
    public class TestDevice : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps devices from different tests apart.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "podlift-" + Guid.NewGuid());

        public TestDevice()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("POMME_DEVICE_ROOT", Root);
        }

        public void Dispose()
        {
            // Clearing the variable leaves no device for any later load.
            Environment.SetEnvironmentVariable("POMME_DEVICE_ROOT", null);
            Directory.Delete(Root, true);
        }

        public MusicLibrary Load()
        {
            return new MusicLibrary(iDevice.GetConnectedDevice());
        }

        public string Write(string path, byte[] content)
        {
            // Forward slashes in the path are fine for Path.Combine on Windows; parent folders are
            // created as needed.
            string file = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, content);
            return file;
        }

        /// <summary>
        /// An iPod: an iTunesDB of tracks 10 "One" (F00/ONE.mp3), 11 "Two" (F01/TWO.m4a) and 12 "AC/DC"
        /// (F00/THREE.mp3), all of gapless albums, the master playlist "Test iPod" and "Favourites" (12, 10); and their files
        /// </summary>
        public static TestDevice iPod()
        {
            TestDevice device = new TestDevice();
            // The pair 8, 3 overwrites the total length just written at offset 8 with 3, the
            // number of tracks given; the playlist list does the same with 2.
            byte[] tracks = Chunk("mhlt", 12, new[] { 8, 3 },
                Track(10, 1, "One", "Artist A", "Album X", ":iPod_Control:Music:F00:ONE.mp3"),
                Track(11, 2, "Two", "Artist A", "Album X", ":iPod_Control:Music:F01:TWO.m4a"),
                Track(12, 3, "AC/DC", "Artist B", "Album Y", ":iPod_Control:Music:F00:THREE.mp3"));
            byte[] playlists = Chunk("mhlp", 12, new[] { 8, 2 },
                Playlist("Test iPod", 10, 11, 12), Playlist("Favourites", 12, 10));
            // The root holds two mhsd chunks, with 1 and 2 at offset 12, wrapping the track list
            // and the playlist list.
            device.Write("iPod_Control/iTunes/iTunesDB", Chunk("mhbd", 12, new int[0],
                Chunk("mhsd", 16, new[] { 12, 1 }, tracks), Chunk("mhsd", 16, new[] { 12, 2 }, playlists)));
            device.Write("iPod_Control/Music/F00/ONE.mp3", Encoding.ASCII.GetBytes("one"));
            device.Write("iPod_Control/Music/F01/TWO.m4a", Encoding.ASCII.GetBytes("two"));
            device.Write("iPod_Control/Music/F00/THREE.mp3", Encoding.ASCII.GetBytes("three"));
            return device;
        }

        /// <param name="fields">pairs of offset and value, written over the chunk</param>
        static byte[] Chunk(string tag, int headerLength, int[] fields, params byte[][] children)
        {
            // The size is the header plus all children, so the length at offset 8 covers the whole
            // subtree.
            byte[] chunk = new byte[headerLength + children.Sum(child => child.Length)];
            Encoding.ASCII.GetBytes(tag).CopyTo(chunk, 0);
            BitConverter.GetBytes(headerLength).CopyTo(chunk, 4);
            BitConverter.GetBytes(chunk.Length).CopyTo(chunk, 8);
            children.SelectMany(child => child).ToArray().CopyTo(chunk, headerLength);
            // Fields are written last, so they may land inside a child. For example, Mhod(1,
            // "One") is 24 + 16 + 6 = 46 bytes and writes the length 6 at offset 28, inside its
            // 16-byte padding child.
            for (int i = 0; i < fields.Length; i += 2)
            {
                BitConverter.GetBytes(fields[i + 1]).CopyTo(chunk, fields[i]);
            }
            return chunk;
        }

        static byte[] Mhod(int type, string text)
        {
            // UTF-16 little endian, two bytes per character.
            byte[] value = Encoding.Unicode.GetBytes(text);
            return Chunk("mhod", 24, new[] { 12, type, 28, value.Length }, new byte[16], value);
        }

        static byte[] Track(int id, int number, string title, string artist, string album, string path)
        {
            // Writes id at offset 16 and number at 44; the children are the title, path, album and
            // artist strings, of types 1 to 4.
            return Chunk("mhit", 264, new[] { 12, 4, 16, id, 44, number, 258, 1 },
                Mhod(1, title), Mhod(2, path), Mhod(3, album), Mhod(4, artist));
        }

        static byte[] Playlist(string name, params int[] trackIDs)
        {
            // Offset 16 gets the number of track ids; the children are the name string, then one
            // mhip per id with the id at offset 24.
            return Chunk("mhyp", 20, new[] { 12, 1, 16, trackIDs.Length },
                new[] { Mhod(1, name) }.Concat(trackIDs.Select(id => Chunk("mhip", 28, new[] { 24, id }))).ToArray());
        }

        /// <summary>
        /// An iPhone whose library sits under prefix: tracks 7 "Seven" (F02/SEVEN.mp3) and 5 "Five" (F02/FIVE.m4a),
        /// the whole library "Test iPhone" and "Road" (7, 5). Without genres, the library lacks genre_map
        /// and location_kind_map.
        /// </summary>
        public static TestDevice iPhone(string prefix, bool genres)
        {
            TestDevice device = new TestDevice();
            // The prefix goes in front of the library folder, for example var/root/media/ in the
            // jailbroken layout test.
            string dbpath = Path.Combine(device.Root, prefix + "iTunes_Control/iTunes/iTunes Library.itlp/");
            Directory.CreateDirectory(dbpath);
            // item_to_container orders each container separately: 100 lists 5 then 7, and 200
            // lists 7 then 5.
            Sql(dbpath + "Library.itdb",
                "CREATE TABLE db_info (pid INTEGER, primary_container_pid INTEGER);" +
                "CREATE TABLE item (pid INTEGER PRIMARY KEY, title TEXT, artist TEXT, album TEXT, track_number INTEGER, year INTEGER, genre_id INTEGER, media_kind INTEGER);" +
                "CREATE TABLE container (pid INTEGER PRIMARY KEY, name TEXT, parent_pid INTEGER, is_hidden INTEGER);" +
                "CREATE TABLE item_to_container (item_pid INTEGER, container_pid INTEGER, physical_order INTEGER);" +
                "INSERT INTO db_info VALUES (1, 100);" +
                "INSERT INTO item VALUES (7, 'Seven', 'Artist C', 'Album Z', 4, 2001, 1, 1), (5, 'Five', 'Artist C', 'Album Z', 2, 2001, 1, 1);" +
                "INSERT INTO container VALUES (100, 'Test iPhone', 0, 0), (200, 'Road', 0, 0);" +
                "INSERT INTO item_to_container VALUES (5, 100, 0), (7, 100, 1), (5, 200, 1), (7, 200, 0);" +
                (genres ? "CREATE TABLE genre_map (id INTEGER, genre TEXT); INSERT INTO genre_map VALUES (1, 'Jazz');" +
                    "CREATE TABLE location_kind_map (id INTEGER, kind TEXT); INSERT INTO location_kind_map VALUES (3, 'MPEG audio file');" : ""));
            // Every location joins to base_location 1, so track 7's file is
            // iTunes_Control/Music/F02/SEVEN.mp3; track 5 also has a second row with sub_id 1.
            Sql(dbpath + "Locations.itdb",
                "CREATE TABLE location (item_pid INTEGER, sub_id INTEGER, base_location_id INTEGER, location TEXT, kind_id INTEGER, file_size INTEGER);" +
                "CREATE TABLE base_location (id INTEGER, path TEXT);" +
                "INSERT INTO location VALUES (7, 0, 1, 'F02/SEVEN.mp3', 3, 5), (5, 0, 1, 'F02/FIVE.m4a', 3, 4), (5, 1, 1, 'F02/FIVE-ART.jpg', 3, 9);" +
                "INSERT INTO base_location VALUES (1, 'iTunes_Control/Music');");
            return device;
        }

        static void Sql(string file, string sql)
        {
            // Opening the connection creates the file if absent, and the whole script runs through
            // one command.
            using (SQLiteConnection connection = new SQLiteConnection("data source=\"" + file + "\""))
            {
                connection.Open();
                using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
