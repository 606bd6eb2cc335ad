namespace DalvoNo.Core.UI.Input
{
    // Mode de saisie : masque ou numerique.
    public enum SpInputMode
    {
        /// <summary>
        /// Input constrained by a character pattern such as those in Masks.
        /// </summary>
        Mask,

        /// <summary>
        /// Free numeric input without a pattern.
        /// </summary>
        Numeric,
    }
}
