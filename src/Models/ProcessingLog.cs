/*
 * Entity that records one processing step for a file: its action, outcome, message and log level.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace DocImageSort.Api.Models;

public class ProcessingLog : BaseEntity
{
    /// <summary>
    /// Nullable, so an entry can exist for a file that has no Document row; Document is then null.
    /// </summary>
    [Column(Order = 1)] public int?   DocumentId { get; set; }
    [Column(Order = 2)] public string FileName   { get; set; } = string.Empty;
    [Column(Order = 3)] public string Action     { get; set; } = string.Empty;
    [Column(Order = 4)] public string Outcome    { get; set; } = string.Empty;
    [Column(Order = 5)] public string Message    { get; set; } = string.Empty;
    [Column(Order = 6)] public LogLevel Level    { get; set; }

    public Document? Document { get; set; }
}
