/*
 * Holds an employee count and a permission count as one immutable value.
 */
namespace DalvoNo.Modules.Employes.Roles
{
    public readonly record struct ResumeRole(int NbEmployes, int NbPermissions);
}
