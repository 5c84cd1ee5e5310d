namespace DocImageSort.Api.Auth;

public static class PasswordPolicy
{
    /// <summary>
    /// At least 8 characters with an uppercase letter, a lowercase letter, a digit and a
    /// character that is neither letter nor digit.
    /// </summary>
    public static bool IsValid(string? password) =>
        password is { Length: >= 8 } &&
        password.Any(char.IsUpper) &&
        password.Any(char.IsLower) &&
        password.Any(char.IsDigit) &&
        password.Any(c => !char.IsLetterOrDigit(c));
}
