using System.Windows;
using System.Windows.Automation;

namespace DalvoNo.Core.UI.Input
{
    public partial class SpMaskedTextBox
    {
        /// <summary>Helper text, shown when <see cref="ShowHelperText"/> is set and there
        /// is no error. Null/empty hides the helper row.</summary>
        public static readonly DependencyProperty HelperTextProperty =
            DependencyProperty.Register(nameof(HelperText), typeof(string), typeof(SpMaskedTextBox),
                new PropertyMetadata(string.Empty, (d, _) => ((SpMaskedTextBox)d).UpdateStateProperties()));

        /// <summary>
        /// Off by default; the helper row appears only when this is set and HelperText is
        /// non-empty.
        /// </summary>
        public static readonly DependencyProperty ShowHelperTextProperty =
            DependencyProperty.Register(nameof(ShowHelperText), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false, (d, _) => ((SpMaskedTextBox)d).UpdateStateProperties()));

        /// <summary>
        /// Plain visibility slot for the template; no state logic reads it.
        /// </summary>
        public static readonly DependencyProperty HelperTextVisibilityProperty =
            DependencyProperty.Register(nameof(HelperTextVisibility), typeof(Visibility), typeof(SpMaskedTextBox),
                new PropertyMetadata(Visibility.Visible));

        /// <summary>Optional floating caption; empty hides it.</summary>
        public static readonly DependencyProperty FloatingLabelProperty =
            DependencyProperty.Register(nameof(FloatingLabel), typeof(string), typeof(SpMaskedTextBox),
                new PropertyMetadata(string.Empty, (d, _) => ((SpMaskedTextBox)d).OnFloatingLabelChanged()));

        /// <summary>
        /// Outlined by default.
        /// </summary>
        public static readonly DependencyProperty ContainerTypeProperty =
            DependencyProperty.Register(nameof(ContainerType), typeof(InputContainerType), typeof(SpMaskedTextBox),
                new PropertyMetadata(InputContainerType.Outlined));

        /// <summary>Keeps the floating label elevated while unfocused + empty (Material
        /// keeps the outline notch in that state). Default false for backward compat.</summary>
        public static readonly DependencyProperty IsHintAlwaysFloatedProperty =
            DependencyProperty.Register(nameof(IsHintAlwaysFloated), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false, (d, _) => ((SpMaskedTextBox)d).UpdateStateProperties()));

        /// <summary>
        /// Off by default.
        /// </summary>
        public static readonly DependencyProperty ShowCharacterCountProperty =
            DependencyProperty.Register(nameof(ShowCharacterCount), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false, (d, _) => ((SpMaskedTextBox)d).UpdateStateProperties()));

        /// <summary>Maximum counted characters shown as "n/max". 0 falls back to the
        /// mask's editable cell count.</summary>
        public static readonly DependencyProperty CounterMaxLengthProperty =
            DependencyProperty.Register(nameof(CounterMaxLength), typeof(int), typeof(SpMaskedTextBox),
                new PropertyMetadata(0, (d, _) => ((SpMaskedTextBox)d).UpdateStateProperties()));

        /// <summary>Whether the assistive rows hold a fixed slot. Default false.</summary>
        public static readonly DependencyProperty ReserveAssistiveSpaceProperty =
            DependencyProperty.Register(nameof(ReserveAssistiveSpace), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false));
    }
}
