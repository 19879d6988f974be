/*
 * The outcome of a sign-in or session restore: the companies the user may upload for and the
 * refresh token to keep, if the server gave one.
 */
namespace SyneRen.DownloadAssistant.Models;

public sealed class DesktopSessionResult(IReadOnlyList<DesktopCompany> companies, string? refreshToken)
{
    public IReadOnlyList<DesktopCompany> Companies { get; } = companies;
    public string? RefreshToken { get; } = refreshToken;
}
