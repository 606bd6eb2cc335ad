/*
 * Carries the current employee id in an AsyncLocal, so each async flow sees its own value. Definir
 * returns a handle whose Dispose restores the previous value, which lets nested scopes unwind in
 * order.
 */
namespace DalvoNo.Officine.Agent.Services;

public static class AmbianceEmploye
{
    public const int IdSessionAdmin = -1;

    private static readonly AsyncLocal<int?> Courant = new();


    public static int? EmployeId => Courant.Value;

    public static IDisposable Definir(int? employeId)
    {
        int? precedent = Courant.Value;
        // The admin session id -1 is stored as null, so EmployeId never reports -1.
        Courant.Value = employeId is IdSessionAdmin ? null : employeId;
        return new Restauration(precedent);
    }

    private sealed class Restauration : IDisposable
    {
        private int? _precedent;


        public Restauration(int? precedent)
        {
            _precedent = precedent;
        }

        public void Dispose()
        {
            Courant.Value = _precedent;
        }
    }
}
