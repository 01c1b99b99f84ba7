/*
 * Lets the user choose whether PodLift copies added songs to a folder, adds them to iTunes, or
 * both, and how copied files are named. The constructor reads the choices from a nine-line text
 * file in isolated storage, or falls back to defaults when the file is absent or cannot be parsed.
 * updateControls copies the fields into the controls, and it also runs on every visibility change,
 * so edits that were not saved are discarded. saveButton_Click validates the controls, copies them
 * back into the fields, rewrites the file in the same line order and closes the form. Callers read
 * the results through the read-only properties.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO.IsolatedStorage;
using System.IO;
using Microsoft.Win32;
namespace PodLift
{
	public class PodLiftSettingsForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Name of the settings file. The constructor reads its nine lines in the same order that
		/// saveButton_Click writes them, so changing one order means changing the other.
		/// </summary>
		private const string IPC_SETTINGS_FNAME = "iPodCopy.settings";
		private System.ComponentModel.Container components;
		private RadioButton iTunesRadioButton;
		private RadioButton iPodCopyRadioButton;
		private TextBox pathBox;
		private Button browseButton;
		private Button saveButton;
		private Button cancelButton;
		private bool copyFiles;
		private bool addToiTunes = true;
		private string destination;
		private RadioButton iPodCopyOnlyRadioButton;
		private FolderBrowserDialog folderBrowserDialog;
		private CheckBox createDirsCheck;
		private CheckBox fnArtistCheck;
		private CheckBox fnAlbumCheck;
		private CheckBox fnTrackCheck;
		private CheckBox fnTitleCheck;
		private Label label1;
		private CheckBox warnDupsCheck;
		private FileNameFields fnameFields;
		private bool warnDuplicates;
		private bool createDirectories;
		/// <summary>
		/// True only when the file existed and all nine lines parsed; any use of defaults leaves it
		/// false.
		/// </summary>
		private bool settingsLoaded;
	
		public bool CopyFiles{ get {return copyFiles;}}
		public bool AddToiTunes{get{return addToiTunes;}}
		public string Destination{get{return destination;}}
		public bool WarnDuplicates{ get{ return warnDuplicates;}}
		public bool CreateDirectories{ get{return createDirectories;}}
		public FileNameFields FNameFields{get{return fnameFields;}}
		public PodLiftSettingsForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			VisibleChanged += new EventHandler(resetControls);
			IsolatedStorageFile store = IsolatedStorageFile.GetStore(IsolatedStorageScope.Assembly | IsolatedStorageScope.Domain | IsolatedStorageScope.User,null,null);
			// A zero-length result means the settings file has never been saved, so defaults are
			// used instead.
			if(store.GetFileNames(IPC_SETTINGS_FNAME).Length == 0){
				setDefaults();
				store.Close();
				settingsLoaded = false;
			}else{
				// load from file
				StreamReader reader = null;
				try{
				IsolatedStorageFileStream iStream = new IsolatedStorageFileStream(IPC_SETTINGS_FNAME,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
				reader = new StreamReader(iStream);
				// A short or damaged file fails here. For example, a file with only eight lines
				// makes the ninth ReadLine return null, bool.Parse throws, and the catch block
				// takes over.
				copyFiles = bool.Parse(reader.ReadLine());
				addToiTunes = bool.Parse(reader.ReadLine());
				destination = reader.ReadLine();
				createDirectories = bool.Parse(reader.ReadLine());
				warnDuplicates = bool.Parse(reader.ReadLine());
				bool trackNum = bool.Parse(reader.ReadLine());
				bool artist = bool.Parse(reader.ReadLine());
				bool album = bool.Parse(reader.ReadLine());
				bool title = bool.Parse(reader.ReadLine());
				fnameFields = new FileNameFields(trackNum,artist,album,title);
				reader.Close();
				store.Close();
				// This must run after fnameFields is assigned, because updateControls reads its
				// flags.
				updateControls();
				settingsLoaded = true;
				}catch{
					if(reader != null) reader.Close();
					store.Close();
					setDefaults();
					settingsLoaded = false;
				}
			}
		}
		public bool SettingsLoaded{get{return settingsLoaded;}}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PodLiftSettingsForm));
			this.iTunesRadioButton = new System.Windows.Forms.RadioButton();
			this.iPodCopyRadioButton = new System.Windows.Forms.RadioButton();
			this.pathBox = new System.Windows.Forms.TextBox();
			this.browseButton = new System.Windows.Forms.Button();
			this.saveButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.iPodCopyOnlyRadioButton = new System.Windows.Forms.RadioButton();
			this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.createDirsCheck = new System.Windows.Forms.CheckBox();
			this.fnArtistCheck = new System.Windows.Forms.CheckBox();
			this.fnAlbumCheck = new System.Windows.Forms.CheckBox();
			this.fnTrackCheck = new System.Windows.Forms.CheckBox();
			this.fnTitleCheck = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this.warnDupsCheck = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// iTunesRadioButton
			// 
			this.iTunesRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.iTunesRadioButton.Location = new System.Drawing.Point(32, 24);
			this.iTunesRadioButton.Name = "iTunesRadioButton";
			this.iTunesRadioButton.Size = new System.Drawing.Size(304, 24);
			this.iTunesRadioButton.TabIndex = 0;
			this.iTunesRadioButton.Text = "iTunes is set to copy files to its music library";
			// 
			// iPodCopyRadioButton
			// 
			this.iPodCopyRadioButton.Checked = true;
			this.iPodCopyRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.iPodCopyRadioButton.Location = new System.Drawing.Point(32, 56);
			this.iPodCopyRadioButton.Name = "iPodCopyRadioButton";
			this.iPodCopyRadioButton.Size = new System.Drawing.Size(392, 32);
			this.iPodCopyRadioButton.TabIndex = 1;
			this.iPodCopyRadioButton.TabStop = true;
			this.iPodCopyRadioButton.Text = "PodLift should copy files to the following folder when adding songs to my iTunes " +
				"library:";
			// 
			// pathBox
			// 
			this.pathBox.Location = new System.Drawing.Point(48, 128);
			this.pathBox.Name = "pathBox";
			this.pathBox.Size = new System.Drawing.Size(376, 20);
			this.pathBox.TabIndex = 2;
			// 
			// browseButton
			// 
			this.browseButton.Location = new System.Drawing.Point(352, 152);
			this.browseButton.Name = "browseButton";
			this.browseButton.Size = new System.Drawing.Size(72, 24);
			this.browseButton.TabIndex = 3;
			this.browseButton.Text = "Browse";
			this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
			// 
			// saveButton
			// 
			this.saveButton.Location = new System.Drawing.Point(88, 376);
			this.saveButton.Name = "saveButton";
			this.saveButton.Size = new System.Drawing.Size(75, 23);
			this.saveButton.TabIndex = 4;
			this.saveButton.Text = "Save";
			this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(288, 376);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 5;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// iPodCopyOnlyRadioButton
			// 
			this.iPodCopyOnlyRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.iPodCopyOnlyRadioButton.Location = new System.Drawing.Point(32, 88);
			this.iPodCopyOnlyRadioButton.Name = "iPodCopyOnlyRadioButton";
			this.iPodCopyOnlyRadioButton.Size = new System.Drawing.Size(392, 32);
			this.iPodCopyOnlyRadioButton.TabIndex = 6;
			this.iPodCopyOnlyRadioButton.Text = "PodLift should copy files to the following folder WITHOUT adding them to my iTunes" +
				" library:";
			// 
			// createDirsCheck
			// 
			this.createDirsCheck.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.createDirsCheck.Location = new System.Drawing.Point(32, 192);
			this.createDirsCheck.Name = "createDirsCheck";
			this.createDirsCheck.Size = new System.Drawing.Size(376, 24);
			this.createDirsCheck.TabIndex = 8;
			this.createDirsCheck.Text = "Create \\<Artist>\\<Album>\\ directories when copying music";
			// 
			// fnArtistCheck
			// 
			this.fnArtistCheck.Location = new System.Drawing.Point(72, 264);
			this.fnArtistCheck.Name = "fnArtistCheck";
			this.fnArtistCheck.Size = new System.Drawing.Size(104, 24);
			this.fnArtistCheck.TabIndex = 9;
			this.fnArtistCheck.Text = "Artist";
			// 
			// fnAlbumCheck
			// 
			this.fnAlbumCheck.Location = new System.Drawing.Point(72, 288);
			this.fnAlbumCheck.Name = "fnAlbumCheck";
			this.fnAlbumCheck.Size = new System.Drawing.Size(104, 24);
			this.fnAlbumCheck.TabIndex = 10;
			this.fnAlbumCheck.Text = "Album";
			// 
			// fnTrackCheck
			// 
			this.fnTrackCheck.Location = new System.Drawing.Point(72, 240);
			this.fnTrackCheck.Name = "fnTrackCheck";
			this.fnTrackCheck.Size = new System.Drawing.Size(104, 24);
			this.fnTrackCheck.TabIndex = 11;
			this.fnTrackCheck.Text = "Track Number";
			// 
			// fnTitleCheck
			// 
			this.fnTitleCheck.Location = new System.Drawing.Point(72, 312);
			this.fnTitleCheck.Name = "fnTitleCheck";
			this.fnTitleCheck.Size = new System.Drawing.Size(104, 24);
			this.fnTitleCheck.TabIndex = 12;
			this.fnTitleCheck.Text = "Title";
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label1.Location = new System.Drawing.Point(32, 216);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(192, 23);
			this.label1.TabIndex = 13;
			this.label1.Text = "File name should include:";
			// 
			// warnDupsCheck
			// 
			this.warnDupsCheck.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.warnDupsCheck.Location = new System.Drawing.Point(32, 336);
			this.warnDupsCheck.Name = "warnDupsCheck";
			this.warnDupsCheck.Size = new System.Drawing.Size(232, 24);
			this.warnDupsCheck.TabIndex = 14;
			this.warnDupsCheck.Text = "Warn on duplicate file names";
			// 
			// PodLiftSettingsForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.GhostWhite;
			this.ClientSize = new System.Drawing.Size(456, 405);
			this.Controls.Add(this.warnDupsCheck);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.fnTitleCheck);
			this.Controls.Add(this.fnTrackCheck);
			this.Controls.Add(this.fnAlbumCheck);
			this.Controls.Add(this.fnArtistCheck);
			this.Controls.Add(this.createDirsCheck);
			this.Controls.Add(this.iPodCopyOnlyRadioButton);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.saveButton);
			this.Controls.Add(this.browseButton);
			this.Controls.Add(this.pathBox);
			this.Controls.Add(this.iPodCopyRadioButton);
			this.Controls.Add(this.iTunesRadioButton);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "PodLiftSettingsForm";
			this.ShowInTaskbar = false;
			this.Text = "PodLift Settings";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private void browseButton_Click(object sender, System.EventArgs e)
		{
			// The dialog opens at the path in the box. A cancelled dialog leaves the box as it was.
			folderBrowserDialog.SelectedPath = pathBox.Text;
			if(folderBrowserDialog.ShowDialog() == DialogResult.OK){
				pathBox.Text = folderBrowserDialog.SelectedPath;
			}
		}

		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			Close();
		}
		private void saveButton_Click(object sender, System.EventArgs e){
			// Both checks return before any field is assigned, so a rejected save keeps the
			// previous settings.
			if(!Directory.Exists(pathBox.Text)){
				MessageBox.Show("You must specify an existing directory.");
				return;
			}
			if(!(fnTrackCheck.Checked || fnArtistCheck.Checked || fnAlbumCheck.Checked || fnTitleCheck.Checked)){
				MessageBox.Show("You must specify at least one field for the file name.");
				return;
			}
			// The radio choices map as follows: copy-only gives copyFiles true and addToiTunes
			// false; copy-and-add sets both to true; the iTunes option gives copyFiles false and
			// addToiTunes true. In that last case the old destination is kept and is still written
			// to the file.
			addToiTunes = !iPodCopyOnlyRadioButton.Checked;
			createDirectories = createDirsCheck.Checked;
			warnDuplicates = warnDupsCheck.Checked;
			if(iPodCopyRadioButton.Checked || iPodCopyOnlyRadioButton.Checked){
				copyFiles = true;
				destination = pathBox.Text;
			}else{
				copyFiles = false;
			}
			fnameFields = new FileNameFields(fnTrackCheck.Checked, fnArtistCheck.Checked, fnAlbumCheck.Checked, fnTitleCheck.Checked);
			IsolatedStorageFile store = IsolatedStorageFile.GetStore(IsolatedStorageScope.Assembly | IsolatedStorageScope.Domain | IsolatedStorageScope.User,null,null);			
			IsolatedStorageFileStream iStream = new IsolatedStorageFileStream(IPC_SETTINGS_FNAME,FileMode.OpenOrCreate,FileAccess.Write,FileShare.Read);
			StreamWriter writer = new StreamWriter(iStream);
			// Each line here is read back by the matching bool.Parse or ReadLine call in the
			// constructor.
			writer.WriteLine(copyFiles.ToString());
			writer.WriteLine(addToiTunes.ToString());
			writer.WriteLine(destination);
			writer.WriteLine(createDirectories.ToString());
			writer.WriteLine(warnDuplicates.ToString());
			writer.WriteLine(fnameFields.TrackNum.ToString());
			writer.WriteLine(fnameFields.Artist.ToString());
			writer.WriteLine(fnameFields.Album.ToString());
			writer.WriteLine(fnameFields.Title.ToString());
			writer.Close();
			store.Close();
			Close();
		}
		private void resetControls(object sender, EventArgs e){
			// Runs whenever the form is shown or hidden. It puts every control back to the last
			// saved values, so all unsaved edits are dropped.
			updateControls();
		}
		private void setDefaults(){
			copyFiles = true;
			addToiTunes = true;
			createDirectories = true;
			warnDuplicates = true;
			fnameFields = new FileNameFields(true,false,false,true);
			// get the default destination
			RegistryKey rKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders");
			// The per-user Shell Folders registry value is checked first.
			// Environment.GetFolderPath is used when the key or the value is missing.
			if(rKey != null && rKey.GetValue("My Music") != null){
				destination = rKey.GetValue("My Music").ToString();
			}else{
				destination = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
			}
			
			updateControls();
		}
		private void updateControls(){
			pathBox.Text = destination;
			// This is the reverse of the mapping in saveButton_Click. When addToiTunes is false,
			// only the copy-only option is checked, whatever copyFiles holds.
			iPodCopyOnlyRadioButton.Checked = !addToiTunes;
			iPodCopyRadioButton.Checked = addToiTunes && copyFiles;
			iTunesRadioButton.Checked = addToiTunes && !copyFiles;

			createDirsCheck.Checked = createDirectories;
			warnDupsCheck.Checked = warnDuplicates;

			fnTrackCheck.Checked = fnameFields.TrackNum;
			fnArtistCheck.Checked = fnameFields.Artist;
			fnAlbumCheck.Checked = fnameFields.Album;
			fnTitleCheck.Checked = fnameFields.Title;
		}
	}
	/// <summary>
	/// Holds four flags that choose which track fields go into a copied file's name.
	/// saveButton_Click refuses to store a value in which all four are false.
	/// </summary>
	public struct FileNameFields{
		private bool trackNum, artist, album, title;
		public bool TrackNum{get{return trackNum;}}
		public bool Artist{get{return artist;}}
		public bool Album{get{return album;}}
		public bool Title{get{return title;}}
		public FileNameFields(bool tr, bool ar, bool al, bool ti){
			trackNum= tr;
			artist = ar;
			album = al;
			title = ti;
		}
	}
}
