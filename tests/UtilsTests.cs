/*
 * Tests the Utils helpers: the two-byte number form, the display text of list items, and
 * General.SetTimer. SetTimerTests builds a channel setup in the registry. AddChannel writes a
 * mapping under the current user and a matching channel key under the local machine, and the tests
 * then read the timer keys that SetTimer is expected to write. The constructor and Dispose clear
 * both trees, so each test starts with no mappings, channels or timers.
 */
using System;
using Microsoft.Win32;
using Xunit;

using Utils;

namespace Tests
{
	public class UtilsTests
	{
		[Fact]
		public void NumbersConvertToAndFromDigiTVTwoByteForm()
		{
			// 2004 is 0x07D4, so the low byte 0xD4 comes first and the high byte 0x07 second; the
			// 300 case checks a round trip.
			Assert.Equal( new byte[] { 0xD4, 0x07 }, General.IntToBinary( 2004 ) );
			Assert.Equal( 2004, General.BinaryToInt( new byte[] { 0xD4, 0x07 } ) );
			Assert.Equal( 300, General.BinaryToInt( General.IntToBinary( 300 ) ) );
		}

		[Fact]
		public void ListItemsShowTheirText()
		{
			// Each ToString is expected to return the shown text field, not the data, channel
			// number, frequency or channel name, because a list box displays an item's ToString.
			Assert.Equal( "Item", new MyListBoxItem { itemData = "data", itemText = "Item" }.ToString() );
			Assert.Equal( "Channel", new DigiTVChannel { LCN = 1, ChannelName = "Channel", Freq = "505833" }.ToString() );
			Assert.Equal( "Desc", new ProgrammeDetail { Desc = "Desc", ChannelName = "Channel" }.ToString() );
		}
	}

	public class SetTimerTests : IDisposable
	{
		private const string MappingsPath = "Software\\XMLTV EPG Viewer\\ChannelMappings";
		private const string DigiTVPath = "Software\\Nebula\\DigiTV";
		/// <summary>
		/// Using tomorrow keeps every booking in the future, so the finished-programme check stays
		/// out of the way; the test compares its Day, Month and Year below.
		/// </summary>
		private DateTime tomorrow = DateTime.Today.AddDays( 1 );

		public SetTimerTests()
		{
			// Clearing at construction removes keys left by an earlier run that did not reach
			// Dispose.
			Dispose();
		}

		public void Dispose()
		{
			Registry.CurrentUser.DeleteSubKeyTree( MappingsPath, false );
			Registry.LocalMachine.DeleteSubKeyTree( DigiTVPath, false );
		}

		// a mapping under the application's key and the DigiTV channel it points at
		private static void AddChannel( string id, int lcn, string name, string freq )
		{
			using( RegistryKey mapping = Registry.CurrentUser.CreateSubKey( MappingsPath + "\\" + id ) )
			{
				// The mapping stores the channel number as a string; the channel key below stores
				// it as two bytes, low byte first, matching IntToBinary for numbers under 256.
				mapping.SetValue( "DigiID", lcn.ToString() );
				mapping.SetValue( "DigiName", name );
				mapping.SetValue( "RTName", id );
				mapping.SetValue( "DigiFreq", freq );
			}
			using( RegistryKey channel = Registry.LocalMachine.CreateSubKey( DigiTVPath + "\\Channels\\" + name ) )
			{
				channel.SetValue( "LCN", new byte[] { (byte)lcn, 0 } );
				channel.SetValue( "Frequency", freq );
				channel.SetValue( "Name", name );
			}
		}

		private static RegistryKey Timer( int n )
		{
			// Timers are expected under Timer\Program n, counting from 0; OpenSubKey returns null
			// for a missing key, and the clash test relies on that.
			return Registry.LocalMachine.OpenSubKey( DigiTVPath + "\\Timer\\Program " + n );
		}

		[Fact]
		public void SetTimerWritesEachTimerOfARun()
		{
			AddChannel( "92", 5, "Five", "505833" );
			// Three bookings on one channel at 20:00, 21:00 and 22:00 do not overlap and are
			// expected to fill Program 0, 1 and 2 in order.
			Assert.True( General.SetTimer( tomorrow.AddHours( 20 ), "92", 30, "News" ) );
			Assert.True( General.SetTimer( tomorrow.AddHours( 21 ), "92", 30, "Film" ) );
			Assert.True( General.SetTimer( tomorrow.AddHours( 22 ), "92", 45, "Late" ) );

			using( RegistryKey timer = Timer( 0 ) )
			{
				// Every number uses the same two-byte form, so channel 5 reads {5, 0} and a
				// 30-minute length reads {30, 0}.
				Assert.Equal( new byte[] { 5, 0 }, timer.GetValue( "Channel" ) );
				Assert.Equal( new byte[] { (byte)tomorrow.Day, 0 }, timer.GetValue( "Day" ) );
				Assert.Equal( new byte[] { (byte)tomorrow.Month, 0 }, timer.GetValue( "Month" ) );
				Assert.Equal( new byte[] { 20, 0 }, timer.GetValue( "Hour" ) );
				Assert.Equal( new byte[] { 0, 0 }, timer.GetValue( "Min" ) );
				Assert.Equal( General.IntToBinary( tomorrow.Year ), timer.GetValue( "Year" ) );
				Assert.Equal( new byte[] { 30, 0 }, timer.GetValue( "Length" ) );
				Assert.Equal( new byte[] { 0, 0 }, timer.GetValue( "Multi" ) );
				Assert.Equal( "News", timer.GetValue( "Program" ) );
			}
			using( RegistryKey timer = Timer( 2 ) )
			{
				Assert.Equal( new byte[] { 22, 0 }, timer.GetValue( "Hour" ) );
				Assert.Equal( General.IntToBinary( tomorrow.Year ), timer.GetValue( "Year" ) );
				Assert.Equal( "Late", timer.GetValue( "Program" ) );
			}
		}

		[Fact]
		public void SetTimerRefusesUnmappedAndFinishedProgrammes()
		{
			// The not-set-up message is expected both with no mappings and when only 92 is mapped
			// but 93 is asked for; mapping 99 exists but carries channel 0, which gets the
			// not-mapped message.
			Exception e = Assert.Throws<Exception>( () => General.SetTimer( tomorrow, "92", 30, "News" ) );
			Assert.Contains( "not yet been set up", e.Message );
			AddChannel( "92", 5, "Five", "505833" );
			e = Assert.Throws<Exception>( () => General.SetTimer( tomorrow, "93", 30, "News" ) );
			Assert.Contains( "not yet been set up", e.Message );
			AddChannel( "99", 0, "None", "505833" );
			e = Assert.Throws<Exception>( () => General.SetTimer( tomorrow, "99", 30, "News" ) );
			Assert.Contains( "'99' has not yet been mapped", e.Message );
			// A start two hours ago with a 30-minute length ends well before now.
			e = Assert.Throws<Exception>( () => General.SetTimer( DateTime.Now.AddHours( -2 ), "92", 30, "News" ) );
			Assert.Contains( "already finished", e.Message );
		}

		[Fact]
		public void SetTimerRefusesClashesButAllowsAnotherChannelOnTheSameMultiplex()
		{
			AddChannel( "92", 5, "Five", "505833" );
			AddChannel( "93", 6, "Six", "505833" );
			AddChannel( "94", 7, "Seven", "489833" );
			Assert.True( General.SetTimer( tomorrow.AddHours( 20 ), "92", 60, "News" ) );

			// Trace: 92 runs 20:00 to 21:00 on 505833. 94 at 20:30 overlaps on 489833, and 94 from
			// 19:30 for two hours covers the whole booking, so both are refused. 93 shares 505833
			// and is accepted. 92 again at 20:30 overlaps on its own channel and is refused.
			Exception e = Assert.Throws<Exception>( () => General.SetTimer( tomorrow.AddHours( 20.5 ), "94", 30, "Film" ) );
			Assert.Contains( "different multiplex", e.Message );
			e = Assert.Throws<Exception>( () => General.SetTimer( tomorrow.AddHours( 19.5 ), "94", 120, "Film" ) );
			Assert.Contains( "different multiplex", e.Message );
			Assert.True( General.SetTimer( tomorrow.AddHours( 20.5 ), "93", 30, "Film" ) );
			e = Assert.Throws<Exception>( () => General.SetTimer( tomorrow.AddHours( 20.5 ), "92", 30, "Film" ) );
			Assert.Contains( "already set for this time and channel:", e.Message );
			// Only Program 0 and 1 exist after this, so a refused booking writes no key.
			Assert.Null( Timer( 2 ) );
		}

		[Fact]
		public void SetTimerRefusesTheFiftyFirstTimer()
		{
			AddChannel( "92", 5, "Five", "505833" );
			// Only Program 49 is filled, with a 2004 date and every other field 1, yet SetTimer is
			// still expected to report no free timer.
			using( RegistryKey timer = Registry.LocalMachine.CreateSubKey( DigiTVPath + "\\Timer\\Program 49" ) )
			{
				foreach( string name in new string[] { "Channel", "Day", "Month", "Hour", "Min", "Length" } )
					timer.SetValue( name, General.IntToBinary( 1 ) );
				timer.SetValue( "Year", General.IntToBinary( 2004 ) );
				timer.SetValue( "Program", "Old" );
			}
			Exception e = Assert.Throws<Exception>( () => General.SetTimer( tomorrow, "92", 30, "News" ) );
			Assert.Contains( "no more available timers", e.Message );
		}
	}
}
