/*
 * Carries a role's data, with a type label derived from its code and default flag.
 */
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Employes.Roles
{
    public class RoleSetDto : IPKable<int>
    {
        // ID
        public int Id { get; set; }

        // attributes
        public string Nom { get; set; }
        public string? Description { get; set; }
        public bool EstParDefaut { get; set; }

        // extended properties
        public string? Code { get; set; }
        /// <summary>
        /// Computed on each read, so it follows any later change to Code or EstParDefaut.
        /// </summary>
        public string Type => RolesSysteme.Type(Code, EstParDefaut);

        public int? NbEmployes { get; set; }
        public int? NbPermissions { get; set; }
    }
}
