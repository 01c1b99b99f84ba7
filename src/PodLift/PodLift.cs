/*
 * Starts the WPF application on an STA thread with PodLiftForm.xaml as its first window, and
 * declares a value type holding an iTunes playlist, transfer flags, a destination path and
 * file-name fields.
 */
using System;
using System.Security.Permissions;
using System.Windows;
using iTunesLib;
using System.Windows.Forms;
using System.Diagnostics;
using System.Data.SQLite;

namespace PodLift {
	public class App : System.Windows.Application {

		[System.Diagnostics.DebuggerNonUserCode()]
		public void InitializeComponent() {
			this.StartupUri = new System.Uri("PodLiftForm.xaml", System.UriKind.Relative);
		}

		[System.STAThread()]
		[System.Diagnostics.DebuggerNonUserCode()]
		public static void Main() {
			App app = new App();
			// Must run before Run, which opens the StartupUri window.
			app.InitializeComponent();
			app.Run();
		}
	}

	public struct TransferSettings {
		public IITPlaylist destinationPlaylist;
		public bool addToiTunes;
		public bool copyFiles;
		public bool createDirectories;
		public string destination;
		public FileNameFields fileNameFields;
	}
}
