/*
 * Loads the home screen's data, or null.
 */
using MelviNex.Models.Home;

namespace MelviNex.Services;

public interface IHomeService
{
    Task<HomeData?> GetHomeDataAsync();
}
