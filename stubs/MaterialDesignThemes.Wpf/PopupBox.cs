// Stand-in for MaterialDesignThemes.Wpf.PopupBox (package not served here), written from what
// FBStyleNew.FBPopupBox and the program's XAML use: a toggle that opens a popup of content.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Shows ToggleContent, a menu mark (vertical ellipsis) when none is given; clicking it opens
    /// PopupContent in a popup. The popup content is a logical child of the box, so it keeps the
    /// box's DataContext and its way up leads to the box. The template (of a derived control)
    /// holds a ToggleButton bound to IsPopupOpen and a Popup presenting PopupContent.
    /// </summary>
    [ContentProperty("PopupContent")]
    public class PopupBox : Control
    {
        public static readonly DependencyProperty ToggleContentProperty = DependencyProperty.Register("ToggleContent", typeof(object), typeof(PopupBox),
            new PropertyMetadata("\u22EE"));
        public static readonly DependencyProperty PopupContentProperty = DependencyProperty.Register("PopupContent", typeof(object), typeof(PopupBox),
            new PropertyMetadata(null, (d, e) => ((PopupBox)d).OnPopupContentChanged(e.OldValue, e.NewValue)));
        public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register("IsPopupOpen", typeof(bool), typeof(PopupBox),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((PopupBox)d).OnIsPopupOpenChanged((bool)e.NewValue)));
        public static readonly RoutedEvent OpenedEvent = EventManager.RegisterRoutedEvent("Opened", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PopupBox));
        public static readonly RoutedEvent ClosedEvent = EventManager.RegisterRoutedEvent("Closed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PopupBox));

        public object ToggleContent
        {
            get { return GetValue(ToggleContentProperty); }
            set { SetValue(ToggleContentProperty, value); }
        }

        public object PopupContent
        {
            get { return GetValue(PopupContentProperty); }
            set { SetValue(PopupContentProperty, value); }
        }

        public bool IsPopupOpen
        {
            get { return (bool)GetValue(IsPopupOpenProperty); }
            set { SetValue(IsPopupOpenProperty, value); }
        }

        public event RoutedEventHandler Opened
        {
            add { AddHandler(OpenedEvent, value); }
            remove { RemoveHandler(OpenedEvent, value); }
        }

        public event RoutedEventHandler Closed
        {
            add { AddHandler(ClosedEvent, value); }
            remove { RemoveHandler(ClosedEvent, value); }
        }

        protected override IEnumerator LogicalChildren
        {
            get { return PopupContent != null ? new object[] { PopupContent }.GetEnumerator() : base.LogicalChildren; }
        }

        void OnPopupContentChanged(object oldContent, object newContent)
        {
            RemoveLogicalChild(oldContent);
            AddLogicalChild(newContent);
        }

        void OnIsPopupOpenChanged(bool isOpen)
        {
            RaiseEvent(new RoutedEventArgs(isOpen ? OpenedEvent : ClosedEvent, this));
        }
    }
}
