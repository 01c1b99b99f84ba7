/*
 * Loads the connected device's music library, lists its playlists, shows the selected playlist's
 * tracks and passes the selected tracks to the library's transfer. The transfer uses the choices
 * in one settings dialog that the window keeps for its whole lifetime. Every load first empties
 * the view and sets library to null. A failed load therefore shows nothing from an earlier device,
 * and the transfer handler returns early.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using iTunesLib;
using Pomme;

namespace PodLift
{
    /// <summary>
    /// The main window: shows the connected iPod's playlists and tracks and transfers the chosen tracks
    /// </summary>
    public partial class PodLiftForm : Window
    {
        private MusicLibrary library;
        /// <summary>
        /// Created once and reused, so its values persist between openings and are read again at
        /// every transfer.
        /// </summary>
        private PodLiftSettingsForm settingsForm = new PodLiftSettingsForm();

        public PodLiftForm()
        {
            InitializeComponent();
        }

        private void PodLiftForm_Loaded(object sender, RoutedEventArgs e)
        {
            //on the first run the user has to choose a destination
            if (!settingsForm.SettingsLoaded)
            {
                // The dialog is modal, so the library loads only after the user closes it.
                settingsForm.ShowDialog();
            }
            loadLibrary();
        }

        private void loadLibrary()
        {
            library = null;
            iPodNameText.Text = "";
            // Clearing the list drops its selection, which raises SelectionChanged with index -1
            // while library is null; the handler's index check covers that.
            playlistBox.Items.Clear();
            trackList.ItemsSource = null;
            try
            {
                library = new MusicLibrary(iDevice.GetConnectedDevice());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            iPodNameText.Text = library.iPodName;
            foreach (Playlist playlist in library.PlaylistList)
            {
                playlistBox.Items.Add(playlist.name);
            }
            // Selecting the first playlist raises SelectionChanged, which fills the track list.
            playlistBox.SelectedIndex = 0;
        }

        private void findButton_Click(object sender, RoutedEventArgs e)
        {
            loadLibrary();
        }

        private void settingsButton_Click(object sender, RoutedEventArgs e)
        {
            settingsForm.ShowDialog();
        }

        private void playlistBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (playlistBox.SelectedIndex >= 0)
            {
                trackList.ItemsSource = library.PlaylistList[playlistBox.SelectedIndex].trackList;
            }
        }

        private void transferButton_Click(object sender, RoutedEventArgs e)
        {
            if (library == null)
            {
                return;
            }
            List<Track> tracks = new List<Track>();
            // SelectedItems holds plain objects; the foreach casts each one to Track.
            foreach (Track track in trackList.SelectedItems)
            {
                tracks.Add(track);
            }
            TransferSettings settings = new TransferSettings();
            settings.copyFiles = settingsForm.CopyFiles;
            settings.addToiTunes = settingsForm.AddToiTunes;
            settings.destination = settingsForm.Destination;
            settings.createDirectories = settingsForm.CreateDirectories;
            settings.fileNameFields = settingsForm.FNameFields;
            try
            {
                if (settings.addToiTunes)
                {
                    // Fetched inside the try and only when adding is chosen, so failing to reach
                    // iTunes ends in the message box.
                    settings.destinationPlaylist = new iTunesAppClass().LibraryPlaylist;
                }
                List<string> duplicates = library.transferTracks(tracks, settings, settingsForm.WarnDuplicates);
                // Skipped duplicates are not counted: for example, 5 selected with 2 duplicates
                // reports 3 tracks transferred.
                string message = (tracks.Count - duplicates.Count) + " tracks were transferred.";
                if (duplicates.Count > 0)
                {
                    message += "\nThese duplicates were skipped:\n" + string.Join("\n", duplicates);
                }
                MessageBox.Show(message);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
