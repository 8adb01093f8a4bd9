/*
 * Hosts a touch-driven on-screen instrument keyboard in a WPF window and feeds it raw Win32 touch
 * input. The constructor builds eight instrument presets, overlays registry values on them and
 * applies preset 0, while the Loaded handler hooks the native window procedure. The static WndProc
 * sends display-change, touch and tablet-gesture messages to the last constructed window through a
 * static field. Touch points are decoded from native memory and passed to the keyboard as down, up
 * or move calls. Display changes are delayed by two seconds before the window is resized to the
 * main screen, and the instrument buttons act as an exclusive group that switches presets.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using System.Windows.Interop;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace BELRORIA
{
    /// <summary>
    /// PianoWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PianoWindow : Window
    {
        /// <summary>
        /// Sizes instdata and bounds every registry and preset loop; the eight instrument buttons
        /// use ids 0 to 7.
        /// </summary>
        const int MAX_INSTRUMENTS = 8;
		
        /// <summary>
        /// One preset as handed to the keyboard by SetInstrumentData; no range checks are made
        /// here, and registry values are stored as read.
        /// </summary>
        public struct InstrumentData
        {
            public int volume;
            public int velocity;
            public int programchange;
            public int octove;
        };

        // キーボード判定
        private Keyboard _keyboard;

		/// <summary>
		/// Bits of TOUCHINPUT.dwFlags from the Win32 API; OnTouch tests only DOWN, UP and MOVE, in
		/// that order, so a point with several bits set is handled as the first match.
		/// </summary>
		const int TOUCHEVENTF_MOVE		= 0x0001;
		const int TOUCHEVENTF_DOWN 		= 0x0002;
		const int TOUCHEVENTF_UP 		= 0x0004;
		const int TOUCHEVENTF_INRANGE	= 0x0008;
		const int TOUCHEVENTF_PRIMARY 	= 0x0010;
		const int TOUCHEVENTF_NOCOALESCE = 0x0020;
		const int TOUCHEVENTF_PEN 		= 0x0040;
		const int TOUCHEVENTF_PALM 		= 0x0080;

        /// <summary>
        /// Filled by GetMainScreenDetail; FitAtScreen reads its fields as origin plus width and
        /// height, not as right and bottom edges.
        /// </summary>
        public struct RECT {
			public int left;
			public int top;
			public int width;
			public int height;
		}
		/// <summary>
		/// Mirrors the Win32 TOUCHINPUT layout field for field, since OnTouch copies each element
		/// out of unmanaged memory with Marshal.PtrToStructure and uses Marshal.SizeOf as the
		/// stride.
		/// </summary>
		public struct TOUCHINPUT
		{
			public int x;
			public int y;
			public IntPtr hSource;
			public int dwID;
			public int dwFlags;
			public int dwMask;
			public int dwTime;
			public IntPtr dwExtraInfo;
			public int cxContact;
			public int cyContact;
		};

        [DllImport("user32.dll")]
        public static extern bool SetProp(IntPtr hWnd, string lpString, IntPtr hData);
        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int n);
        [DllImport("user32.dll")]
        public static extern int RegisterTouchWindow(IntPtr hWnd, int flags);
        [DllImport("RENVEDOR.dll")]
        public static extern int GetMainScreenDetail(ref RECT rect,ref int isPortrait);
        [DllImport("USER32.dll")]
        public static extern int GetTouchInputInfo(IntPtr hTouchInput, int cInputs, IntPtr pInputs, int cbSize); 
        [DllImport("USER32.dll")]
        public static extern int CloseTouchInputHandle(IntPtr hTouchInput);

        private InstrumentData[] instdata;
        /// <summary>
        /// Non-null only while a delayed refit after a display change is pending.
        /// </summary>
        private DispatcherTimer displaychange_timer;
        /// <summary>
        /// WndProc is static, so it reaches the window only through this field, set in the
        /// constructor; messages go to the most recently constructed window.
        /// </summary>
        private static PianoWindow piano;
        /// <summary>
        /// Sent as the pen-service window property at load time and returned for gesture-status
        /// queries; its default is set in the constructor and a registry value can replace it.
        /// </summary>
        private int StylusMask;

        private void PianoWindow_ContentRendered(object sender, EventArgs e)
        {
            // Runs once the first render has happened, after the constructor has already applied
            // preset 0.
            _keyboard.InitKeyboard();
        }

        
        public void OnExit()
        {
            _keyboard.OnExit();
        }


		public PianoWindow() {
			InitializeComponent();
		    piano = this;

            // Dragging the toolbar strip moves the borderless window via DragMove.
            stackPanelToolBar.MouseLeftButtonDown += toolBarBorder_MouseLeftButtonDown;

            _keyboard = new Keyboard();
            canvasBase.Children.Add(_keyboard);

            this.ContentRendered += PianoWindow_ContentRendered;

            //Hook Handle
            this.Loaded += delegate(object sender, RoutedEventArgs args) {

                // The handle exists only once the window is loaded, so the property, hook and
                // touch registration must wait for this event.
                WindowInteropHelper wnd_helper = new WindowInteropHelper(this);
                HwndSource source = HwndSource.FromHwnd(wnd_helper.Handle);
                // The value is read when Loaded fires, after the constructor has finished, so a
                // StylusMask from the registry is the one that takes effect.
                SetProp(source.Handle, "MicrosoftTabletPenServiceProperty", (IntPtr)(StylusMask));

                (PresentationSource.FromVisual(this) as HwndSource).AddHook(WndProc);
                // Registering for touch makes Windows deliver WM_TOUCH to the hook; flag 2 is
                // TWF_WANTPALM in the Win32 API.
                RegisterTouchWindow(wnd_helper.Handle, 2);
            };
            buttonPiano.IsChecked = true;

            string registrypath = @"Software\SOLVIMEX\Libretto Software\BELRORIA";
            
            instdata = new InstrumentData[MAX_INSTRUMENTS];

                // Set before the registry pass so a StylusMask registry value can override it.
                StylusMask = 0x01010019;
                instdata[0].volume = 127;
                instdata[0].velocity = 110;
                instdata[0].programchange = 0;
                instdata[0].octove = 4;
                instdata[1].volume = 127;
                instdata[1].velocity = 110;
                instdata[1].programchange = 24;
                instdata[1].octove = 4;
                instdata[2].volume = 127;
                instdata[2].velocity = 110;
                instdata[2].programchange = 16;
                instdata[2].octove = 4;
                instdata[3].volume = 127;
                instdata[3].velocity = 110;
                instdata[3].programchange = 48;
                instdata[3].octove = 4;
                instdata[4].volume = 127;
                instdata[4].velocity = 110;
                instdata[4].programchange = 73;
                instdata[4].octove = 4;
                instdata[5].volume = 127;
                instdata[5].velocity = 110;
                instdata[5].programchange = 80;
                instdata[5].octove = 4;
                instdata[6].volume = 127;
                instdata[6].velocity = 110;
                instdata[6].programchange = 56;
                instdata[6].octove = 4;
                instdata[7].volume = 127;
                instdata[7].velocity = 110;
                instdata[7].programchange = 64;
                instdata[7].octove = 4;

            // Default haptics id, replaced below if the registry holds HapticsId.
            _keyboard.SetHapticsId(0);

            // Pass 0 reads HKEY_LOCAL_MACHINE and pass 1 HKEY_CURRENT_USER, so user values
            // override machine values. Within a pass, the global Volume, Octove and Velocity are
            // applied to all eight presets first, and per-instrument values then override them.
            // Example: HKLM Volume=100 and HKCU Instrument2Volume=90 give volume 100 to every
            // preset except index 2, which gets 90.
            for(int k=0;k<2;k++) {
                RegistryKey r=null;
                if(k==0) {
                    r = Registry.LocalMachine.OpenSubKey(registrypath);
                }
                else if(k==1) {
                    r = Registry.CurrentUser.OpenSubKey(registrypath);
                }

                // A missing key leaves r null, and a missing or non-DWORD value makes the cast
                // fail; each try swallows that, so the earlier value stays.
                try {
                    int vol = (int)r.GetValue("Volume");
                    for (int i = 0; i < MAX_INSTRUMENTS; i++) {
                        instdata[i].volume = vol;
                    }
                } catch {}
                try {
                    int oct = (int)r.GetValue("Octove");
                    for (int i = 0; i < MAX_INSTRUMENTS; i++) {
                    instdata[i].octove = oct;
                    }
                } catch { }
                try {
                    int vel = (int)r.GetValue("Velocity");
                    for (int i = 0; i < MAX_INSTRUMENTS; i++) {
                        instdata[i].velocity = vel;
                    }
                } catch { }
                try {
                    int hapid = (int)r.GetValue("HapticsId");
                    _keyboard.SetHapticsId(hapid);
                } catch { }

                try {
                    int stylusmask = (int)r.GetValue("StylusMask");
                    StylusMask = stylusmask;
                } catch { }
                // The per-instrument names are built from the index, e.g. i=3 reads
                // Instrument3Volume, Instrument3Octove, Instrument3Velocity and
                // Instrument3ProgramChange.
                if (r != null) {
                    for (int i = 0; i < MAX_INSTRUMENTS; i++) {
                        try {
                            instdata[i].volume = (int)r.GetValue(string.Format("Instrument{0}Volume", i));
                        } catch { }
                        try {
                            instdata[i].octove = (int)r.GetValue(string.Format("Instrument{0}Octove", i));
                        } catch { }
                        try {
                            instdata[i].velocity = (int)r.GetValue(string.Format("Instrument{0}Velocity", i));
                        } catch { }
                        try {
                            instdata[i].programchange = (int)r.GetValue(string.Format("Instrument{0}ProgramChange", i));
                        } catch { }

                    }
                }
            }
            // Matches buttonPiano being checked above, so the UI and keyboard start in the same
            // state.
            SetInstrumentData(0);

        }
		
        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam,
        IntPtr lParam, ref bool handled)
        {
            // Only the gesture-status query returns a value of its own; every other branch returns
            // zero and signals handling through the handled flag.
            if(msg == 126) { //WM_DISPLAYCHANGE = 126
                piano.OnDisplayChanged();
                handled = true;
            }
		    else if(msg == 576) {//WM_TOUCH = 0x0240
                // The low word of wParam for WM_TOUCH is the number of touch points packed behind
                // the lParam handle.
                int count = (int)wParam & 0xffff;
                // Returning false from OnTouch leaves the message unhandled, so WPF passes it on
                // for default processing.
                handled = piano.OnTouch(count, lParam);
            }
            else if(msg == 716) {//WM_TABLET_QUERYSYSTEMGESTURESTATUS = 0x02CC
                handled = true;
                // The mask is the reply to the system's gesture-status query.
                return piano.OnTabletQuerySystemGestureStatus();
            }
            else if(msg == 1) {//WM_CREATE
                RegisterTouchWindow(hwnd, 2);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Restarts a two-second timer on each call, so a burst of display-change messages ends in
        /// a single FitAtScreen once they stop.
        /// </summary>
        public void OnDisplayChanged()
        {
            if (displaychange_timer != null) {
                displaychange_timer.Stop();
            }
            displaychange_timer = new DispatcherTimer();
            displaychange_timer.Tick += new EventHandler(DisplayChange_delayed);
            displaychange_timer.Interval = new TimeSpan(0, 0, 2);
            displaychange_timer.Start();
        }
        private void DisplayChange_delayed(Object o, EventArgs e)
        {
            // Stopping and clearing the timer makes this a one-shot tick and lets OnDisplayChanged
            // know nothing is pending.
            displaychange_timer.Stop();
            displaychange_timer = null;
            FitAtScreen();
        } 
        public IntPtr OnTabletQuerySystemGestureStatus()
        {
            return (IntPtr)StylusMask;
        }

        public bool OnTouch(int counts, IntPtr lParam)
		{
            TOUCHINPUT[] targets = new TOUCHINPUT[counts];
            // Unmanaged buffer of counts records; if GetTouchInputInfo fails it is freed and false
            // is returned, so the caller does not mark the message handled.
            IntPtr pTargets = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TOUCHINPUT)) * counts);

            if (GetTouchInputInfo(lParam, counts, pTargets, Marshal.SizeOf(typeof(TOUCHINPUT))) == 0) {
                Marshal.FreeHGlobal(pTargets);
                return false;
            }

            for (int i = 0; i < counts; i++) {
                targets[i] = (TOUCHINPUT)Marshal.PtrToStructure(
                    (IntPtr)(pTargets.ToInt64() + Marshal.SizeOf(typeof(TOUCHINPUT)) * i),
                    typeof(TOUCHINPUT));
            }
            Marshal.FreeHGlobal(pTargets);
			
            for (int i = 0; i < counts; i++) {
                TOUCHINPUT input = targets[i];

                Point position = new Point();
                // TOUCHINPUT coordinates are in hundredths of a physical screen pixel; integer
                // division truncates, e.g. x=51299 gives 512. These are screen positions, not
                // window-relative ones.
                position.X = input.x / 100;
                position.Y = input.y / 100;
                if ((input.dwFlags & TOUCHEVENTF_DOWN) != 0)
                {
                    _keyboard.TouchDown(input.dwID, position);
                }
                else if ((input.dwFlags & TOUCHEVENTF_UP) != 0)
                {
                    _keyboard.TouchUp(input.dwID, position);
                }
                else if ((input.dwFlags & TOUCHEVENTF_MOVE) != 0)
                {
                    _keyboard.TouchMove(input.dwID, position);
                }
            }

            // Closed only after every point has been sent to the keyboard, on the success path.
            CloseTouchInputHandle(lParam);
			return true;
		}

        public void FitAtScreen()
        {
        
        RECT rect = new RECT();
        int isPortrait=0;
        int ret;
        int left, top, width, height;
            try {
                // A return of 1 is the only success case; any other return, or an exception such
                // as a failed load of the native library, falls back to a 1024x600 rectangle at
                // 0,0.
                ret = GetMainScreenDetail(ref rect, ref isPortrait);
                if (ret == 1) {
                    if (isPortrait == 0) {
                        left = rect.left;
                        top = rect.top;
                        height = rect.height;
                        width = rect.width;
                    }
                    else {
                        // In portrait the window keeps the full screen width at a 1024:600 aspect
                        // and is docked to the bottom edge. Example: an 800x1280 screen gives
                        // 800*600/1024 = 468 (truncated), top = 1280-468 = 812.
                        int portrait_height = rect.width * 600 / 1024;
                        left = rect.left;
                        top = rect.height - portrait_height;
                        height = portrait_height;
                        width = rect.width;
                    }
                }
                else {
                    left = 0;
                    top = 0;
                    width = 1024;
                    height = 600;
                }
            } catch {
                left = 0;
                top = 0;
                width = 1024;
                height = 600;
            }
            PresentationSource source = PresentationSource.FromVisual(this);
            // Device DPI per axis, e.g. M11 = 1.5 gives 144.
            double scaleX = 96 * source.CompositionTarget.TransformToDevice.M11;
            double scaleY = 96 * source.CompositionTarget.TransformToDevice.M22;
            // Turns physical pixels into WPF device-independent units, e.g. width 1024 at 144 DPI
            // becomes 1024*96/144 = 682.67.
            Left = left * 96 / scaleX;       
            Top = top * 96 / scaleY;       
            Width = width * 96 / scaleX;       
            Height = height * 96 / scaleY;       
        }

        private Point PointToTargetElement(UIElement element, Point pointOnWindow)
        {
            return element.TransformToDescendant(this).Transform(pointOnWindow);
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void toolBarBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void PianoWindow_StylusDown(object sender, StylusDownEventArgs e)
        {
        }

        private void PianoWindow_StylusUp(object sender, StylusEventArgs e)
        {

        }

        private void PianoWindow_StylusMove(object sender, StylusEventArgs e)
        {
        }

        private void PianoWindow_StylusLeave(object sender, StylusEventArgs e)
        {
        }

        /// <summary>
        /// Unchecks all eight toggle buttons so each click handler can then check only its own,
        /// which keeps the group exclusive.
        /// </summary>
        void ClearButtonState()
        {

            buttonPiano.IsChecked = false;
            buttonGuitar.IsChecked = false;
            buttonOrgan.IsChecked = false;
            buttonStrings.IsChecked = false;
            buttonFlute.IsChecked = false;
            buttonSynth.IsChecked = false;
            buttonTrumpet.IsChecked = false;
            buttonSax.IsChecked = false;
        }
        void SetInstrumentData(int id)
        {
            _keyboard.ProgramChange(instdata[id].programchange);
            // Controller 7 is channel volume in the MIDI standard.
            _keyboard.ControlChange(7, instdata[id].volume);
            _keyboard.SetVelocity(instdata[id].velocity);
            _keyboard.SetOctove(instdata[id].octove);
        }

        private void buttonPiano_Click(object sender, RoutedEventArgs e)
        {
            ClearButtonState();
            buttonPiano.IsChecked = true;
            SetInstrumentData(0);
        }

        private void buttonGuitar_Click(object sender, RoutedEventArgs e)
        {
            ClearButtonState();
            buttonGuitar.IsChecked = true;
            SetInstrumentData(1);
        }

        private void buttonOrgan_Click(object sender, RoutedEventArgs e)
        {
            ClearButtonState();
            buttonOrgan.IsChecked = true;
            SetInstrumentData(2);
        }

        private void buttonStrings_Click(object sender, RoutedEventArgs e)
        {
            ClearButtonState();
            buttonStrings.IsChecked = true;
            SetInstrumentData(3);
        }

        private void buttonFlute_Click(object sender, RoutedEventArgs e)
        {
            ClearButtonState();
            buttonFlute.IsChecked = true;
            SetInstrumentData(4);
        }

        private void buttonSynth_Click(object sender, RoutedEventArgs e)
        {
            ClearButtonState();
            buttonSynth.IsChecked = true;
            SetInstrumentData(5);
        }

        private void buttonTrumpet_Click(object sender, RoutedEventArgs e)
        {
            ClearButtonState();
            buttonTrumpet.IsChecked = true;
            SetInstrumentData(6);
        }

        private void buttonSax_Click(object sender, RoutedEventArgs e)
        {
            ClearButtonState();
            buttonSax.IsChecked = true;
            SetInstrumentData(7);
        }
	}

	public partial class WK_G_Pushed : System.Windows.Controls.UserControl
	{
		
		/// <summary>
		/// Like the other WK_ controls in this file, it only loads its markup-defined content
		/// through InitializeComponent and holds no code of its own.
		/// </summary>
		public WK_G_Pushed()
		{
			this.InitializeComponent();
		}
	}
	
	public partial class WK_B_Normal : System.Windows.Controls.UserControl
	{
		
		public WK_B_Normal()
		{
			this.InitializeComponent();
		}
	}
	
	public partial class WK_AP_Normal : System.Windows.Controls.UserControl
	{
		
		public WK_AP_Normal()
		{
			this.InitializeComponent();
		}
	}
	
	public partial class WK_GP_Normal : System.Windows.Controls.UserControl
	{
		
		public WK_GP_Normal()
		{
			this.InitializeComponent();
		}
	}
	
	public partial class WK_DP_Normal : System.Windows.Controls.UserControl
	{
		
		public WK_DP_Normal()
		{
			this.InitializeComponent();
		}
	}
	
	public partial class WK_C_Pushed : System.Windows.Controls.UserControl
	{
		
		public WK_C_Pushed()
		{
			this.InitializeComponent();
		}
	}
	
	public partial class WK_G_Normal : System.Windows.Controls.UserControl
	{
		
		public WK_G_Normal()
		{
			this.InitializeComponent();
		}
	}
	
	public partial class WK_FP_Pushed : System.Windows.Controls.UserControl
	{
		
		public WK_FP_Pushed()
		{
			this.InitializeComponent();
		}
	}
	
	public partial class WK_CP_Pushed : System.Windows.Controls.UserControl
	{
		
		public WK_CP_Pushed()
		{
			this.InitializeComponent();
		}
	}
	
	public partial class WK_C_Normal : System.Windows.Controls.UserControl
	{
		
		public WK_C_Normal()
		{
			this.InitializeComponent();
		}
	}
	
	public partial class WK_D_Pushed : System.Windows.Controls.UserControl
	{
		
		public WK_D_Pushed()
		{
			this.InitializeComponent();
		}
	}
}
