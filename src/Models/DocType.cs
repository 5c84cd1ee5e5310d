/*
 * Entity for a named document type, with an optional format and an active flag that defaults to
 * true.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace DocImageSort.Api.Models;

public class DocType : BaseEntity
{
    [Column(Order = 1)] public string  Name     { get; set; } = string.Empty;
    [Column(Order = 2)] public string? Format   { get; set; }
    [Column(Order = 3)] public bool    IsActive { get; set; } = true;
}
