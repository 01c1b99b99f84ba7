/*
 * Holds the track data either reader produces and the grouping into named playlists. Track keeps
 * nullable fields that stay null when the database in use does not supply them, with read-only
 * properties over the most used ones. TrackComparer orders tracks by trackID and is what the
 * iTunesDB reader uses to match playlist items to library tracks.
 */
using System.Windows;
using System.Collections.Generic;
using iTunesLib;

namespace PodLift
{
    public class Track
    {
        /// <summary>
        /// Set by both readers: from the track chunk for iTunesDB, from item.pid for SQLite.
        /// </summary>
        public long? trackID = null;
        public int? fileType = null;
        public bool purchased, copied;
        public string title, path, album, artist, genre, fileTypeStr, EQSetting, comment, composer, grouping, description, subtitle, show, episode, network, albumArtist, keyWords,
            artistSortable,titleSortable,albumSortable,albumArtistSortable,showSortable,composerSortable;
        public int? fileSize = null, trackLength = null, trackNum = null, bitRate = null, mediaType = null, rating = null, totalTracks = null, year = null,
             volume = null, startTime = null, stopTime = null, soundCheckVal = null, playCount = null, discNumber = null,
                    totalDiscs = null, userid = null, preGap = null, postGap = null, gaplessData = null,
                    seasonNo = null, episodeNo = null,bpm = null;
        public bool? isCompilation = null, isExplicit = null, isMovie = null, isGapless = null, isGaplessAlbum = null, ringTone = null;
        public float? sampleRate = null;
        public long? sampleCount = null;
        
        public string Title
        {
            get { return title; }
        }

        public string Artist
        {
            get { return artist; }
        }

        public string Album
        {
            get { return album; }
        }

        public string Genre
        {
            get { return genre; }
        }

        public string FileTypeStr
        {
            get { return fileTypeStr; }
        }
        /// <summary>
        /// Returns 0 when no number was read, which makeFileName then formats as "00".
        /// </summary>
        public int TrackNum
        {
            get { return (trackNum ?? 0); }
        }
        
        public IITTrack iTrack = null;
    }

    public class Playlist
    {
        public string name;
        public List<Track> trackList;
    }

    class TrackComparer : IComparer<Track>
    {

    
        public int Compare(Track x, Track y)
        {
            // The difference is null when either ID is null, so both comparisons below are false
            // and the method returns 0, treating such tracks as equal to any other.
            long? ourVal = x.trackID - y.trackID;
            if (ourVal > 0)
            {
                return 1;
            }
            else if (ourVal < 0)
            {
                return -1;
            }
            return 0;
        } 
    }


}
