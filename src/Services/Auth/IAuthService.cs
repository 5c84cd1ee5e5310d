/*
 * Account operations that AuthController delegates to. A null from login or register, or a false
 * from the code methods, becomes a 401, 409 or 400 there.
 */
using DocImageSort.Api.Auth;

namespace DocImageSort.Api.Services.Auth;

public interface IAuthService
{
    Task<AuthResponse?> LoginAsync(LoginRequest request);
    Task<AuthResponse?> RegisterAsync(RegisterRequest request);
    Task<bool> VerifyEmailWithCodeAsync(string email, string code);
    Task ForgotPasswordAsync(string email);
    Task<bool> ResetPasswordWithCodeAsync(string email, string code, string newPassword);
    Task<bool> ResendVerificationAsync(string email);
}
