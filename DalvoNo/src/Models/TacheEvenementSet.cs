/*
 * Logs one event on a task: its type, author, optional employee and text. Le defaults to local
 * time when the object is created.
 */
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Models;

public class TacheEvenementSet
{
    public long Id { get; set; }
    public Guid TacheId { get; set; }
    public DateTime Le { get; set; } = DateTime.Now;
    public string Type { get; set; }
    public string Auteur { get; set; }
    public int? EmployeSetId { get; set; }
    public string? Texte { get; set; }
}
