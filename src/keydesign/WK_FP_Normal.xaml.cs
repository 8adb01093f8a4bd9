/*
 * Has no logic of its own; the constructor only builds the control from its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace BELRORIA {
    /// <summary>
    /// WK_FP_Normal.xaml の相互作用ロジック
    /// </summary>
    public partial class WK_FP_Normal : System.Windows.Controls.UserControl {
        public WK_FP_Normal() {
            this.InitializeComponent();
        }
    }
}
