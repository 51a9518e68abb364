/*
 * Builds a window whose File menu holds Open..., a Recent Files submenu and Exit, then passes that
 * submenu and a registry path to an MRUManager. A file picked in the dialog goes through
 * OpenMRUFile, the IMRUClient method, which records the path with the manager and shows it in the
 * title bar.
 */
using System;
using System.Windows.Forms;

using epgviewer;

namespace RecentFiles
{
	/// <summary>
	/// Example window for the recent-files menu: File > Open..., Recent Files, Exit.
	/// </summary>
	public class MainForm : Form, IMRUClient
	{
		private MRUManager mruManager = new MRUManager();

		public MainForm()
		{
			MenuItem menuItemRecent = new MenuItem( "Recent Files" );
			MenuItem menuItemFile = new MenuItem( "&File", new MenuItem[] {
				new MenuItem( "&Open...", new EventHandler( OnOpen ) ),
				menuItemRecent,
				new MenuItem( "E&xit", new EventHandler( OnExit ) ) } );
			Menu = new MainMenu( new MenuItem[] { menuItemFile } );
			Text = "Recent Files";
			mruManager.Initialize( this, menuItemRecent, "Software\\RecentFiles example" );
		}

		public void OpenMRUFile( string File )
		{
			// The path is added before the title changes, and the tests expect a re-added path to
			// move to the head of the list.
			mruManager.Add( File );
			Text = File;
		}

		private void OnOpen( object sender, EventArgs e )
		{
			OpenFileDialog dialog = new OpenFileDialog();
			if( dialog.ShowDialog( this ) == DialogResult.OK )
				OpenMRUFile( dialog.FileName );
		}

		private void OnExit( object sender, EventArgs e )
		{
			Close();
		}

		[STAThread]
		static void Main()
		{
			Application.Run( new MainForm() );
		}
	}
}
