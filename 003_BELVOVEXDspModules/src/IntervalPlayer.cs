/*
 * Plays a MIDI file as note groups through two SoftPulse oscillators whose outputs are multiplied.
 * ImportMidi takes the tick resolution, tempo and a text name from the first track. It groups
 * positive-velocity note-ons of the second track by start time into Interval entries. Process
 * turns its sample count into sequencer ticks and, when the next interval's time is reached, sets
 * the oscillator frequencies from its notes. Reset hands the container to the oscillators and
 * clears the playback position.
 */
namespace BELVOVEX.Dsp.Modules
{
	using System;
	using System.Collections.Generic;
	using BELVOVEX.Dsp.Modules.Core;
	using NAudio.Midi;

	[Serializable]
	public class IntervalPlayer : Module
	{
		[Serializable]
		public class Interval
		{
			/// <summary>
			/// Tick time shared by every note in notes.
			/// </summary>
			public long AbsoluteTime;
			public List<NoteEvent> notes = new List<NoteEvent>();
		}

		private List<string> txts;
		[NonSerialized]
		private List<Interval> intervals;

		private string filename = "";
		private int DeltaTicksPerQuarterNote = 480;
		// 120 BPM, the tempo of a MIDI file that names none.
		private int MicrosecondsPerQuarterNote = 500000;

		private double ticklength = 1;

		private SoftPulse sin1;
		private SoftPulse sin2;

		/// <summary>
		/// counter counts samples since Reset, tick is the highest tick reached, and position
		/// indexes the next interval to play.
		/// </summary>
		private ulong counter = 0;
		private long tick = 0;
		private int position = 0;

		public IntervalPlayer()
			: base(0, 1)
		{
			Init();
		}

		void ImportMidi(string filename = @"Y:\Prelude02.mid")
		{
			txts = new List<string>();
			intervals = new List<Interval>();
			this.filename = filename;
			// Without its file the player has no intervals to play.
			if (!System.IO.File.Exists(filename))
				return;

			MidiFile file = new MidiFile(filename);

			DeltaTicksPerQuarterNote = file.DeltaTicksPerQuarterNote;

			// In the first track, the last TextEvent names the module and the last TempoEvent sets
			// the tempo.
			foreach (MidiEvent e in file.Events[0])
			{
				if (e is TextEvent)
				{
					Name = (e as TextEvent).Text;
				}
				else if (e is TempoEvent)
				{
					MicrosecondsPerQuarterNote = (e as TempoEvent).MicrosecondsPerQuarterNote;
				}
			}

			// A note-on later than the previous start opens a new Interval, one at the same time
			// joins it, and an earlier one is dropped. For example, notes at ticks 0, 0 and 480
			// give two intervals with 2 and 1 notes.
			long oldtime = -1;
			Interval current = null;
			foreach (MidiEvent e in file.Events[1])
			{
				// A note-on with velocity 0 is a note-off.
				if (e is NoteOnEvent && (e as NoteOnEvent).Velocity > 0)
				{
					NoteOnEvent n = e as NoteOnEvent;
					if (n.AbsoluteTime > oldtime)
					{
						if (current != null)
						{
							intervals.Add(current);
						}
						oldtime = n.AbsoluteTime;
						current = new Interval();
						current.AbsoluteTime = n.AbsoluteTime;
						current.notes.Add(n);
					}
					else if (n.AbsoluteTime == oldtime)
					{
						current.notes.Add(n);
					}
				}
			}
			if (current != null)
			{
				intervals.Add(current);
			}
		}

		public override void Init()
		{
			ImportMidi(@"Y:\Prelude02.mid");

			// create oscillators
			sin1 = new SoftPulse();
			sin2 = new SoftPulse();

			sin1.Input[1].Value = 0.6;
			sin2.Input[1].Value = 0.4;
		}

		public override void Reset()
		{
			// reset track parsing parameters
			tick = 0;
			position = 0;
			counter = 0;

			// attach tick to microseconds of one quarter note
			ticklength = (double)MicrosecondsPerQuarterNote / DeltaTicksPerQuarterNote;

			// reset oscs and core; they run at the player's rate
			sin1.Container = Container;
			sin2.Container = Container;
			sin1.Reset();
			sin2.Reset();
			base.Reset();
		}

		public override void Process()
		{
			counter++;
			// calculate time in sequencer ticks
			var t2 = (long)(counter * (1000000.0 * DeltaTicksPerQuarterNote) / (MicrosecondsPerQuarterNote * Container.SampleRate));
			// tick only grows, so rounding can never step time backwards.
			if (t2 > tick)
				tick = t2;

			Interval interval = position < intervals.Count ? intervals[position] : null;
			// At most one interval starts per sample; notes[0] carries its start time.
			if (interval != null && interval.notes[0].AbsoluteTime <= tick)
			{
				position++;
				// An interval of three or more notes advances position but leaves the frequencies
				// as they were.
				if (interval.notes.Count == 1)
				{
					// single note
					var freq1 = 440 * Math.Pow(2, (interval.notes[0].NoteNumber - 69) / 12.0);
					sin1.Input[0].Value = freq1;
					sin2.Input[0].Value = 0;
				}
				else if (interval.notes.Count == 2)
				{
					// intervals
					var freq1 = Math.Pow(2, (interval.notes[0].NoteNumber - 69) / 12.0);
					var freq2 = Math.Pow(2, (interval.notes[1].NoteNumber - 69) / 12.0);

					if (freq1 < freq2)
					{
						var ffreq = freq1;
						freq1 = freq2;
						freq2 = ffreq;
					}
					int cor = 210;
					freq1 = Math.Round(freq1 * cor) / cor;
					freq2 = Math.Round(freq2 * cor) / cor;
					freq1 *= 440;
					freq2 *= 440;
					sin1.Input[0].Value = freq1;
					sin2.Input[0].Value = freq2;

					// The pair just set is replaced: sin1 gets half the difference and sin2 the
					// average, so 880 and 440 become 220 and 660.
					double tun, avg;
					tun = (freq1 - freq2) / 2;
					avg = (freq1 + freq2) / 2;
					sin1.Input[0].Value = tun;
					sin2.Input[0].Value = avg;
				}
			}

			// The second inputs are forced to -0.1 every sample, replacing the 0.6 and 0.4 set in
			// Init.
			sin1.Input[1].Value = -0.1;
			sin2.Input[1].Value = -0.1;
			sin1.Process();
			sin2.Process();
			Output[0].Value = sin1.Output[0].Value * sin2.Output[0].Value;
		}
	}
}
