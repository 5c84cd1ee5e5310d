/*
 * Entity for a loan file linked to a borrower by BorrowerId, with its loan number, folder path,
 * active flag and documents.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace DocImageSort.Api.Models;

public class LoanFile : BaseEntity
{
    [Column(Order = 1)] public int    BorrowerId { get; set; }
    [Column(Order = 2)] public string LoanNumber { get; set; } = string.Empty;
    [Column(Order = 3)] public string FolderPath { get; set; } = string.Empty;
    [Column(Order = 4)] public bool   IsActive   { get; set; } = true;

    public Borrower?              Borrower  { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new instance never has a null collection.
    /// </summary>
    public ICollection<Document> Documents { get; set; } = new List<Document>();
}
