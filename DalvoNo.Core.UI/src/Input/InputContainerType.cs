namespace DalvoNo.Core.UI.Input
{
    // Conteneur decoratif autour d'une saisie.
    public enum InputContainerType { Outlined, Filled, Underline }
}
