/*
 * Checks that a library is read from devices built by TestDevice. These are an iPod database and
 * an iPhone's two SQLite files, with or without a folder prefix and the optional genre and kind
 * tables. It also checks the errors for no device and for an unreadable library, and the text
 * dump. Each test builds its device in a using block, so the device root variable is cleared and
 * the folder removed even when an assert fails.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PodLift.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Titles of a playlist's tracks in list order, so a whole playlist is compared at once.
        /// </summary>
        static string[] Names(Playlist playlist)
        {
            return playlist.trackList.Select(track => track.title).ToArray();
        }

        [Fact]
        public void LoadsAniPodsLibrary()
        {
            using (TestDevice device = TestDevice.iPod())
            {
                MusicLibrary library = device.Load();

                // The master playlist's name becomes the device name, while that playlist itself
                // is listed as Library.
                Assert.Equal("Test iPod", library.iPodName);
                Assert.Equal(new[] { "Library", "Favourites" }, library.PlaylistList.Select(playlist => playlist.name));
                Assert.Equal(new[] { "One", "Two", "AC/DC" }, Names(library.PlaylistList[0]));
                Assert.Equal(new[] { "AC/DC", "One" }, Names(library.PlaylistList[1]));
                Track two = library.PlaylistList[0].trackList[1];
                // The colon-separated path from the database comes back with backslashes under E:.
                Assert.Equal(@"E:\iPod_Control\Music\F01\TWO.m4a", two.path);
                Assert.Equal(2, two.TrackNum);
                Assert.Equal("Artist A", two.Artist);
                Assert.Equal("Album X", two.Album);
                Assert.Equal(true, two.isGaplessAlbum);
            }
        }

        [Fact]
        public void NoDeviceIsReported()
        {
            // Clears any leftover device root so the call finds no device; an empty device folder
            // must then give the same message.
            Environment.SetEnvironmentVariable("POMME_DEVICE_ROOT", null);
            Assert.Equal("No iPod was found!", Assert.Throws<Exception>(() => new MusicLibrary(Pomme.iDevice.GetConnectedDevice())).Message);
            using (TestDevice device = new TestDevice())
            {
                Assert.Equal("No iPod was found!", Assert.Throws<Exception>(() => device.Load()).Message);
            }
        }

        [Fact]
        public void LoadsAniPhonesLibrary()
        {
            using (TestDevice device = TestDevice.iPhone("", true))
            {
                MusicLibrary library = device.Load();

                Assert.Equal("Test iPhone", library.iPodName);
                Assert.Equal(new[] { "Library", "Road" }, library.PlaylistList.Select(playlist => playlist.name));
                // Order follows physical_order within each container, so the library gives Five,
                // Seven and Road gives Seven, Five.
                Assert.Equal(new[] { "Five", "Seven" }, Names(library.PlaylistList[0]));
                Assert.Equal(new[] { "Seven", "Five" }, Names(library.PlaylistList[1]));
                Track seven = library.PlaylistList[1].trackList[0];
                Assert.Equal(@"E:\iTunes_Control\Music\F02\SEVEN.mp3", seven.path);
                Assert.Equal(4, seven.TrackNum);
                Assert.Equal("Artist C", seven.Artist);
                // Genre comes through genre_id 1 in genre_map, and the file type through kind_id 3
                // in location_kind_map.
                Assert.Equal("Jazz", seven.Genre);
                Assert.Equal("MPEG audio file", seven.FileTypeStr);
            }
        }

        [Fact]
        public void LoadsAnOlderiPhoneLibraryWithoutGenresFromAJailbrokenLayout()
        {
            using (TestDevice device = TestDevice.iPhone("var/root/media/", false))
            {
                MusicLibrary library = device.Load();

                Assert.Equal("Test iPhone", library.iPodName);
                Assert.Equal(new[] { "Seven", "Five" }, Names(library.PlaylistList[1]));
                Track seven = library.PlaylistList[1].trackList[0];
                // The prefix stays in front of the path; without the two map tables, genre and
                // file type are null while the other fields still load.
                Assert.Equal(@"E:\var\root\media\iTunes_Control\Music\F02\SEVEN.mp3", seven.path);
                Assert.Equal("Album Z", seven.Album);
                Assert.Null(seven.Genre);
                Assert.Null(seven.FileTypeStr);
            }
        }

        [Fact]
        public void ALibraryFileThatNeitherLoaderReadsIsNotRecognized()
        {
            using (TestDevice device = new TestDevice())
            {
                device.Write("iTunes_Control/iTunes/iTunes Library.itlp/Library.itdb", new byte[4096]);
                device.Write("iTunes_Control/iTunes/iTunes Library.itlp/Locations.itdb", new byte[4096]);
                // Both iPhone library files exist, so the load reports the format instead of a
                // missing device.
                Assert.Equal("iPod database format not recognized!", Assert.Throws<Exception>(() => device.Load()).Message);
            }
        }

        [Fact]
        public void DumpsTheLibrary()
        {
            using (TestDevice device = TestDevice.iPod())
            {
                string dump = Path.Combine(device.Root, "dump.txt");
                device.Load().testDump(dump);

                // Each playlist name line is followed by one line per track: a tab, then track
                // number, artist, album, title and path, separated by tabs.
                Assert.Equal(new[] {
                    "Library",
                    "\t1\tArtist A\tAlbum X\tOne\tE:\\iPod_Control\\Music\\F00\\ONE.mp3",
                    "\t2\tArtist A\tAlbum X\tTwo\tE:\\iPod_Control\\Music\\F01\\TWO.m4a",
                    "\t3\tArtist B\tAlbum Y\tAC/DC\tE:\\iPod_Control\\Music\\F00\\THREE.mp3",
                    "Favourites",
                    "\t3\tArtist B\tAlbum Y\tAC/DC\tE:\\iPod_Control\\Music\\F00\\THREE.mp3",
                    "\t1\tArtist A\tAlbum X\tOne\tE:\\iPod_Control\\Music\\F00\\ONE.mp3" }, File.ReadAllLines(dump));
            }
        }
    }
}
