using System.Windows;
using MaterialDesignThemes.Wpf;

namespace FBStyleNew
{
    /// <summary>
    /// The product's popup box: a PopupBox with the look of Themes/Generic.xaml.
    /// </summary>
    public class FBPopupBox : PopupBox
    {
        static FBPopupBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FBPopupBox), new FrameworkPropertyMetadata(typeof(FBPopupBox)));
        }
    }
}
