// Stand-in for the DevExpress WPF editors: TextEdit and ComboBoxEdit on top of the WPF TextBox
// and ComboBox. Only the members the plug-in uses.
using System.Windows;
using System.Windows.Controls;

namespace DevExpress.Xpf.Editors
{
    public class TextEdit : TextBox
    {
        public static readonly DependencyProperty EditValueProperty = DependencyProperty.Register(
            nameof(EditValue), typeof(object), typeof(TextEdit),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnEditValueChanged));

        public object EditValue
        {
            get => GetValue(EditValueProperty);
            set => SetValue(EditValueProperty, value);
        }

        private static void OnEditValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var edit = (TextEdit)d;
            string text = e.NewValue?.ToString() ?? "";
            if (edit.Text != text) edit.Text = text;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            // SetCurrentValue keeps a binding on EditValue in place.
            SetCurrentValue(EditValueProperty, Text);
        }
    }

    public class ComboBoxEdit : ComboBox
    {
        public string DisplayMember
        {
            get => DisplayMemberPath;
            set => DisplayMemberPath = value;
        }

        public bool IsTextEditable
        {
            get => IsEditable;
            set => IsEditable = value;
        }

        public event RoutedEventHandler SelectedIndexChanged;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SelectedIndexChanged?.Invoke(this, new RoutedEventArgs());
        }
    }
}
