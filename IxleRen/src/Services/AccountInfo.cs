/*
 * Holds account fields as an immutable record and derives display text from them, with fallbacks
 * when name, email or number are blank.
 */
using System.Net.Http;
using System.Text.Json;

namespace IxleRen.Services;

public sealed record AccountInfo(
    string Id,
    string Email,
    string Username,
    string AvatarUrl,
    bool IsAdmin,
    string Prefix,
    string PrefixColor,
    string UserNumber,
    string CreatedAt)
{
    public string DisplayName
    {
        get
        {
            // Whitespace-only values count as blank, so the localized generic label appears only
            // when both Username and Email are blank.
            if (!string.IsNullOrWhiteSpace(Username)) return Username;
            if (!string.IsNullOrWhiteSpace(Email)) return Email;
            return LocalizationService.T("Пользователь");
        }
    }

    public string AccountNumber
    {
        get
        {
            // For example, UserNumber "42" gives "#42".
            if (!string.IsNullOrWhiteSpace(UserNumber)) return "#" + UserNumber;
            return "#--";
        }
    }
}
