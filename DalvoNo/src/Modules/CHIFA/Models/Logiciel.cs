/*
 * Pairs an int Version with App bytes; App returns the stored array itself, not a copy.
 */
using System;

namespace DalvoNo.Modules.CHIFA.Models;

public partial class Logiciel
{
    public int Version { get; set; }

    public byte[] App { get; set; }
}
