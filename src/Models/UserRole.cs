/*
 * The two roles an account can hold.
 */
namespace DocImageSort.Api.Models;

public enum UserRole
{
    User,
    Admin
}
