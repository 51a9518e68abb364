/*
 * Exercises MRUManager against a real WinForms menu and the current user's registry. Each test
 * gets a fresh ClientForm with File > Recent Files. Both the constructor and Dispose delete the
 * test registry tree, so no test sees a list that another test saved. Shown raises the File menu's
 * Popup, which is when the manager is expected to rebuild the Recent Files entries, and then reads
 * their texts. Paths under the current directory are expected to appear as bare file names, and
 * other paths as compacted names.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

using epgviewer;

namespace Tests
{
	public class MRUManagerTests : IDisposable
	{
		private const string RegPath = "Software\\epgviewer tests";

		// a File menu whose Popup the test can raise
		private class FileMenuItem : MenuItem
		{
			public FileMenuItem( MenuItem[] items ) : base( "File", items ) { }
			/// <summary>
			/// OnPopup is protected, so this subclass exposes it to let a test fire Popup without a
			/// user click.
			/// </summary>
			public void RaisePopup() { OnPopup( EventArgs.Empty ); }
		}

		private class ClientForm : Form, IMRUClient
		{
			public string Opened;
			/// <summary>
			/// Keeps the last path the manager handed back, so the click test can check it.
			/// </summary>
			public void OpenMRUFile( string File ) { Opened = File; }
		}

		private ClientForm form;
		private MenuItem recent;
		private FileMenuItem file;
		private MRUManager mru = new MRUManager();
		private string dir = Directory.GetCurrentDirectory();

		public MRUManagerTests()
		{
			// Passing false stops the delete from throwing when the key is absent, as happens on a
			// first run.
			Registry.CurrentUser.DeleteSubKeyTree( RegPath, false );
			NewForm();
		}

		// a window with File > Recent Files
		private void NewForm()
		{
			form = new ClientForm();
			recent = new MenuItem( "Recent Files" );
			file = new FileMenuItem( new MenuItem[] { recent } );
			form.Menu = new MainMenu( new MenuItem[] { file } );
		}

		public void Dispose()
		{
			form.Dispose();
			Registry.CurrentUser.DeleteSubKeyTree( RegPath, false );
		}

		private string[] Shown()
		{
			file.RaisePopup();
			string[] texts = new string[recent.MenuItems.Count];
			for( int i = 0; i < texts.Length; i++ )
				texts[i] = recent.MenuItems[i].Text;
			return texts;
		}

		[Fact]
		public void InitializeLoadsTheListUpToTheFirstGap()
		{
			using( RegistryKey key = Registry.CurrentUser.CreateSubKey( RegPath + "\\MRU" ) )
			{
				key.SetValue( "file0", Path.Combine( dir, "b.xml" ) );
				key.SetValue( "file1", Path.Combine( dir, "a.xml" ) );
				key.SetValue( "file3", Path.Combine( dir, "c.xml" ) );
			}
			// The values run file0, file1, file3 and skip file2, so loading is expected to stop at
			// the gap and drop c.xml.
			mru.Initialize( form, recent, RegPath + "\\" );
			Assert.Equal( new string[] { "b.xml", "a.xml" }, Shown() );
		}

		[Fact]
		public void InitializeRefusesAnOwnerOrItemItCannotUse()
		{
			Assert.Throws<Exception>( () => mru.Initialize( new Form(), recent, RegPath ) );
			Assert.Throws<Exception>( () => mru.Initialize( form, file, RegPath ) );
		}

		[Fact]
		public void AddRemoveAndMaxMRULengthKeepTheListNewestFirst()
		{
			mru.Initialize( form, recent, RegPath );
			mru.MaxMRULength = 3;
			foreach( string name in new string[] { "a", "b", "c", "d", "b" } )
				mru.Add( Path.Combine( dir, name ) );
			// Trace with a cap of 3: a, b, c gives c,b,a; adding d gives d,c,b and drops a;
			// re-adding b moves it to the front, giving b,d,c.
			Assert.Equal( new string[] { "b", "d", "c" }, Shown() );
			mru.Remove( Path.Combine( dir, "d" ) );
			Assert.Equal( new string[] { "b", "c" }, Shown() );
			mru.MaxMRULength = 0;
			// A cap of 0 still leaves the newest entry in the expected list.
			Assert.Equal( new string[] { "b" }, Shown() );
		}

		[Fact]
		public void PopupShowsShortAndCompactedNamesOrDisablesAnEmptyList()
		{
			mru.Initialize( form, recent, RegPath );
			Shown();
			Assert.False( recent.Enabled );
			// With a limit of 5, the outside path is expected to shrink to .../a.xml, while
			// today.xml keeps all nine characters because it lies under the current directory.
			mru.MaxDisplayNameLength = 5;
			mru.Add( "/other/folder/that/is/long/a.xml" );
			mru.Add( Path.Combine( dir, "today.xml" ) );
			Assert.Equal( new string[] { "today.xml", ".../a.xml" }, Shown() );
			Assert.True( recent.Enabled );
		}

		[Fact]
		public void ClickingAnEntryOpensItsFullPath()
		{
			mru.Initialize( form, recent, RegPath );
			mru.Add( "/other/folder/guide.xml" );
			mru.Add( Path.Combine( dir, "today.xml" ) );
			Shown();
			// Index 1 is the older entry, because the newest comes first; clicking it should hand
			// back the full path, not the shown text.
			recent.MenuItems[1].PerformClick();
			Assert.Equal( "/other/folder/guide.xml", form.Opened );
		}

		[Fact]
		public void ClosingTheOwnerSavesTheListForTheNextInitialize()
		{
			mru.Initialize( form, recent, RegPath );
			mru.Add( Path.Combine( dir, "a.xml" ) );
			mru.Add( Path.Combine( dir, "b.xml" ) );
			// Show then Close runs the form through its closing events, where the list is expected
			// to be saved; a new manager on a new form then reloads it.
			form.Show();
			form.Close();

			NewForm();
			new MRUManager().Initialize( form, recent, RegPath );
			Assert.Equal( new string[] { "b.xml", "a.xml" }, Shown() );
		}
	}
}
