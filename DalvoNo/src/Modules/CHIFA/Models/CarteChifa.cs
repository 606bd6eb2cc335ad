/*
 * Plain data class with no logic; NumAssure has no initializer and stays null until set.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Modules.CHIFA.Models;

public partial class CarteChifa 
{
    public string NumAssure { get; set; }

    public string? Data { get; set; }

    public long NumSerie { get; set; }

    public DateTime? DateInsert { get; set; }
}
