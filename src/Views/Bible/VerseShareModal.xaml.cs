/*
 * Shows a modal page that lays out a verse and its reference on a colored card, lets the user pick
 * the card background from a fixed palette, and exports the card as a PNG image. The constructor
 * stores the text, fills the ShareCard border with the card layout, adds tappable color dots to
 * ColorPalette, and then wires the two buttons. Palette taps update both _currentColor and the
 * card background. Both button handlers take a picture of _shareCardView and write it to the cache
 * directory. Download then copies that file into app data, and Share passes it to the platform
 * share sheet.
 */
using System;
using System.IO;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace MelviNex.Views.Bible;

public partial class VerseShareModal : ContentPage
{
    private readonly string _verseText;
    private readonly string _reference;
    /// <summary>
    /// The text on the card is white or translucent white, so every background here is dark enough
    /// to carry it.
    /// </summary>
    private static readonly Color[] PaletteColors = {
        Color.FromArgb("#3D0066"),
        Color.FromArgb("#1B5E20"),
        Color.FromArgb("#2E7D32"),
        Color.FromArgb("#6D1616"),
        Color.FromArgb("#1A237E"),
        Color.FromArgb("#33691E"),
        Color.FromArgb("#424242"),
        Color.FromArgb("#4527A0")
    };
    private Color _currentColor;
    private Border _shareCardView;

    public VerseShareModal(string verseText, string reference, Color bookColor)
    {
        InitializeComponent();
        _verseText = verseText;
        _reference = reference;
        // A null book color falls back to the first palette entry. A color that is not in the
        // palette is still used for the card, but then no dot starts with a ring.
        _currentColor = bookColor ?? PaletteColors[0];

        // The card is built before the palette. Dot taps write to _shareCardView, and the handlers
        // capture it, so it must already be set.
        BuildShareCard();
        BuildColorPalette();

        DownloadButton.Clicked += OnDownloadClicked;
        ShareButton.Clicked += OnShareClicked;
    }

    private void BuildShareCard()
    {
        // There are five rows, from top to bottom: quote mark, verse, reference, gold divider and
        // signature. Only the verse row is Star, so it takes the height the four Auto rows leave
        // over.
        var grid = new Grid
        {
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(24),
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            }
        };

        var quote = new Label
        {
            Text = "❝",
            FontSize = 60,
            FontFamily = "serif",
            TextColor = Color.FromArgb("#80FFFFFF"),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, -10, 0, 0)
        };
        Grid.SetRow(quote, 0);
        grid.Children.Add(quote);

        var verse = new Label
        {
            Text = _verseText,
            FontSize = 20,
            FontFamily = "serif",
            FontAttributes = FontAttributes.Italic,
            TextColor = Colors.White,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap,
            LineHeight = 1.4,
            MaxLines = 8
        };
        Grid.SetRow(verse, 1);
        grid.Children.Add(verse);

        var reference = new Label
        {
            Text = "— " + _reference,
            FontSize = 14,
            FontFamily = "serif",
            TextColor = Color.FromArgb("#CCFFFFFF"),
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 12, 0, 8)
        };
        Grid.SetRow(reference, 2);
        grid.Children.Add(reference);

        var line = new BoxView
        {
            Color = Color.FromArgb("#C9A84C"),
            HeightRequest = 1,
            WidthRequest = 48,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 6)
        };
        Grid.SetRow(line, 3);
        grid.Children.Add(line);

        var signature = new Label
        {
            Text = "BELDAVIA",
            FontSize = 13,
            FontFamily = "serif",
            TextColor = Color.FromArgb("#80FFFFFF"),
            HorizontalOptions = LayoutOptions.End,
            HorizontalTextAlignment = TextAlignment.End,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetRow(signature, 4);
        grid.Children.Add(signature);

        // The grid is transparent, so the color the user sees comes from the ShareCard border
        // behind it.
        ShareCard.Content = grid;
        ShareCard.BackgroundColor = _currentColor;
        // This field is the one view that both capture handlers turn into an image.
        _shareCardView = ShareCard;
    }

    private void BuildColorPalette()
    {
        // Clearing first means that calling this again rebuilds the dots instead of adding a
        // second set.
        ColorPalette.Children.Clear();
        foreach (var color in PaletteColors)
        {
            var dot = new Border
            {
                WidthRequest = 32,
                HeightRequest = 32,
                BackgroundColor = color,
                StrokeThickness = color == _currentColor ? 3 : 0,
                Stroke = Colors.White,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.Ellipse()
            };

            var tapGesture = new TapGestureRecognizer();
            var capturedColor = color;
            tapGesture.Tapped += (s, e) =>
            {
                // The tap updates the stored color and the card background together, so what is
                // shown stays the same as what is stored.
                _currentColor = capturedColor;
                if (_shareCardView != null)
                    _shareCardView.BackgroundColor = capturedColor;
                // The loop scans all the dots again and matches on background color, so exactly
                // the tapped dot keeps the ring.
                foreach (var child in ColorPalette.Children)
                {
                    if (child is Border b)
                        b.StrokeThickness = b.BackgroundColor == capturedColor ? 3 : 0;
                }
            };
            dot.GestureRecognizers.Add(tapGesture);
            ColorPalette.Children.Add(dot);
        }
    }

    /// <summary>
    /// Closes this modal with animation.
    /// </summary>
    private async void OnOverlayTapped(object sender, TappedEventArgs e)
    {
        await Navigation.PopModalAsync(true);
    }

    private async void OnDownloadClicked(object sender, EventArgs e)
    {
        try
        {
            // The capture is taken of the card as it looks now, so a palette change made just
            // before is included.
            var screenshot = await _shareCardView.CaptureAsync();
            if (screenshot == null)
            {
                await DisplayAlert("Erreur", "Impossible de capturer l'image.", "OK");
                return;
            }
            // The fixed file name means each save overwrites the previous one, first in the cache
            // and then, through the overwrite flag on File.Copy, in app data.
            var cachePath = Path.Combine(FileSystem.CacheDirectory, "verse_share.png");
            using (var stream = await screenshot.OpenReadAsync())
            using (var fileStream = File.Create(cachePath))
            {
                await stream.CopyToAsync(fileStream);
            }
            var downloadPath = Path.Combine(FileSystem.AppDataDirectory, "verse_share.png");
            File.Copy(cachePath, downloadPath, true);
            await DisplayAlert("Succès", "Image sauvegardée!", "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Erreur", ex.Message, "OK");
        }
    }

    private async void OnShareClicked(object sender, EventArgs e)
    {
        try
        {
            var screenshot = await _shareCardView.CaptureAsync();
            if (screenshot == null)
            {
                await DisplayAlert("Erreur", "Impossible de capturer l'image.", "OK");
                return;
            }
            // The image is written to a temporary file because the share request takes a file path
            // and not a stream. The temporary file is overwritten on each share.
            var tempPath = Path.Combine(FileSystem.CacheDirectory, "verse_share_temp.png");
            using (var stream = await screenshot.OpenReadAsync())
            using (var fileStream = File.Create(tempPath))
            {
                await stream.CopyToAsync(fileStream);
            }
            // The verse reference is used as the title of the share sheet.
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = _reference,
                File = new ShareFile(tempPath)
            });
        }
        catch (Exception ex)
        {
            await DisplayAlert("Erreur", ex.Message, "OK");
        }
    }
}
