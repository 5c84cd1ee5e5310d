/*
 * Entity that adds no members to what BaseEntity provides.
 */
namespace DocImageSort.Api.Models;

public class Borrower : BaseEntity
{
}
