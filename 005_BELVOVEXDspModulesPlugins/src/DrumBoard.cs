/*
 * Steps a text drum pattern and sends MIDI channel-10 messages to a VST module, chosen by name
 * from the same container. Parse turns textpattern into one list of pitches per line, with 0 for
 * rests, and records the longest list as PatternLength. Process counts its own calls. Each time
 * the count reaches a tempo-derived interval, it plays every track's entry at PatternIndex and
 * advances that shared index, wrapping at PatternLength. Reset rewinds and re-parses, and
 * ShowDialog opens a form that auditions drums through NoteOn and NoteOff.
 */
namespace BELVOVEX.Dsp.Modules.Plugins
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.IO;
	using System.Windows.Forms;
	using System.Linq;

	using BELVOVEX.Dsp.Modules.Core;
	using System.ComponentModel;
	using System.Drawing.Design;

	[Serializable]
	public class DrumBoard : Module, IEnable
	{
		public bool Enabled { get; set; } = true;

		[Browsable(false)]
		public VST var { get; private set; }

		[TypeConverter(typeof(VstPluginTypeConverter))]
		public string Source
		{
			get
			{
				if (var != null)
				{
					return var.Name;
				}
				return "";
			}

			set
			{
				lock (GlobalLocker)
				{
					VST modvst = null;
					// When no name matches, var is cleared.
					foreach (var m in Container)
					{
						if (m is VST)
						{
							modvst = (VST)m;
							if (modvst.Name == value)
							{
								var = modvst;
								return;
							}
						}
					}

					var = null;
				}
			}
		}

		public DrumBoard() : base ()
		{
			GUI.Mode = ControlMode.Form;

			Init();
		}
		
		
		/// <summary>
		/// Each line is a step row, optionally followed by ':' and either a note number or an XG
		/// drum name. '-' is a rest, whitespace is ignored and any other character hits the row's
		/// pitch. Here pitch 42 plays on all eight steps, 35 on step 0 only and 38 on step 4 only.
		/// </summary>
		public string textpattern = @"
'''''''' : 42
@------- : 35
----x--- : 38

";


		List<List<int>> drums = new List<List<int>>();
		public static string[] GMDrumSet = new string[]
		{
			"Acoustic Bass Drum", "Electric Bass Drum", "Side Stick", "Acoustic Snare", "Hand Clap", "Electric Snare", "Low Floor Tom",  "Closed Hi-hat",      "High Floor Tom",       "Pedal Hi-hat",
			"Low Tom", "Open Hi-hat", "Low-Mid Tom", "High-Mid Tom", "Crash Cymbal 1", "High Tom", "Ride Cymbal 1", "Chinese Cymbal", "Ride Bell", "Tambourine",
			"Splash Cymbal", "Cowbell", "Crash Cymbal 2", "Vibraslap", "Ride Cymbal 2", "High Bongo", "Low Bongo", "Mute High Conga", "Open High Conga", "Low Conga",
			"High Timbale", "Low Timbale", "High Agogô", "Low Agogô", "Cabasa", "Maracas", "Short Whistle", "Long Whistle", "Short Guiro", "Long Guiro",
			"Claves", "High Woodblock", "Low Woodblock", "Mute Cuica", "Open Cuica", "Mute Triangle", "Open Triangle"
		};
		public static string[] XGDrumSet = new string[]
		{
			"Surdo Mute",  "Surdo Open",  "Hi Q",   "Whip Slap",   "Scratch Push", "Scratch Pull",  "Finger Snap",  "Click Noise",  "Metronome Click", "Metronome Bell",
			"Seq Click L", "Seq Click H", "Brush Tap", "Brush Swirl L", "Brush Slap", "Brush Swirl H", "Snare Roll", "Castanet",  "Snare L",  "Sticks",
			"Bass Drum L", "Open Rim Shot", "Bass Drum M", "Bass Drum H", "Side Stick",  "Snare M",    "Hand Clap", "Snare H",        "Floor Tom L", "Hi-Hat Closed",
			"Floor Tom H", "Hi-Hat Pedal", "Low Tom", "Hi-Hat Open", "Mid Tom L",  "Mid Tom H",  "Crash Cymbal", "High Tom", "Ride Cymbal 1", "Chinese Cymbal", 
			"Ride Cymbal Cup", "Tambourine", "Splash Cymbal", "Cowbell", "Crash Cymbal 2",  "Vibraslap", "Ride Cymbal 2", "Bongo H", "Bongo L", "Conga H Mute",
			"Conga H Open", "Conga L", "Timbale H", "Timbale L", "Agogo H", "Agogo L", "Cabasa",  "Maracas", "Samba Whistle H", "Samba Whistle L",
			"Guiro Short", "Guiro Long", "Claves", "Wood Block H", "Wood Block L", "Cuica Mute", "Cuica Open", "Triangle Mute", "Triangle Open", "Shaker",
			"Jingle Bell", "Bell Tree"
		};

		public override void Init()
		{
			Parse();
		}
		public override void Dispose()
		{
			
		}

		int PatternLength;
		int PatternIndex;
		public void NoteOn(int pitch)
		{
			// Status 0x99 is note-on on MIDI channel 10, the percussion channel, with velocity
			// 0x64 (100).
			byte[] midimsg = new byte[] { 0x99, (byte)pitch, 0x64, 0 };
			if (var != null)
			{
				var.Trigger(midimsg);
			}
		}
		public void NoteOff(int pitch)
		{
			// Status 0x89 is note-off on channel 10 with release velocity 127.
			byte[] midimsg = new byte[] { 0x89, (byte)pitch, 0x7F, 0 };
			if (var != null)
			{
				var.Trigger(midimsg);
			}
		}
		public void AllNoteOff()
		{
			// Control change 123 on channel 10 is the standard All Notes Off message.
			byte[] midimsg = new byte[] { 0xB9, 123, 0, 0 };
			if (var != null)
			{
				var.Trigger(midimsg);
			}
		}
		public void Pan(int pan)
		{
			// Control change 10 is pan. The value is cast to a byte, so numbers outside 0 to 255
			// wrap.
			byte[] midimsg = new byte[] { 0xB9, 10, (byte)pan, 0 };
			if (var != null)
			{
				var.Trigger(midimsg);
			}
		}

		/// <summary>
		/// Only one form exists per module. While GUI.Control holds one, it is brought to the
		/// front. The form clears GUI.Control when it closes, so the next call builds a new one.
		/// </summary>
		public override bool ShowDialog(object owner)
		{
			#region Check for exist GUI
			if (GUI.Control != null)
			{
				(GUI.Control as Control).BringToFront();
				return true;
			}
			#endregion

			FormDrumBoard f = new FormDrumBoard();
			f.MdiParent = owner as Form;
			f.Module = this;
			GUI.Control = f;

			f.Show();
			return true;
		}
		void Parse()
		{
			if (drums == null)
			{
				drums = new List<List<int>>();
			}
			// Parsing rebuilds drums from scratch, so old tracks are dropped. PatternLength
			// restarts at 0 and grows to the longest row.
			drums.Clear();
			PatternLength = 0;
			if (string.IsNullOrEmpty(textpattern))
			{
				return;
			}


			using (var reader = new System.IO.StringReader(textpattern))
			{
				int pitch = 21;
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					int i;
					// Every line starts at pitch 21, so a row without a ':' plays pitch 21.
					pitch = 21;
					if (!string.IsNullOrWhiteSpace(line))
					{
						int index = line.IndexOf(":");
						// A colon at position 0 does not split the line; the whole line, colon
						// included, is then read as pattern.
						if (index > 0)
						{
							string mapname = line.Substring(index + 1, line.Length - index - 1).Trim();
							line = line.Substring(0, index).Trim();

							// A numeric map name such as 38 is used as is. Otherwise TryParse
							// leaves pitch at 0, so it is reset to 21 and replaced by 13 plus the
							// index of a case-insensitive XG name match; for example, 'Snare M' at
							// index 25 gives 38.
							if (!int.TryParse(mapname, out pitch))
							{
								#region not a number
								pitch = 21;
								for (i = 0; i < XGDrumSet.Length; i++)
								{
									if (string.Compare(mapname, XGDrumSet[i], true) == 0)
									{
										pitch = 13 + i;
										break;
									}
								}
								#endregion
							}
						}

						#region pattern
						int max = line.Length;
						List<int> d = new List<int>(max);
						for (i = 0; i < max; i++)
						{
							var c = line[i];
							if (c != ' ' && c != '\t' && c != '\r' && c != '\n')
							{
								if (c == '-')
								{
									d.Add(0);
								}
								else
								{
									d.Add(pitch);
								}
							}
						}

						// Rows shorter than PatternLength go silent once PatternIndex passes their
						// end, because Process checks each track's own Count.
						PatternLength = Math.Max(d.Count, PatternLength);
						drums.Add(d);
						#endregion
					}
				}
			}
		}
		public override void Reset()
		{
			// Rewinding and re-parsing makes edits to textpattern take effect from step 0.
			PatternIndex = 0;
			Parse(); // re-parse
		}
		int skipcounter = 0;
		public override void Process()
		{
			if (!Enabled)
			{
				return;
			}

			if (Container.BPM <= 0)
			{
				return;
			}

			// The interval is counted in Process calls. With SampleRate 44100 and BPM 120, skip is
			// 44100 * 60 / 120 / 2 = 11025, which is half a beat if Process runs once per sample.
			// If skip rounds to 0, every call advances a step.
			int skip = (int)(Container.SampleRate * 60 / Container.BPM / 2);
			skipcounter++;
			if (skipcounter >= skip)
			{
				skipcounter = 0;
				foreach (var track in drums)
				{
					if (PatternIndex < track.Count)
					{
						int pitch = track[PatternIndex];
						if (pitch > 0)
						{
							// Sending NoteOff first retriggers a pitch still sounding from an
							// earlier step.
							NoteOff(pitch);
							NoteOn(pitch);
						}
					}
				}
				PatternIndex++;
				// The index wraps at the longest row's length, so all rows loop together.
				if (PatternIndex == PatternLength)
				{
					PatternIndex = 0;
				}
			}
		}
	}
}
