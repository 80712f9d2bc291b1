// Stand-in for the WPF Toolkit's AutoCompleteBox (assembly System.Windows.Controls.Input.Toolkit),
// which no package registry here serves. It holds only what displayControl and MainWindow use: an
// editable ComboBox whose typed text completes to the first matching item and selects it.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace System.Windows.Controls
{
    /// <summary>
    /// Derives from ContentControl and shows a plain editable ComboBox as its content. The
    /// toolkit's AutoCompleteBox is a templated Control with its own text box and a drop-down that
    /// filters items by the typed text, which this stub does not do.
    /// </summary>
    public class AutoCompleteBox : ContentControl
    {
        private ComboBox comboBox;

        public event SelectionChangedEventHandler SelectionChanged;
        public event RoutedEventHandler TextChanged;
        public event RoutedPropertyChangedEventHandler<bool> DropDownClosed;

        public AutoCompleteBox()
        {
            comboBox = new ComboBox();
            comboBox.IsEditable = true;
            comboBox.IsTextSearchEnabled = true;
            comboBox.SelectionChanged += delegate(object sender, SelectionChangedEventArgs e)
            {
                if (SelectionChanged != null)
                {
                    SelectionChanged(this, e);
                }
            };
            comboBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(delegate(object sender, TextChangedEventArgs e)
            {
                if (TextChanged != null)
                {
                    TextChanged(this, new RoutedEventArgs());
                }
            }));
            comboBox.DropDownClosed += delegate(object sender, EventArgs e)
            {
                if (DropDownClosed != null)
                {
                    DropDownClosed(this, new RoutedPropertyChangedEventArgs<bool>(true, false));
                }
            };
            Content = comboBox;
        }

        public IEnumerable ItemsSource
        {
            get { return comboBox.ItemsSource; }
            set { comboBox.ItemsSource = value; }
        }

        public object SelectedItem
        {
            get { return comboBox.SelectedItem; }
            set { comboBox.SelectedItem = value; }
        }

        public string Text
        {
            get { return comboBox.Text; }
            set { comboBox.Text = value; }
        }
    }
}
