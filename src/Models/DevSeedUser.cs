namespace DocImageSort.Api.Models;

// One entry of the DevSeedUsers configuration section, seeded on a first start.
public class DevSeedUser
{
    public string Email     { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName  { get; set; } = string.Empty;
    public string Password  { get; set; } = string.Empty;
}
