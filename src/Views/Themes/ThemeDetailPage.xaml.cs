/*
 * Fills the page at once from the preview passed to the constructor, then on each appearance
 * fetches the full theme by the preview's id, redraws every label from it and hides the spinner.
 */
using MelviNex.Models.Themes;
using MelviNex.Services;

namespace MelviNex.Views.Themes;

public partial class ThemeDetailPage : ContentPage
{
    private readonly IThemesService _themes;
    private readonly ThemeDto      _preview;

    public ThemeDetailPage(IThemesService themes, ThemeDto preview)
    {
        InitializeComponent();
        _themes  = themes;
        _preview = preview;
        ApplyPreview(preview);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        var full = await _themes.GetThemeAsync(_preview.Id);
        // When the fetch returns null, the preview is drawn again, so the spinner still stops.
        Apply(full ?? _preview);
    }

    private void ApplyPreview(ThemeDto dto)
    {
        HeaderTitle.Text   = dto.Title;
        BadgeType.Text     = dto.TypeLabel;
        LblVerseRef.Text   = dto.VerseRef;
        LblVerseText.Text  = $"« {dto.VerseText} »";
        LblTitle.Text      = dto.Title;
        LblContent.Text    = dto.Content;
        LblAuthor.Text     = $"Par {dto.AuthorName}";
    }

    private void Apply(ThemeDto dto)
    {
        // The spinner is hidden only on this path, so it keeps running until the fetch ends.
        ApplyPreview(dto);
        Spinner.IsVisible  = false;
        Spinner.IsRunning  = false;
    }

    private async void OnBackTapped(object sender, TappedEventArgs e)
        => await Navigation.PopAsync();
}
