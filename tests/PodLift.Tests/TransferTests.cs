/*
 * Transfers tracks from a fresh test iPod into a Music folder inside the device folder. The tests
 * check the copied files and their names, the tracks' copied flag and the iTunes item each track
 * gets. xUnit builds a new instance per test, so every test has its own device and library.
 * Dispose removes the Music folder along with the device. Tests that add to iTunes need the iTunes
 * COM application.
 */
using System;
using System.Collections.Generic;
using System.IO;
using iTunesLib;
using Xunit;

namespace PodLift.Tests
{
    /// <summary>
    /// Each test transfers tracks off a test iPod into its Music folder
    /// </summary>
    public class TransferTests : IDisposable
    {
        TestDevice device = TestDevice.iPod();
        MusicLibrary library;
        string destination;

        public TransferTests()
        {
            library = device.Load();
            destination = Directory.CreateDirectory(Path.Combine(device.Root, "Music")).FullName;
        }

        public void Dispose()
        {
            device.Dispose();
        }

        /// <summary>
        /// Always creates folders and names files by track number and title; the iTunes playlist is
        /// fetched only when adding is requested.
        /// </summary>
        TransferSettings Settings(bool copyFiles, bool addToiTunes)
        {
            TransferSettings settings = new TransferSettings();
            settings.copyFiles = copyFiles;
            settings.addToiTunes = addToiTunes;
            settings.destination = destination;
            settings.createDirectories = true;
            settings.fileNameFields = new FileNameFields(true, false, false, true);
            if (addToiTunes)
            {
                settings.destinationPlaylist = new iTunesAppClass().LibraryPlaylist;
            }
            return settings;
        }

        static string Location(Track track)
        {
            // Reads the file location iTunes records for the track's added item.
            return ((IITFileOrCDTrack)track.iTrack).Location;
        }

        [Fact]
        public void CopiesTheChosenTracksAndAddsThemToiTunes()
        {
            List<Track> tracks = library.PlaylistList[0].trackList.GetRange(0, 2);

            Assert.Empty(library.transferTracks(tracks, Settings(true, true), true));

            // Folders are artist, then album, and the track number has two digits, so 1 becomes
            // 01.
            string one = Path.Combine(destination, "Artist A", "Album X", "01 - One.mp3");
            string two = Path.Combine(destination, "Artist A", "Album X", "02 - Two.m4a");
            Assert.Equal("one", File.ReadAllText(one));
            Assert.Equal("two", File.ReadAllText(two));
            Assert.True(tracks[0].copied && tracks[1].copied);
            Assert.Equal(one, Location(tracks[0]));
            Assert.Equal(two, Location(tracks[1]));
        }

        [Fact]
        public void iTunesAloneGetsTheDeviceFileAndCopyOnlyLeavesiTunesAlone()
        {
            Track one = library.PlaylistList[0].trackList[0];

            library.transferTracks(new List<Track> { one }, Settings(false, true), true);
            Assert.Equal(@"E:\iPod_Control\Music\F00\ONE.mp3", Location(one));
            Assert.False(one.copied);
            Assert.Empty(Directory.GetFileSystemEntries(destination));

            // Resetting iTrack lets the copy-only run show that it leaves iTunes alone.
            one.iTrack = null;
            library.transferTracks(new List<Track> { one }, Settings(true, false), true);
            Assert.True(File.Exists(Path.Combine(destination, "Artist A", "Album X", "01 - One.mp3")));
            Assert.Null(one.iTrack);
        }

        [Fact]
        public void NamesTheFileFromTheChosenFieldsWithoutFolders()
        {
            TransferSettings settings = Settings(true, false);
            settings.createDirectories = false;
            settings.fileNameFields = new FileNameFields(true, true, true, true);

            library.transferTracks(library.PlaylistList[0].trackList.GetRange(2, 1), settings, true);

            // All four fields join with " - " in track, artist, album, title order, and the slash
            // in AC/DC becomes an underscore.
            Assert.Equal(new[] { Path.Combine(destination, "03 - Artist B - Album Y - AC_DC.mp3") }, Directory.GetFileSystemEntries(destination));
        }

        [Fact]
        public void ADuplicateIsSkippedWhenWarnedOfAndOverwrittenOtherwise()
        {
            List<Track> tracks = library.PlaylistList[0].trackList.GetRange(0, 1);
            string target = Path.Combine(destination, "Artist A", "Album X", "01 - One.mp3");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllText(target, "old");

            // With the warning on, the existing file is kept, the track is neither copied nor
            // added to iTunes, and its file name is returned.
            Assert.Equal(new[] { "01 - One.mp3" }, library.transferTracks(tracks, Settings(true, true), true));
            Assert.Equal("old", File.ReadAllText(target));
            Assert.False(tracks[0].copied);
            Assert.Null(tracks[0].iTrack);

            // With the warning off, the same target is overwritten and nothing is reported.
            Assert.Empty(library.transferTracks(tracks, Settings(true, true), false));
            Assert.Equal("one", File.ReadAllText(target));
        }
    }
}
