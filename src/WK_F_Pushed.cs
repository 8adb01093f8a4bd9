/*
 * Builds a user control whose visual content comes from one relative XAML resource, loaded by the
 * constructor through InitializeComponent and Application.LoadComponent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace BELRORIA
{
    public class WK_F_Pushed : UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Set by InitializeComponent or by Connect; once true, later InitializeComponent calls
        /// return without loading the resource again.
        /// </summary>
        private bool _contentLoaded;

        public WK_F_Pushed()
        {
            InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Uri resourceLocater = new Uri("/BELRORIA;component/keydesign/wk_f_pushed.xaml", System.UriKind.Relative);
            Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            _contentLoaded = true;
        }
    }
}
