using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ComponentModel;

using Microsoft.Win32;

namespace epgviewer
{
	/// <summary>
	/// Keeps the recent-files list in memory with the newest at index 0, builds the submenu on each
	/// popup and saves the list to HKCU when the owner form closes.
	/// </summary>
	public class MRUManager
	{
		// max files must be > 0, max length must be > 10
		private int maxNumberOfFiles = 10;
		private int maxDisplayLength = 40;

		// name for registry entry
		private const string regEntryName = "file";

		// parent form
		private Form ownerForm;

		// MRU item on file menu and its parent
		private MenuItem menuItemMRU, menuItemParent;

		// registry path
		private string registryPath;

		// current dir for short names
		private string currentDirectory;


		// string list of MRU files
		private ArrayList mruList;

		// win32 interop -- gets us the compact file name
		[DllImport("shlwapi.dll", CharSet=CharSet.Auto)]
		private static extern bool PathCompactPathEx(
			StringBuilder pszOut, string pszPath, int cchMax, int reserved );

		// Constructor
		public MRUManager()
		{
			mruList = new ArrayList();
		}

		/// <summary>
		/// Maximum display name length
		/// </summary>
		public int MaxDisplayNameLength
		{
			get { return maxDisplayLength; }
			set
			{
				maxDisplayLength = value;
				if (maxDisplayLength < 10)
				{
					// Clamped to at least 10 characters for PathCompactPathEx.
					maxDisplayLength = 10;
				}
			}
		}
		/// <summary>
		/// Maximum MRU list length
		/// </summary>
		public int MaxMRULength
		{
			get { return maxNumberOfFiles; }
			set
			{
				maxNumberOfFiles = value;
				if (maxNumberOfFiles < 1)
				{
					// Clamped to at least one entry; shrinking drops the oldest entries from the
					// end.
					maxNumberOfFiles = 1;
				}
				if (mruList.Count > maxNumberOfFiles)
				{
					// strip off the overhang: max..Count-1
					mruList.RemoveRange(maxNumberOfFiles, 
						mruList.Count - maxNumberOfFiles);
				}
			}
		}
		/// <summary>
		/// Current directory (for short names)
		/// </summary>
		public string CurrentDir
		{
			get { return currentDirectory; }
			set { currentDirectory = value; }
		}


		/// <summary>
		/// Initializes the MRUManager
		/// </summary>
		/// <param name="owner">Window that contains the menu</param>
		/// <param name="mruItem">Anchor MenuItem where the MRU should appear</param>
		/// <param name="regPath">Path in the registry where the MRU should be stored</param>
		/// <exception cref="Exception">Thrown when Owner doesn't implement IMRUClient or 
		/// the MenuItem is not located under a parent</exception>
		public void Initialize( Form owner, MenuItem mruItem, string regPath )
		{
			// Store owner Form
			ownerForm = owner;
			
			// Verify that owner Form supports the IMRUClient
			if( !(owner is IMRUClient) )
				throw new Exception( "MRUManager: Owner form doesn't implement IMRUClient interface" );
			
			// Store the MenuItem
			menuItemMRU = mruItem;
			// verify that it has a Parent
			try
			{
				// Parent is a Menu; if it is not a MenuItem the cast throws, the exception is
				// swallowed and the null check below reports it.
				menuItemParent = (MenuItem) mruItem.Parent;
			}
			catch{}
			if( menuItemParent == null )
				throw new Exception( "MRUManager: Cannot find parent of MRU menu item" );

			// Make path to our key by appending "\\MRU" to supplied one
			registryPath = regPath;
			// "Software\App" and "Software\App\" both become "Software\App\MRU".
			if( registryPath.EndsWith( "\\" ) )
				registryPath += "MRU";
			else
				registryPath += "\\MRU";
			
			// Remember our current directory, so we can make short names.
			currentDirectory = Directory.GetCurrentDirectory();
			
			// Connect event handlers
			menuItemParent.Popup += new EventHandler( OnMRUParentPopup );
			// The list is saved only from the owner's Closing event.
			ownerForm.Closing += new CancelEventHandler( OnOwnerClosing );
			
			// Load the buggers now
			LoadMRU();
		}

		
		/// <summary>
		/// Add a file to the file MRU list -- normally shouldn't be mess with 
		/// but allowed for special cases
		/// </summary>
		/// <param name="file">Fully qualified file name.</param>
		public void Add( string file )
		{
			// Remove sibling (if exists)
			Remove( file );

			// if we are at max capacity, remove the oldest (end of list)
			if( mruList.Count == maxNumberOfFiles )
			{
				// The list is full here, so the last (oldest) entry is dropped before the new one
				// goes in front.
				mruList.RemoveAt( maxNumberOfFiles - 1 );
			}
			// Insert this one at index 0
			mruList.Insert( 0, file );
		}

		/// <summary>
		/// Removes a file from the MRU list
		/// </summary>
		/// <param name="file">Fully qualified file name.</param>
		public void Remove( string file )
		{
			// If file is on the list, remove it
			int i = 0;
			foreach( string s in mruList )
			{
				// The match is an exact, case-sensitive string compare, so paths that differ only
				// in case are kept as separate entries.
				if( s == file )
				{
					mruList.RemoveAt( i );
					// Returning at once avoids advancing the ArrayList enumerator after a removal,
					// which would throw InvalidOperationException.
					return;
				}
				i++;
			}
		}


		/// <summary>
		/// When the MRU parent popups up, we populate our menu with dynamic entries
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnMRUParentPopup( object sender, System.EventArgs e )
		{
			//if we are a parent, clear out old cruft
			if( menuItemMRU.IsParent )
			{
				// The submenu is rebuilt from scratch on every popup, so each child's Index equals
				// its position in mruList.
				menuItemMRU.MenuItems.Clear();
			}

			// if no items, disable
			if( mruList.Count == 0 )
			{
				menuItemMRU.Enabled = false;
				return;
			}

			// else populate
			menuItemMRU.Enabled = true;

			foreach( string file in mruList )
			{
				MenuItem item = new MenuItem( GetDisplayName(file) );
				item.Click += new System.EventHandler( OnMRUClicked );
				menuItemMRU.MenuItems.Add( item );
			}
		}


		/// <summary>
		/// MRU clicked. Notify the owning form
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnMRUClicked( object sender, System.EventArgs e )
		{
			try
			{
				MenuItem item = (MenuItem)sender;
				if (item != null)
				{
					// Relies on menu position matching list order, as set up in OnMRUParentPopup.
					string filename = (string)mruList[ item.Index ];
					if (filename.Length > 0)
					{
					((IMRUClient)ownerForm).OpenMRUFile( filename );
					}
				}
			}
			catch( Exception ex )
			{
				// Failures, including those from OpenMRUFile, are only traced and never reach the
				// user.
				Trace.WriteLine( "Exception in OnMRUClicked: " + ex.Message );
			}
		}


		/// <summary>
		/// When main form closes, we serialize all files to the registry
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnOwnerClosing( object sender, CancelEventArgs e )
		{
			try
			{
				RegistryKey rk;
				rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey( registryPath );
				if( rk != null )
				{
					int j;
					int count = mruList.Count;

					// clean out previous
					for( j = 0; j < maxNumberOfFiles; j++ )
					{
						string akey = regEntryName + j.ToString();
						rk.DeleteValue( akey, false );
					}

					// write each file into its own key
					for( j = 0; j < count; j++ )
					{
						string akey = regEntryName + j.ToString();
						rk.SetValue( akey, mruList[j] );
					}
					rk.Close();
				}
			}
			catch( Exception exc )
			{
				Trace.WriteLine( "Saving MRU to Registry failed: " + exc.Message );
			}	
		}

		/// <summary>
		/// Initialize the MRU list from persistent storage
		/// </summary>
		private void LoadMRU()
		{
			try
			{
				mruList.Clear();

				RegistryKey rk;
				rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey( registryPath );
				if( rk != null )
				{
					for( int i = 0; i < maxNumberOfFiles; i++ )
					{
						string akey = regEntryName + i.ToString();
						// Missing values come back as ""; a non-string value fails the cast and is
						// caught below, keeping the entries read so far.
						string path = (string)rk.GetValue( akey, "" );
						// Loading stops at the first gap, so entries after a missing slot are
						// never read.
						if( path.Length == 0 ) break; 
						mruList.Add( path );
					}
					rk.Close();
				}
			}
			catch( Exception exc )
			{
				Trace.WriteLine( "Loading MRU from Registry failed: " + exc.Message );
			}
		}

		/// <summary>
		/// Return the name to use in MRU lists.
		/// We use the fully qualified name for files not in the current dir and 
		/// short names for those in the current dir.
		/// </summary>
		/// <param name="fullName">Fully qualified name to shorten for display</param>
		/// <returns></returns>
		private string GetDisplayName( string fullName )
		{
			// If fullname's directory matches our current one, use short name
			FileInfo fi = new FileInfo( fullName );
			// Exact string compare, so only files directly in the remembered directory get the
			// short name.
			if( fi.DirectoryName == currentDirectory )
			{
				return GetShortDisplayName( fi.Name, maxDisplayLength );
			}
			else
			{
				// else fully qualified
				return GetShortDisplayName( fullName, maxDisplayLength );
			}
		}

		/// <summary>
		/// Compact a path to the desired length
		/// </summary>
		/// <param name="longName">Long name to shorten</param>
		/// <param name="maxLen">Maximum length, > 10</param>
		/// <returns></returns>
		private string GetShortDisplayName( string longName, int maxLen )
		{
			// cchMax counts the terminating null, so the compacted text is at most maxLen - 1
			// characters; for 40 the buffer holds 82.
			StringBuilder sb = new StringBuilder( maxLen + maxLen + 2 ); // should suffice
			if( PathCompactPathEx( sb, longName, maxLen, 0 ) )
			{
				return sb.ToString();
			}
			else
			{
				// If the API fails, the uncompacted name is returned.
				return longName;
			}
		}
	}
}
