using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace DocImageSort.Api.Models;

// Only the columns Program's schema upgrade names; LoanFile links in through a shadow LoanFileId.
public class Document : BaseEntity
{
    [Column(Order = 1)] public string    FileHash          { get; set; } = string.Empty;
    [Column(Order = 2)] public string    DocumentQualifier { get; set; } = string.Empty;
    [Column(Order = 3)] public DateTime? DocumentEndDate   { get; set; }
}
