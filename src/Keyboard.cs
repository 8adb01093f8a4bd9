/*
 * Turns a three-octave on-screen piano into MIDI output and haptic pulses. InitKeyboard builds 36
 * KeyboardButton controls on the canvas. SearchButton maps touch positions to keys, and TouchDown,
 * TouchMove and TouchUp track them per touch id, while the buttons call back NoteON and NoteOFF.
 * Those calls never reach the devices directly: they enqueue requests that two worker threads, one
 * for winmm MIDI and one for the haptics library, drain in FIFO order. Each thread opens its
 * device on the Open request the constructor queues first and closes it on the Exit request queued
 * by OnExit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Collections;

namespace BELRORIA
{
	/// <summary>
	/// Keyboard.xaml の相互作用ロジック
	/// </summary>

	public partial class Keyboard : System.Windows.Controls.UserControl
	{

		[DllImport("winmm.dll")]
		private static extern int midiOutShortMsg(IntPtr hMidiOut, int dwMsg);

		public delegate void MidiOutProc(IntPtr hmo, IntPtr hwnd, int dwInstance, int dwParam1, int dwParam2);
		[DllImport("winmm.dll")]
		private static extern int midiOutOpen(out IntPtr lphmo, int uDeviceID, MidiOutProc proc, int dwCallbackInstance, int dwFlags);

		[DllImport("winmm.dll")]
		private static extern int midiOutClose(IntPtr hmo);

		[DllImport("winmm.dll")]
		private static extern int midiOutReset(IntPtr hmo);


		[DllImport("TosHapticsApi.dll")]
		private static extern int HapticsInitialize();

		[DllImport("TosHapticsApi.dll")]
		private static extern int HapticsFinalize();

		[DllImport("TosHapticsApi.dll")]
		private static extern int HapticsPlay(int id);

		/// <summary>
		/// Output handle from midiOutOpen; written and read only on the MIDI worker thread.
		/// </summary>
		IntPtr midihandle;

		/// <summary>
		/// Layout template for one semitone of an octave: x is the left edge relative to the
		/// octave's first white key, and iswhite picks the key size.
		/// </summary>
		struct KeyItem
		{
			public double x;
			public Boolean iswhite;
			
			public KeyItem(double _x, Boolean _iswhite)
			{
				x = _x;
				iswhite = _iswhite;
			}
		}

		/// <summary>
		/// All 36 buttons in creation order, searched by SearchButton.
		/// </summary>
		ArrayList keys;

		/// <summary>
		/// Pairs a touch id with the key it holds down; Remove on touched finds it by comparing
		/// field values.
		/// </summary>
		struct TouchItem
		{
			public int touchid;
			public KeyboardButton button;
		}

		ArrayList touched;
		/// <summary>
		/// Effect id passed to HapticsPlay; it is read when each Vibrate request is processed, not
		/// when it is queued.
		/// </summary>
		int hapticsid;
		Thread midithread;
		/// <summary>
		/// Shared with the MIDI worker; every enqueue and dequeue is guarded by Monitor on the
		/// queue object itself.
		/// </summary>
		Queue midiqueue;
		/// <summary>
		/// Auto-reset, so one Set wakes the worker once; it then drains every queued request before
		/// waiting again.
		/// </summary>
		AutoResetEvent midithreadsignal;

		Thread hapticsthread;
		Queue hapticsqueue;
		AutoResetEvent hapticsthreadsignal;


		public enum MIDIRequestId
		{
			 NoteON, NoteOFF, ControlChange, ProgramChange, Open, Exit
		}

		class MIDIRequest
		{
			public MIDIRequestId id;
			public int value1;
			public int value2;

		}

		public enum HapticsRequestId
		{
			Vibrate, Open, Exit
		}

		class HapticsRequest
		{
			public HapticsRequestId id;
			public int value1;
			public int value2;


		}

		/// <summary>
		/// Second data byte of note-on messages; MIDI data bytes hold 0..127, and larger values
		/// would run into higher bits of the packed message.
		/// </summary>
		public int velocity;
		/// <summary>
		/// Added as base_octove*12 to each key's note number; with the default 4 the 36 keys span
		/// notes 48 to 83, and 7 is the highest base that keeps the top key within 127
		/// (7*12+35=119).
		/// </summary>
		public int base_octove;


		public Keyboard()
		{
			this.InitializeComponent();

			SetVelocity(110);
			hapticsid = 3;


			base_octove = 4;

			// Queues and signals must exist before the threads start and before the first request
			// is queued.
			midiqueue = new Queue();
			midithreadsignal = new AutoResetEvent(false);
			// Threads default to foreground, so OnExit must be called for the process to be able
			// to end.
			midithread = new Thread(MIDISenderThread);
			midithread.Start();

			hapticsqueue = new Queue();
			hapticsthreadsignal = new AutoResetEvent(false);
			hapticsthread = new Thread(HapticsSenderThread);
			hapticsthread.Start();

			// Queued first so each device is opened on its worker before any note request reaches
			// it.
			RequestMIDIEvent(MIDIRequestId.Open, 0, 0);
			RequestHapticsEvent(HapticsRequestId.Open, 0, 0);

		}


		public void OnExit()
		{
			RequestMIDIEvent(MIDIRequestId.Exit, 0, 0);
			RequestHapticsEvent(HapticsRequestId.Exit, 0, 0);
		}


		private void MIDISenderThread()
		{
			Boolean done = false;

			while (!done)
			{
				// Each wake-up drains the queue in FIFO order until it is empty.
				midithreadsignal.WaitOne();
				while (true)
				{
					MIDIRequest p = null;
					Monitor.Enter(midiqueue);
					try
					{
						// Dequeue throws on an empty queue; the catch leaves p null, which ends
						// this drain and returns to waiting.
						p = (MIDIRequest)midiqueue.Dequeue();
					}
					catch
					{
					}
					Monitor.Exit(midiqueue);
					if (p == null)
						break;

					if (p.id == MIDIRequestId.NoteON)
					{
						// Packs status in the low byte, data1 in bits 8-15 and data2 in bits
						// 16-23. Example: note 60 at velocity 110 gives 0x90 | 0x3C00 | 0x6E0000 =
						// 0x6E3C90.
						int m = 0x00000090 | (p.value1 << 8) | (p.value2 << 16);
						midiOutShortMsg(midihandle, m);
					}
					if (p.id == MIDIRequestId.NoteOFF)
					{
						// Note-on status with velocity zero, which the MIDI standard treats as a
						// note off.
						int m = 0x00000090 | (p.value1 << 8);
						midiOutShortMsg(midihandle, m);
					}
					if (p.id == MIDIRequestId.ProgramChange)
					{
						// The low nibble of every status byte here is zero, so all messages go to
						// the first MIDI channel.
						int m = 0x000000C0 | (p.value1 << 8);
						midiOutShortMsg(midihandle, m);
					}
					if (p.id == MIDIRequestId.ControlChange)
					{
						int m = 0x000000B0 | (p.value1 << 8) | (p.value2 << 16);
						midiOutShortMsg(midihandle, m);
					}

					if (p.id == MIDIRequestId.Open)
					{
						// Device ID -1 selects the MIDI mapper; no callback is registered.
						midiOutOpen(out midihandle, -1, null, 0, 0);
					}
					if (p.id == MIDIRequestId.Exit)
					{
						midiOutClose(midihandle);
						done = true;
					}
				}
			}
		}

		/// <summary>
		/// Producer side: enqueues under the lock, then sets the signal so a waiting worker wakes.
		/// </summary>
		private void RequestMIDIEvent(MIDIRequestId i, int v1, int v2)
		{
			MIDIRequest p = new MIDIRequest();
			p.id = i;
			p.value1 = v1;
			p.value2 = v2;
			Monitor.Enter(midiqueue);
			midiqueue.Enqueue(p);
			Monitor.Exit(midiqueue);
			midithreadsignal.Set();
		}

		/// <summary>
		/// Same drain loop as the MIDI worker, but each native call is wrapped in try/catch so a
		/// failure to load or run the haptics library does not end the thread.
		/// </summary>
		private void HapticsSenderThread()
		{
			Boolean done = false;

			while (!done)
			{
				hapticsthreadsignal.WaitOne();
				while (true)
				{
					HapticsRequest p = null;
					Monitor.Enter(hapticsqueue);
					try
					{
						p = (HapticsRequest)hapticsqueue.Dequeue();
					}
					catch
					{
					}
					Monitor.Exit(hapticsqueue);
					if (p == null)
						break;

					if (p.id == HapticsRequestId.Vibrate)
					{
						try
						{
							HapticsPlay(hapticsid);
						}
						catch
						{
						}
					}
					if (p.id == HapticsRequestId.Open)
					{
						try
						{
							HapticsInitialize();
						}
						catch
						{
						}
					}

					if (p.id == HapticsRequestId.Exit)
					{
						try
						{
							HapticsFinalize();
						}
						catch
						{
						}
						done = true;
					}
				}
			}
		}

		private void RequestHapticsEvent(HapticsRequestId i, int v1, int v2)
		{
			HapticsRequest p = new HapticsRequest();
			p.id = i;
			p.value1 = v1;
			p.value2 = v2;
			Monitor.Enter(hapticsqueue);
			hapticsqueue.Enqueue(p);
			Monitor.Exit(hapticsqueue);
			hapticsthreadsignal.Set();
		}





		/// <summary>
		/// Must run before any touch method, since it creates keys and touched.
		/// </summary>
		public void InitKeyboard()
		{
			double white_h = 553;
			double black_h = 380-21;
			double white_w = 84;
			double black_w = 56;
			// Shifts the layout left by four white keys (-336), so the first four white keys lie
			// left of the canvas origin.
			double offsetx = 0 - white_w*4;

			KeyItem[] item = new KeyItem[]
			{
				new KeyItem(white_w*0,true),
				new KeyItem(white_w*0+46,false),
				new KeyItem(white_w*1,true),
				new KeyItem(white_w*1+64,false),
				new KeyItem(white_w*2,true),
				new KeyItem(white_w*3,true),
				new KeyItem(white_w*3+42,false),
				new KeyItem(white_w*4,true),
				new KeyItem(white_w*4+55,false),
				new KeyItem(white_w*5,true),
				new KeyItem(white_w*5+68,false),
				new KeyItem(white_w*6,true),
			};


			// Whites come before blacks in each octave so the black keys, added later to the
			// canvas, draw on top of the whites they overlap.
			int[] index = new int[] { 0,2,4,5,7,9,11,1,3,6,8,10 };

			keys = new ArrayList();
			touched = new ArrayList();

			for (int octove = 0; octove < 3; octove++)
			{
				for (int i = 0; i < 12; i++)
				{
					int keyindex = index[i];
					// Note numbers run 0..35 and are offset by base_octove only when sent.
					int notenumber = octove*12+keyindex;
					KeyboardButton kb = new KeyboardButton(this,notenumber,item[keyindex].iswhite);
					// Example: octave 1, keyindex 6 gives -336 + 294 + 588 = 546.
					double x = offsetx + item[keyindex].x + octove * white_w * 7;
					double w_;
					double h_;
					if (item[keyindex].iswhite == false)
					{
						w_ = black_w;
						h_ = black_h;

					}
					else
					{
						w_ = white_w;
						h_ = white_h;

					}
					Canvas.SetLeft(kb, x);
					Canvas.SetTop(kb, 0);

					kb.Width = w_;
					kb.Height = h_;
					canvas.Children.Add(kb);
					keys.Add(kb);
				}
			}
		}

		public void NoteON(int notenumber)
		{
			try
			{
				RequestMIDIEvent(MIDIRequestId.NoteON, this.base_octove * 12 + notenumber, velocity);
				RequestHapticsEvent(HapticsRequestId.Vibrate, 0, 0);
			}
			catch
			{
            }
		}
		public void NoteOFF(int notenumber)
		{
			RequestMIDIEvent(MIDIRequestId.NoteOFF, this.base_octove * 12 + notenumber, 0);
		}

		public void ProgramChange(int programnumber)
		{
			RequestMIDIEvent(MIDIRequestId.ProgramChange, programnumber, 0);
		}

		public void ControlChange(int control,int value)
		{
			RequestMIDIEvent(MIDIRequestId.ControlChange, control, value);
		}


		public void SetVelocity(int vel)
		{
			this.velocity = vel;
		}

		public void SetOctove(int oct)
		{
			this.base_octove = oct;

		}
		public void SetHapticsId(int id)
		{
			hapticsid = id;
		}

		/// <summary>
		/// p must be in screen coordinates, since each key's corners are converted with
		/// PointToScreen. A black hit returns at once because black keys overlap whites; otherwise
		/// the last white hit, or null when nothing matches.
		/// </summary>
		public KeyboardButton SearchButton(Point p)
		{
			KeyboardButton foundwhite = null;
			foreach (KeyboardButton keyb in keys)
			{
				Point p0 = new Point();
				p0.X = 0;
				p0.Y = 0;

				Point p1 = new Point();
				p1.X = keyb.Width;
				p1.Y = keyb.Height;

				Point topleft = keyb.PointToScreen(p0);	//	Top-Left Point on Screen
				Point bottomright = keyb.PointToScreen(p1);   // Bottom-Right point on Screen

				// Right and bottom edges are exclusive so two adjoining keys do not both match a
				// shared boundary point.
				if ((p.X >= topleft.X) && (p.Y >= topleft.Y) &&
					(p.X < bottomright.X) && (p.Y < bottomright.Y))
				{
					if (!keyb.IsWhite())
					{
						return keyb; // Black prior
					}
					else
					{
						foundwhite = keyb;
					}

				}
			}
			return foundwhite;
		}



		/// <summary>
		/// Records the touch only when a key is hit and returns whether one was.
		/// </summary>
		public Boolean TouchDown(int id, Point p)
		{
			Boolean processed = false;
			KeyboardButton e = SearchButton(p);
			if (e != null)
			{
				e.TouchEnter();
				TouchItem i;
				i.touchid = id;
				i.button = e;
				touched.Add(i);
				processed = true;
			}
			return processed;
		}

		public Boolean TouchUp(int id, Point p)
		{
			Boolean processed = false;
			foreach (TouchItem ti in touched)
			{
				if (ti.touchid == id)
				{
					ti.button.TouchLeave();
					// Removing inside foreach works only because the break leaves the loop before
					// the enumerator advances again.
					touched.Remove(ti);
					break;
				}
			}
			return processed;
		}

		/// <summary>
		/// A known touch still on its key is left alone. One that moved to another key or off the
		/// keys releases the old key and falls through to press whatever is under p. An unknown id
		/// is treated as a new touch.
		/// </summary>
		public Boolean TouchMove(int id, Point p)
		{
			Boolean processed = false;
			foreach (TouchItem ti in touched)
			{
				if (ti.touchid == id) // search existing touch position
				{
					KeyboardButton t = SearchButton(p);
					if (t != ti.button)
					{
						ti.button.TouchLeave();
						touched.Remove(ti);
						processed = true;
						break;
					}
					else
					{
						return true;
                    }
				}
			}
			// Search new touch position
			KeyboardButton e = SearchButton(p);
			if (e != null)
			{
				e.TouchEnter();
				TouchItem i;
				i.touchid = id;
				i.button = e;
				touched.Add(i);
				processed = true;
			}
			return processed;
		}

	}
}
