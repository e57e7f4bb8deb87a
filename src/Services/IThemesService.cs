/*
 * Lists themes one page at a time, optionally by type, or fetches one theme by id.
 */
using MelviNex.Models.Themes;

namespace MelviNex.Services;

public interface IThemesService
{
    Task<ThemesResponse> GetThemesAsync(string? type = null, int page = 1);
    Task<ThemeDto?> GetThemeAsync(int id);
}
