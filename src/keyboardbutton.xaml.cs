/*
 * Implements one piano key that switches between a pushed and a normal visual and reports presses
 * to its parent Keyboard. Touch input arrives through TouchEnter and TouchLeave called by the
 * parent; mouse input is handled here directly. Both paths go through NoteON and NoteOFF, whose
 * _isnoteon guard sends at most one request per press or release.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace BELRORIA {
	/// <summary>
	/// KeyboardButton.xaml の相互作用ロジック
	/// </summary>

	public partial class KeyboardButton : System.Windows.Controls.UserControl {
		
		
		/// <summary>
		/// Both visuals sit in the grid at once; only their visibility is switched.
		/// </summary>
		System.Windows.Controls.UserControl usercontrol_pushed;
		System.Windows.Controls.UserControl usercontrol_normal;
		
		Keyboard _parent;
		int _notenumber;
		Boolean _isWhiteKey;
		/// <summary>
		/// True while the key is held; starts false.
		/// </summary>
		Boolean _isnoteon;

		public KeyboardButton(Keyboard parent, int notenumber, Boolean isWhiteKey ) {
			this.InitializeComponent();
			this._notenumber = notenumber;
			this._isWhiteKey = isWhiteKey;
			this._parent = parent;

			// Picks the visual pair from the position within the octave, 0..11; for example note
			// 13 gives idx 1.
			int idx = notenumber % 12;
			if (idx == 0)
            {
				usercontrol_pushed = new WK_C_Pushed();
				usercontrol_normal = new WK_C_Normal();

			}
			else if (idx == 1)
			{
				usercontrol_pushed = new WK_CP_Pushed();
				usercontrol_normal = new WK_CP_Normal();

			}
			else if (idx == 2)
			{
				usercontrol_pushed = new WK_D_Pushed();
				usercontrol_normal = new WK_D_Normal();

			}
			else if (idx == 3)
			{
				usercontrol_pushed = new WK_DP_Pushed();
				usercontrol_normal = new WK_DP_Normal();

			}
			else if (idx == 4)
			{
				usercontrol_pushed = new WK_E_Pushed();
				usercontrol_normal = new WK_E_Normal();

			}
			else if (idx == 5)
			{
				usercontrol_pushed = new WK_F_Pushed();
				usercontrol_normal = new WK_F_Normal();

			}
			else if (idx == 6)
			{
				usercontrol_pushed = new WK_FP_Pushed();
				usercontrol_normal = new WK_FP_Normal();

			}
			else if (idx == 7)
			{
				usercontrol_pushed = new WK_G_Pushed();
				usercontrol_normal = new WK_G_Normal();

			}
			else if (idx == 8)
			{
				usercontrol_pushed = new WK_GP_Pushed();
				usercontrol_normal = new WK_GP_Normal();

			}
			else if (idx == 9)
			{
				usercontrol_pushed = new WK_A_Pushed();
				usercontrol_normal = new WK_A_Normal();

			}
			else if (idx == 10)
			{
				usercontrol_pushed = new WK_AP_Pushed();
				usercontrol_normal = new WK_AP_Normal();

			}
			else if (idx == 11)
			{
				usercontrol_pushed = new WK_B_Pushed();
				usercontrol_normal = new WK_B_Normal();

			}

			this.grid.Children.Add(usercontrol_pushed);
			this.grid.Children.Add(usercontrol_normal);
			
			// Sets the released look; since _isnoteon starts false, no MIDI request is sent. It
			// must follow creation of the visuals, which it dereferences.
			NoteOFF();

		}

		public Boolean IsWhite()
        {
			return _isWhiteKey;
        }

		public int GetNoteNumber()
        {
			return this._notenumber;
        }

		private void NoteON()
		{
			// Skips the parent call when already held, so a repeated press sends nothing.
			if (_isnoteon == false)
            {
				this._parent.NoteON(this._notenumber);
			}
			_isnoteon = true;
			this.usercontrol_pushed.Visibility = System.Windows.Visibility.Visible;
			this.usercontrol_normal.Visibility = System.Windows.Visibility.Hidden;
		}

		private void NoteOFF()
		{
			if (_isnoteon == true)
			{
				this._parent.NoteOFF(this._notenumber);
			}
			_isnoteon = false;
			this.usercontrol_pushed.Visibility = System.Windows.Visibility.Hidden;
			this.usercontrol_normal.Visibility = System.Windows.Visibility.Visible;
		}

		public void TouchEnter()
		{
			NoteON();
		}

		public void TouchLeave()
		{
			NoteOFF();
		}


		private void KeyboardButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			// Mouse events promoted from stylus or touch input carry a StylusDevice; they are
			// ignored so one touch does not also act as a mouse press.
			if (e.StylusDevice != null)
				return;

			// Entering with the button held lets a drag sweep across keys.
			if (( e.LeftButton == MouseButtonState.Pressed) && (this._isnoteon == false))
				NoteON();

		}

		private void KeyboardButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (e.StylusDevice != null)
				return;

			if (this._isnoteon)
				NoteOFF();

		}

		private void KeyboardButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (e.StylusDevice != null)
				return;

			if (this._isnoteon == false)
				NoteON();

		}

		private void KeyboardButton_MouseLeftButtonUp(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (e.StylusDevice != null)
				return;

			if (this._isnoteon)
				NoteOFF();

		}


	}
}
