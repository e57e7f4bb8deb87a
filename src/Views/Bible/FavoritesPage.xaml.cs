/*
 * Shows the user's favourite verses in a list, rebuilt from the Bible service each time the page
 * appears and after each removal. LoadAsync turns each favourite verse into a FavoriteItem with a
 * readable reference, and the remove handler toggles a verse by the id carried in its button's
 * CommandParameter. ChapterItemVm pairs a chapter with one colour used for both its border and
 * number.
 */
using MelviNex.Services;

namespace MelviNex.Views.Bible;

internal class ChapterItemVm
{
    public MelviNex.Models.Bible.BibleChapter Chapter { get; }
    public int Number => Chapter.Number;
    public Microsoft.Maui.Graphics.Color BorderColor { get; }
    public Microsoft.Maui.Graphics.Color NumberColor { get; }

    public ChapterItemVm(MelviNex.Models.Bible.BibleChapter chapter, Microsoft.Maui.Graphics.Color bookColor)
    {
        Chapter = chapter;
        BorderColor = bookColor;
        NumberColor = bookColor;
    }
}

public partial class FavoritesPage : ContentPage
{
    private readonly IBibleService _bible;

    public FavoritesPage(IBibleService bible)
    {
        InitializeComponent();
        _bible = bible;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Null-conditional access keeps a verse without a loaded chapter or book from throwing,
        // giving a reference such as " :3".
        var favorites = (await _bible.GetFavoritesAsync()).Select(v => new FavoriteItem
        {
            VerseId = v.Id,
            Reference = $"{v.Chapter?.Book?.NameFr} {v.Chapter?.Number}:{v.Number}",
            Text = v.Text
        }).ToList();

        // A new list is assigned on each load, replacing whatever was shown before.
        FavoritesCollection.ItemsSource = favorites;
    }

    private async void OnRemoveFavoriteClicked(object? sender, EventArgs e)
    {
        if (sender is not ImageButton btn) return;
        // Clicks from anything other than an ImageButton carrying an int verse id are ignored.
        if (btn.CommandParameter is not int verseId) return;
        await _bible.ToggleFavoriteAsync(verseId);
        await LoadAsync();
    }
}

public class FavoriteItem
{
    public int VerseId { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}
