namespace DalvoNo.Core.UI.Input
{
    // Format de serialisation de la valeur masquee : avec ou sans prompt et litteraux.
    public enum MaskValueFormat
    {
        /// <summary>
        /// Only the characters typed by the user, with no separators or placeholders.
        /// </summary>
        ExcludePromptAndLiterals,

        IncludeLiterals,

        IncludePrompt,

        /// <summary>
        /// The full displayed text, placeholders and separators included.
        /// </summary>
        IncludePromptAndLiterals,
    }
}
