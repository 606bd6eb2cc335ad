namespace DalvoNo.Core.UI.Input
{
    // Vue du calendrier : jours -> mois -> annees.
    public enum CalendarView { Days, Months, Years }
}
