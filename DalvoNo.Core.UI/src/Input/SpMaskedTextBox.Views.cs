using System.Windows;

namespace DalvoNo.Core.UI.Input
{
    public partial class SpMaskedTextBox
    {
        /// <summary>Static header, rendered above the control. Also the first source of
        /// the automation name.</summary>
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(object), typeof(SpMaskedTextBox),
                new PropertyMetadata(null, (d, _) => ((SpMaskedTextBox)d).OnHeaderChanged()));

        /// <summary>
        /// Applied by the template to the header.
        /// </summary>
        public static readonly DependencyProperty HeaderTemplateProperty =
            DependencyProperty.Register(nameof(HeaderTemplate), typeof(DataTemplate), typeof(SpMaskedTextBox),
                new PropertyMetadata(null));
    }
}
