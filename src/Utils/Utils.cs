using System;
using System.Drawing;
using Microsoft.Win32;

namespace Utils
{
	/// <summary>
	/// MyListBoxItem
	/// Used when storing a list of sub items in an object listing
	/// Members:
	///  - itemData
	///  - itemText
	/// Public methods:
	///  - ToString
	/// </summary>
	public struct MyListBoxItem
	{
		/// <summary>
		/// Value carried with the entry; it never appears in the list.
		/// </summary>
		public string itemData;
		public string itemText;
		/// <summary>
		/// A ListBox or ComboBox shows an object's ToString, so only itemText is displayed.
		/// </summary>
		public override string ToString()
		{
			return this.itemText;
		}
	}

	/// <summary>
	/// DigiTVChannel
	/// Stores details of a Digiguide or DigiTV channel
	/// Members:
	///  - ChannelName
	///  - LCN
	///  - Freq
	/// Public methods:
	///  - ToString
	/// </summary>
	public struct DigiTVChannel
	{
		public int LCN;
		public string ChannelName;
		public string Freq;
		/// <summary>
		/// List controls show ChannelName; LCN and Freq travel with the item unseen.
		/// </summary>
		public override string ToString()
		{
			return this.ChannelName;
		}
	}
	/// <summary>
	/// ProgrammeDetail
	/// Structure to hold details of a TV programme, as extracted from XMLTV file records.
	/// Public methods:
	///  - ToString
	/// </summary>
	public struct ProgrammeDetail
	{
		public string Desc;
		public string Subtitle;
		public string ChannelID;
		public string ChannelName;
		public DateTime Start;
		public int Duration;
		public string DurUnits;
		/// <summary>
		/// Only Desc is shown when the struct sits in a list control.
		/// </summary>
		public override string ToString()
		{
			return this.Desc;
		}
	}
	/// <summary>
	/// General
	/// General class that contains constants and static & shared fields and methods
	/// used throughout the XMLTV EPG application.
	/// Public methods:
	/// - BinaryToInt
	/// - SetTimer
	/// - IntToBinary
	/// </summary>
	public class General
	{
		// Beta version?
		public const string beta = "";
		// Is DigiTV software installed?
		public static bool bDigiTVInstalled;
		// Start DigiTV on viewing a station?
		public static bool bStartDigiTV;
		// Where DigiTV software is installed (it's in the registry)
		public static string strDigiPath;
		// Have timers been set up in DigiTV?
		public static bool TimersSet = false;
		// 24 hour view for programs?
		public static bool Twenty4HourView;
		// Automatically load last EPG file opened?
		public static bool LoadLastFile;
		// Refresh display needed?
		public static bool RefreshNeeded = false;
		// Has font been changed?
		public static bool FontChanged = false;
		/// <summary>
		/// Both colours default to the normal window text colour, so today and tomorrow look the
		/// same until changed.
		/// </summary>
		public static Color todayColour = SystemColors.WindowText;	// Colour to show today's programs
		public static Color tomorrowColour = SystemColors.WindowText;	// Colour to show tomorrow's programs
		public static string FontName = "Tahoma";
		public static float FontSize = 8.25F;
		public static bool InitialEnableVisualStyles = false;
		public static bool EnableVisualStyles = true;
		public static bool RestrictDropdownHeight = true;
		public static int TimerLimit = 49;

		/// <summary>
		/// BinaryToInt
		/// converts a binary number to an integer. This is called when updating the
		/// program data with timer information from the DigiTV registry.
		/// </summary>
		/// <param name="byt">
		/// Binary data to be converted
		/// </param>
		/// <returns>
		/// Integer representing the binary data
		/// </returns>
		public static int BinaryToInt(byte[] byt)
		{
			string sNum = "";
			int n = 0;

			// Reverses the caller's array in place, so the array passed in is left in big-endian
			// order afterwards.
			Array.Reverse(byt);
			// Each byte becomes two hex digits, most significant first, e.g. stored {0x2C, 0x01}
			// gives "012c", which is 300.
			for(n = 0; n <= byt.Length - 1; n++)
			{
				sNum += byt[n].ToString("x2");
			}
			// An empty array leaves sNum empty and the parse throws a FormatException; more than
			// four bytes overflow UInt32 and throw.
			UInt32 I = UInt32.Parse(sNum, System.Globalization.NumberStyles.HexNumber) ;
			// Values above int.MaxValue wrap to negative in this cast.
			return (int)I;
		}

		/// <summary>
		/// SetTimer
		/// Operates over DigiTV registry settings to set a timer that will put the user
		/// in control of a new DigiTV/DigiInfo station of the user's choosing at a specified
		/// time for a designated length of time.
		/// </summary>
		/// <param name="dt">
		/// Short date + start time to set the timer for. The format of dt needs to tally 
		/// with current culture settings, of else an error with be generated. For the UK
		/// format should be something like '06/01/2004 21:00:00'
		/// </param>
		/// <param name="RTChannelID">
		/// Radio Times channel ID used to identify the station.
		/// </param>
		/// <param name="mins">
		/// Duration (in minutes) to set the timer for.
		/// </param>
		/// <param name="ProgName">
		/// Programe name/description.
		/// </param>
		/// <returns>
		/// </returns>
		public static bool SetTimer(DateTime dt, string RTChannelID, int mins, string ProgName)
		{
			string[] sNames;
			string[] sChannelNames;
			int i = 0, i2 = -1;
			int n = 0, n2 = 0;
			int ch = 0;
			int MinSpacing = 1; // one minute * ** * * 1 MINUTE MULTIPLEX SPACING * * * ** *
			// DigiTV registry info
			int Day, Month, Hour, Minute, Year, Length, Channel;
			int LCN;
			string ChannelName, Freq;
			// Channel mapping info
			int DigiID;
			string RTName, DigiFreq;
			// Anticipated start and finish
			DateTime AntStart = dt;
			DateTime AntFinish = AntStart.AddMinutes(mins);
			string ProgramName = "";
			string newname;

			RegistryKey HKLMsub;
			RegistryKey HKCUsub;
			RegistryKey HKLMsub2;
			RegistryKey HKLMchannel;

			// Check existance, or else create the registry path to the DigiTV timer data
			HKLMsub2 = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\Nebula\\DigiTV\\Timer");

			HKLMsub2.Close();

			// Get the DigiInfo/DigiTV channel mapping so know which LCN to use
			HKCUsub = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\XMLTV EPG Viewer\\ChannelMappings");

			// Check the ChannelMappings has been established
			if(HKCUsub == null)
			{
				throw new Exception("The channel mappings have not yet been set up. Go to 'DigiTV Settings' in the Options.");
			}

			// Check that this channel has been mapped
			HKLMsub = HKCUsub.OpenSubKey(RTChannelID);
			if(HKLMsub == null)
			{
				HKCUsub.Close();
				throw new Exception("The channel mappings have not yet been set up. Go to 'DigiTV settings' in the Options.");
			}
			// DigiID, DigiName, RTName and DigiFreq must all be present under the mapping key, or
			// these reads throw.
			DigiID = int.Parse((HKLMsub.GetValue("DigiID")).ToString());
			ChannelName = (HKLMsub.GetValue("DigiName")).ToString();
			RTName = (HKLMsub.GetValue("RTName")).ToString();
			DigiFreq = (HKLMsub.GetValue("DigiFreq")).ToString();
			HKLMsub.Close();
			HKCUsub.Close();

			// If no mapping to a DigiTV channel then throw an error
			if(DigiID == 0)
			{
				throw new Exception("The Radio Times channel '" + RTName + "' has not yet been mapped to a DigiTV channel.");
			}

			// Makes no sense to set a timer for a program that has already finished, so throw an error
			// if this is the situation.
			if(AntFinish < DateTime.Now)
			{
				throw new Exception("This TV programme has already finished!");
			}

			// Open the DigiTV timers key 
			HKLMsub2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Nebula\\DigiTV\\Timer");
			sNames = HKLMsub2.GetSubKeyNames();
			HKLMsub2.Close();
			// With no existing timers n is 0, i2 stays -1 and the new timer becomes "Program 0".
			n = sNames.Length;

			// Determine the highest numbered free DigiTV timer -- it's not necessarily the one after the last one entered
			int[] iNames = new int[n];
			for(i = 0; i <= sNames.Length - 1; i++)
			{
				// Mono gives the names back in lower case, so "Program" is matched in any case;
				// int.Parse accepts the leading space left by "Program 3", but any subkey not
				// named "Program<number>" throws a FormatException.
				iNames[i] = int.Parse((sNames[i]).ToLower().Replace("program", ""));
				if(iNames[i] > i2)
				{
					i2 = iNames[i];
				}
			}

			// Now cycle through to read all the downloaded DigiTV timers and compare with NEW set timer to
			// establish whether NEW is on same multiplex and starts within a minute of an existing timer:
			Array.Sort(iNames);
			for(i = 0; i <= sNames.Length - 1; i++)
			{
				HKLMsub = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Nebula\\DigiTV\\Timer\\" + sNames[i]);
				Day = BinaryToInt((byte[])HKLMsub.GetValue("Day"));
				Month = BinaryToInt((byte[])HKLMsub.GetValue("Month"));
				Hour = BinaryToInt((byte[])HKLMsub.GetValue("Hour"));
				Minute = BinaryToInt((byte[])HKLMsub.GetValue("Min"));
				Year = BinaryToInt((byte[])HKLMsub.GetValue("Year"));
				Length = BinaryToInt((byte[])HKLMsub.GetValue("Length"));
				Channel = BinaryToInt((byte[])HKLMsub.GetValue("Channel"));

				// Find the LCN and frequency for the channel in the retrieved timer information
				Freq = "";
				ChannelName = "";
				HKLMsub2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Nebula\\DigiTV\\Channels");
				sChannelNames = HKLMsub2.GetSubKeyNames();
				// The timer stores only an LCN, so every DigiTV channel is scanned to find its
				// frequency; if no LCN matches, Freq stays empty.
				for(ch = 0; ch <= sChannelNames.Length - 1; ch++)
				{
					HKLMchannel = HKLMsub2.OpenSubKey(sChannelNames[ch]);
					LCN = BinaryToInt((byte[])HKLMchannel.GetValue("LCN"));
					if(LCN == Channel)
					{
						Freq = HKLMchannel.GetValue("Frequency").ToString();
						ChannelName = HKLMchannel.GetValue("Name").ToString();
					}
					HKLMchannel.Close();
				}
				HKLMsub2.Close();
				ProgramName = (HKLMsub.GetValue("Program")).ToString();

				// Establish anticipated start and finish times of TV programme currently under consideration:
				DateTime ExistingStart = new DateTime(Year, Month, Day, Hour, Minute, 0, 0);
				DateTime ExistingFinish = ExistingStart.AddMinutes(Length);

				HKLMsub.Close();

				HKLMsub = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\XMLTV EPG Viewer\\ChannelMappings\\" + Channel.ToString());
				if(HKLMsub != null) HKLMsub.Close();

				// Raise exception if new and existing timers are adjacent or overlap:
				if((AntStart >= ExistingStart && AntStart <= ExistingFinish.AddMinutes(-MinSpacing))
					|| (AntFinish >= ExistingStart.AddMinutes(MinSpacing) && AntFinish <= ExistingFinish)
					|| (AntStart <= ExistingStart && AntFinish >= ExistingFinish))
				{
					// On the same multiplex only the very same channel is refused; another channel
					// on that frequency is allowed at the same time.
					if(Freq == DigiFreq)
					{
						if(DigiID == Channel)
						{
							throw new Exception("The timer below clashes with one already set for this time and channel:\n\n" + ProgramName + " on " + ChannelName + " on " + ExistingStart.ToLongDateString() + " between " + ExistingStart.ToShortTimeString() + " and " + ExistingFinish.ToShortTimeString());
						}
					}
					else
					{
						throw new Exception("The timer below clashes with one already set for this time and channel, which is on a different multiplex:\n\n" + ProgramName + " on " + ChannelName + " on " + ExistingStart.ToLongDateString() + " between " + ExistingStart.ToShortTimeString() + " and " + ExistingFinish.ToShortTimeString());
					}
				}
			}

			// Add the new timer to the registry.
			if(i2 < TimerLimit)
			{
				n2 = i2 + 1;
				// The space is kept in the name; the parse above tolerates it.
				newname = "Program " + n2.ToString();

				HKLMsub = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\Nebula\\DigiTV\\Timer\\" + newname);
				// Every number is written as two little-endian bytes so BinaryToInt can read it
				// back.
				HKLMsub.SetValue("Channel", IntToBinary(DigiID));
				HKLMsub.SetValue("Day", IntToBinary(dt.Day));
				HKLMsub.SetValue("Month", IntToBinary(dt.Month));
				HKLMsub.SetValue("Hour", IntToBinary(dt.Hour));
				HKLMsub.SetValue("Min", IntToBinary(dt.Minute));
				HKLMsub.SetValue("Year", IntToBinary(dt.Year));
				HKLMsub.SetValue("Length", IntToBinary(mins));
				HKLMsub.SetValue("Multi", IntToBinary(0));
				HKLMsub.SetValue("Program", ProgName);
				HKLMsub.Close();
			}
			else
			{
				throw new Exception("There are no more available timers.");
			}
			// Success is always reported as true; every refusal is an exception.
			return true;
		}

		/// <summary>
		/// IntToBinary
		/// Converts an integer to a binary number with two byte elements (like in the 
		/// DigiTV registry)
		/// </summary>
		/// <param name="i">
		/// integer
		/// </param>
		/// <returns>
		/// Byte array
		/// </returns>
		public static byte[] IntToBinary(int i)
		{
			// BitConverter gives little-endian bytes on Windows; only the low two are kept, e.g.
			// 2004 (0x07D4) becomes {0xD4, 0x07}. Values above 65535 lose their upper bits.
			byte[] B = BitConverter.GetBytes(i);
			byte[] B2 = new byte[2];
			B2[0] = B[0];
			B2[1] = B[1];
			return B2;
		}
	}
}
