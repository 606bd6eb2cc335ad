/*
 * Registers the numeric-mode and error-display dependency properties. Each change callback
 * forwards into the control's logic: the mode switch to OnInputModeChanged, DecimalDigits and
 * UseGroupSeparator to reformatting, MinValue and MaxValue to clamping, and the clear-button and
 * error properties to UpdateStateProperties.
 */
using System.Windows;

namespace DalvoNo.Core.UI.Input
{
    public partial class SpMaskedTextBox
    {
        // ===== numeric (decimal) mode =====

        public static readonly DependencyProperty InputModeProperty =
            DependencyProperty.Register(nameof(InputMode), typeof(SpInputMode), typeof(SpMaskedTextBox),
                new PropertyMetadata(SpInputMode.Mask,
                    (d, _) => ((SpMaskedTextBox)d).OnInputModeChanged()));

        /// <summary>
        /// Two-way by default. Null means there is no number, and OnNumberValueChanged ignores
        /// changes outside numeric mode.
        /// </summary>
        public static readonly DependencyProperty NumberValueProperty =
            DependencyProperty.Register(nameof(NumberValue), typeof(decimal?), typeof(SpMaskedTextBox),
                new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnNumberValueChanged));

        /// <summary>
        /// Sets both the displayed fraction digits and the digits allowed while typing. 0 or less
        /// disallows any separator, and a negative value formats as 0.
        /// </summary>
        public static readonly DependencyProperty DecimalDigitsProperty =
            DependencyProperty.Register(nameof(DecimalDigits), typeof(int), typeof(SpMaskedTextBox),
                new PropertyMetadata(2,
                    (d, _) => ((SpMaskedTextBox)d).OnNumberFormatChanged()));

        /// <summary>
        /// Null means no lower bound. A change clamps an existing value immediately and also makes
        /// empty text commit a clamped value.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register(nameof(MinValue), typeof(decimal?), typeof(SpMaskedTextBox),
                new PropertyMetadata(null,
                    (d, _) => ((SpMaskedTextBox)d).OnNumberConstraintsChanged()));

        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register(nameof(MaxValue), typeof(decimal?), typeof(SpMaskedTextBox),
                new PropertyMetadata(null,
                    (d, _) => ((SpMaskedTextBox)d).OnNumberConstraintsChanged()));

        public static readonly DependencyProperty UseGroupSeparatorProperty =
            DependencyProperty.Register(nameof(UseGroupSeparator), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(true,
                    (d, _) => ((SpMaskedTextBox)d).OnNumberFormatChanged()));

        /// <summary>
        /// Read only by IsPartialNumber while typing; there is no callback, so turning it off
        /// leaves an existing negative value in place.
        /// </summary>
        public static readonly DependencyProperty AllowNegativeProperty =
            DependencyProperty.Register(nameof(AllowNegative), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(true));

        public static readonly DependencyProperty ShowClearButtonProperty =
            DependencyProperty.Register(nameof(ShowClearButton), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(false,
                    (d, _) => ((SpMaskedTextBox)d).UpdateStateProperties()));

        /// <summary>
        /// Two-way, so a host binding sees the state written by SyncValidationState.
        /// </summary>
        public static readonly DependencyProperty HasErrorProperty =
            DependencyProperty.Register(nameof(HasError), typeof(bool), typeof(SpMaskedTextBox),
                new FrameworkPropertyMetadata(false,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, _) => ((SpMaskedTextBox)d).UpdateStateProperties()));

        public static readonly DependencyProperty ErrorMessageProperty =
            DependencyProperty.Register(nameof(ErrorMessage), typeof(string), typeof(SpMaskedTextBox),
                new PropertyMetadata(string.Empty,
                    (d, _) => ((SpMaskedTextBox)d).UpdateStateProperties()));

        /// <summary>
        /// Turning the sync back on syncs at once from the current Validation state.
        /// </summary>
        public static readonly DependencyProperty SyncErrorFromValidationProperty =
            DependencyProperty.Register(nameof(SyncErrorFromValidation), typeof(bool), typeof(SpMaskedTextBox),
                new PropertyMetadata(true,
                    (d, _) => ((SpMaskedTextBox)d).SyncValidationState()));
    }
}
