/*
 * Adds no members to LigneSortieSet and inherits all of its fields and behaviour.
 */
namespace DalvoNo.Models;

public class LigneSortieLibreSet : LigneSortieSet
{
}
