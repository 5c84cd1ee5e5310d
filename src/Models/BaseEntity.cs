/*
 * Shared base for the entity models, giving each an integer Id plus creator and updater names and
 * UTC timestamps set at construction.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DocImageSort.Api.Models;

public abstract class BaseEntity
{
    /// <summary>
    /// Orders 0 and 100–103 put Id first and the audit columns after the derived classes' columns,
    /// which start at 1.
    /// </summary>
    [Column(Order = 0)]   public int    Id          { get; set; }
    [Column(Order = 100)] public string CreatedBy   { get; set; } = string.Empty;
    [Column(Order = 101)] public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    [Column(Order = 102)] public string UpdatedBy   { get; set; } = string.Empty;
    [Column(Order = 103)] public DateTime UpdatedDate { get; set; } = DateTime.UtcNow;
}
