/*
 * Holds account profile fields read from the profile response as plain settable values; the
 * nullable ones stay null when unset, and the numbers default to zero.
 */
namespace ImageBanUploader.Models;

/// <summary>Профиль аккаунта (GET /v1/account/me/profile).</summary>
public class AccountProfile
{
    public string? Id { get; set; }
    public string? Login { get; set; }
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public string? Avatar { get; set; }
    public long TotalSize { get; set; }
    public long TariffLimit { get; set; }
    public string? TariffName { get; set; }
    public string? TariffId { get; set; }
    public string? RegisteredAt { get; set; }
    public string? Balance { get; set; }
    public bool? TariffExpired { get; set; }
    public DateTime? TariffExpire { get; set; }
    public string? TariffPaymentPeriod { get; set; }
}
