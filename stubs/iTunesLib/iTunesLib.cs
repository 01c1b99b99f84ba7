// Stand-in for iTunesLib, iTunes' COM interface, with only what PodLift calls. There is no iTunes
// or COM here: adding a file gives a track that keeps the file's location, so a result can be checked.
using System.Collections.Generic;

namespace iTunesLib
{
    public interface IITTrack
    {
    }

    public interface IITFileOrCDTrack : IITTrack
    {
        string Location { get; }
    }

    public interface IITTrackCollection
    {
        // iTunes counts from 1
        IITTrack this[int index] { get; }
    }

    public interface IITOperationStatus
    {
        IITTrackCollection Tracks { get; }
    }

    public interface IITPlaylist
    {
    }

    public interface IITLibraryPlaylist : IITPlaylist
    {
        IITOperationStatus AddFile(string filePath);
    }

    public class iTunesAppClass
    {
        private IITLibraryPlaylist libraryPlaylist = new LibraryPlaylist();

        public IITLibraryPlaylist LibraryPlaylist
        {
            get { return libraryPlaylist; }
        }
    }

    class LibraryPlaylist : IITLibraryPlaylist
    {
        public IITOperationStatus AddFile(string filePath)
        {
            return new AddedTracks(new FileTrack(filePath));
        }
    }

    class AddedTracks : IITOperationStatus, IITTrackCollection
    {
        private List<IITTrack> tracks = new List<IITTrack>();

        public AddedTracks(IITTrack track)
        {
            tracks.Add(track);
        }

        public IITTrackCollection Tracks
        {
            get { return this; }
        }

        public IITTrack this[int index]
        {
            get { return tracks[index - 1]; }
        }
    }

    class FileTrack : IITFileOrCDTrack
    {
        private string location;

        public FileTrack(string location)
        {
            this.location = location;
        }

        public string Location
        {
            get { return location; }
        }
    }
}
