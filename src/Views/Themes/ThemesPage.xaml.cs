/*
 * Shows a paged, filterable list of themes fetched from IThemesService, with pull-to-refresh,
 * incremental loading and navigation to a detail page. LoadAsync is the single fetch path: a reset
 * restarts at page 1 and clears the accumulated items, otherwise it appends the page in
 * _currentPage. First appearance, filter buttons and refresh all reset, while load-more advances
 * the page counter before loading.
 */
using MelviNex.Models.Themes;
using MelviNex.Services;

namespace MelviNex.Views.Themes;

using Shell = Microsoft.Maui.Controls.Shell;

public partial class ThemesPage : ContentPage
{
    private readonly IThemesService _themes;
    /// <summary>
    /// Null means no filter, and an empty CommandParameter is mapped to null.
    /// </summary>
    private string? _currentFilter;
    private int _currentPage = 1;
    /// <summary>
    /// Total from the latest response; load-more stops once _items reaches it.
    /// </summary>
    private int _totalItems = 0;
    private bool _isLoadingMore;
    private readonly List<ThemeDto> _items = new();

    public ThemesPage(IThemesService themes)
    {
        InitializeComponent();
        _themes = themes;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Loads only while nothing is loaded, so coming back from a detail page keeps the pages
        // already fetched.
        if (_items.Count == 0)
            await LoadAsync(reset: true);
    }

    private async Task LoadAsync(bool reset)
    {
        if (reset)
        {
            _currentPage = 1;
            _items.Clear();
            ThemesList.ItemsSource = null;
            Spinner.IsVisible = true;
            Spinner.IsRunning = true;
        }

        var response = await _themes.GetThemesAsync(_currentFilter, _currentPage);

        _totalItems = response.Total;
        _items.AddRange(response.Items);

        // Rechargement complet de la liste
        ThemesList.ItemsSource = new List<ThemeDto>(_items);

        Spinner.IsVisible = false;
        Spinner.IsRunning = false;
        Refresher.IsRefreshing = false;
    }
            
    private async void OnFilterClicked(object sender, EventArgs e)
    {
        if (sender is not Button btn) return;

        foreach (var b in new[] { BtnAll, BtnComment, BtnExegesis, BtnCatech, BtnPrayer, BtnReference })
        {
            b.BackgroundColor = Color.FromArgb("#EEEEEE");
            b.TextColor = Color.FromArgb("#333333");
        }

        btn.BackgroundColor = Color.FromArgb("#3D0066");
        btn.TextColor = Colors.White;

        _currentFilter = btn.CommandParameter?.ToString();
        if (string.IsNullOrEmpty(_currentFilter)) _currentFilter = null;

        await LoadAsync(reset: true);
    }

    private async void OnRefreshing(object sender, EventArgs e) => await LoadAsync(reset: true);

    private async void OnLoadMore(object sender, EventArgs e)
    {

        // Blocks overlapping load-more events while a page is in flight; with Total 45, 40 items
        // still loads, 45 stops.
        if (_isLoadingMore) return;
        if (_items.Count >= _totalItems) return;
        _isLoadingMore = true; 

        LoadMoreSpinner.IsVisible = true;
        LoadMoreSpinner.IsRunning = true;
        _currentPage++;
        await LoadAsync(reset: false);
        LoadMoreSpinner.IsVisible = false;
        LoadMoreSpinner.IsRunning = false;
        _isLoadingMore = false;  

    }
            
    private async void OnThemeSelected(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not ThemeDto theme) return;
        // Clearing the selection lets the same theme be tapped again; the resulting empty
        // selection is ignored by the check above.
        ThemesList.SelectedItem = null;
        await Navigation.PushAsync(new ThemeDetailPage(_themes, theme));
    }

    private void OnMenuTapped(object sender, TappedEventArgs e) => Shell.Current.FlyoutIsPresented = true;
}
