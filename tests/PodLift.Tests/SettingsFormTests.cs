/*
 * Runs the settings dialog as a real modal window and scripts a user who sets its controls by name
 * and clicks its buttons. The scripted actions run inside the dialog's own message loop. The tests
 * then check the values the dialog reports and the file it saved in isolated storage. The
 * constructor moves any saved settings aside and Dispose puts them back, so every test starts from
 * defaults. Show runs the scripted actions, Get finds controls and CancelNextDialog dismisses
 * whatever dialog the next click opens.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.ExceptionServices;
using System.Security.Policy;
using System.Windows.Forms;
using Xunit;

namespace PodLift.Tests
{
    /// <summary>
    /// Drives the dialog as the main window shows it. Each test starts with nothing saved and puts the
    /// user's saved settings back at its end.
    /// </summary>
    public class SettingsFormTests : IDisposable
    {
        const string SettingsFile = "iPodCopy.settings";
        IsolatedStorageFile store;
        /// <summary>
        /// Bytes of a settings file found at start, or null when there was none.
        /// </summary>
        byte[] usersSettings;
        /// <summary>
        /// An existing folder that serves as a valid destination; Dispose deletes it without
        /// recursion, so the tests must leave it empty.
        /// </summary>
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "podlift-" + Guid.NewGuid())).FullName;

        public SettingsFormTests()
        {
            // the dialog's own store: its scope, this domain and PodLift's assembly
            IsolatedStorageScope scope = IsolatedStorageScope.Assembly | IsolatedStorageScope.Domain | IsolatedStorageScope.User;
            // A store fetched for the current domain only serves to learn that domain's identity.
            object domain = IsolatedStorageFile.GetStore(scope, null, null).DomainIdentity;
            // Passing the settings form's assembly as evidence opens the dialog's store instead of
            // one keyed to the test assembly.
            store = IsolatedStorageFile.GetStore(scope, domain, new Url(typeof(PodLiftSettingsForm).Assembly.CodeBase));
            if (store.GetFileNames(SettingsFile).Length > 0)
            {
                using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(SettingsFile, FileMode.Open, store))
                {
                    usersSettings = new byte[stream.Length];
                    stream.Read(usersSettings, 0, usersSettings.Length);
                }
                // Deleting after the copy makes each test begin with no saved settings.
                store.DeleteFile(SettingsFile);
            }
        }

        public void Dispose()
        {
            if (store.GetFileNames(SettingsFile).Length > 0)
            {
                // Removes whatever a test saved, which also lets the CreateNew below succeed.
                store.DeleteFile(SettingsFile);
            }
            if (usersSettings != null)
            {
                using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(SettingsFile, FileMode.CreateNew, store))
                {
                    stream.Write(usersSettings, 0, usersSettings.Length);
                }
            }
            Directory.Delete(folder);
        }

        /// <summary>
        /// Shows the dialog modally and lets the user act in it; a failure closes the dialog and ends the test
        /// </summary>
        static void Show(PodLiftSettingsForm form, Action user)
        {
            Exception failure = null;
            // Runs the user's actions on the dialog's thread; on failure it keeps the exception
            // and closes the dialog so ShowDialog returns.
            MethodInvoker act = delegate
            {
                try
                {
                    user();
                }
                catch (Exception e)
                {
                    failure = e;
                    form.Close();
                }
            };
            // Shown comes only the first time, VisibleChanged each time the dialog opens
            EventHandler shown = delegate
            {
                // VisibleChanged also fires when the dialog hides, and that must not run the
                // actions again.
                if (form.Visible)
                {
                    // BeginInvoke queues the actions so they run in the modal loop once the dialog
                    // is up, not inside the event.
                    form.BeginInvoke(act);
                }
            };
            form.VisibleChanged += shown;
            form.ShowDialog();
            // Unhooking matters because the same form may be shown again, and a stale handler
            // would replay earlier actions.
            form.VisibleChanged -= shown;
            if (failure != null)
            {
                // Rethrows with the original stack so the test fails at the real assert.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        static T Get<T>(Form form, string name) where T : Control
        {
            // Searches only the form's direct children by name; a missing name gives null and
            // fails at first use.
            return (T)form.Controls[name];
        }

        /// <summary>
        /// The user cancels the next dialog that opens over the settings dialog
        /// </summary>
        static void CancelNextDialog()
        {
            // A Windows Forms timer ticks on the UI thread, so it keeps running inside the nested
            // loop of the next dialog. Call this before the click, since the click blocks until
            // that dialog closes.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                if (Application.OpenForms.Count > 1)
                {
                    timer.Stop();
                    // Closes the most recently opened form once more than one is open, checking
                    // every 100 ms.
                    Application.OpenForms[Application.OpenForms.Count - 1].Close();
                }
            };
            timer.Start();
        }

        [Fact]
        public void WithNothingSavedTheDialogGivesItsDefaults()
        {
            PodLiftSettingsForm form = new PodLiftSettingsForm();

            Assert.False(form.SettingsLoaded);
            Assert.True(form.CopyFiles && form.AddToiTunes && form.CreateDirectories && form.WarnDuplicates);
            // The field order is track number, artist, album, title, as the transfer tests' file
            // names show; the default names files by track number and title.
            Assert.Equal(new FileNameFields(true, false, false, true), form.FNameFields);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), form.Destination);
        }

        [Fact]
        public void ASaveIsReadBackByANewDialog()
        {
            PodLiftSettingsForm form = new PodLiftSettingsForm();
            Show(form, delegate
            {
                Get<TextBox>(form, "pathBox").Text = folder;
                Get<RadioButton>(form, "iPodCopyOnlyRadioButton").Checked = true;
                Get<CheckBox>(form, "createDirsCheck").Checked = false;
                Get<CheckBox>(form, "fnTrackCheck").Checked = false;
                Get<CheckBox>(form, "fnArtistCheck").Checked = true;
                Get<Button>(form, "saveButton").PerformClick();
            });

            PodLiftSettingsForm saved = new PodLiftSettingsForm();
            Assert.True(saved.SettingsLoaded);
            Assert.True(saved.CopyFiles);
            Assert.False(saved.AddToiTunes);
            Assert.Equal(folder, saved.Destination);
            Assert.False(saved.CreateDirectories);
            Assert.True(saved.WarnDuplicates);
            // Unchecking track and checking artist turns the default (true, false, false, true)
            // into (false, true, false, true).
            Assert.Equal(new FileNameFields(false, true, false, true), saved.FNameFields);
        }

        [Fact]
        public void ASaveThatFailsEitherCheckStoresNothing()
        {
            PodLiftSettingsForm form = new PodLiftSettingsForm();
            Show(form, delegate
            {
                Get<TextBox>(form, "pathBox").Text = Path.Combine(folder, "missing");
                // The first save is refused because the folder doesn't exist, the second because
                // neither track number nor title is chosen; the timer closes each dialog that
                // opens.
                CancelNextDialog();
                Get<Button>(form, "saveButton").PerformClick();
                Get<TextBox>(form, "pathBox").Text = folder;
                Get<CheckBox>(form, "fnTrackCheck").Checked = false;
                Get<CheckBox>(form, "fnTitleCheck").Checked = false;
                CancelNextDialog();
                Get<Button>(form, "saveButton").PerformClick();
                // The dialog stays open after both refusals; only cancel closes it.
                Assert.True(form.Visible);
                Get<Button>(form, "cancelButton").PerformClick();
            });

            Assert.Empty(store.GetFileNames(SettingsFile));
            Assert.NotEqual(folder, form.Destination);
        }

        [Fact]
        public void CancelDropsEveryEditAndACancelledBrowseKeepsTheTypedPath()
        {
            PodLiftSettingsForm form = new PodLiftSettingsForm();
            Show(form, delegate
            {
                Get<TextBox>(form, "pathBox").Text = folder;
                CancelNextDialog();
                Get<Button>(form, "browseButton").PerformClick();
                // Cancelling the folder browser leaves the typed path unchanged.
                Assert.Equal(folder, Get<TextBox>(form, "pathBox").Text);
                Get<RadioButton>(form, "iTunesRadioButton").Checked = true;
                Get<CheckBox>(form, "warnDupsCheck").Checked = false;
                Get<CheckBox>(form, "fnAlbumCheck").Checked = true;
                Get<Button>(form, "cancelButton").PerformClick();
            });
            Show(form, delegate
            {
                // Reopened after cancel, each control shows the default value again.
                Assert.Equal(form.Destination, Get<TextBox>(form, "pathBox").Text);
                Assert.True(Get<RadioButton>(form, "iPodCopyRadioButton").Checked);
                Assert.True(Get<CheckBox>(form, "warnDupsCheck").Checked);
                Assert.False(Get<CheckBox>(form, "fnAlbumCheck").Checked);
                Get<TextBox>(form, "pathBox").Text = folder;
                Get<Button>(form, "saveButton").PerformClick();
            });

            PodLiftSettingsForm saved = new PodLiftSettingsForm();
            // The save stores the defaults, because the cancelled edits never took effect.
            Assert.True(saved.CopyFiles && saved.AddToiTunes && saved.WarnDuplicates);
            Assert.Equal(new FileNameFields(true, false, false, true), saved.FNameFields);
        }
    }
}
