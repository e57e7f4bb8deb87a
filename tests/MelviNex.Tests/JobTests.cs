/*
 * Drives the whole app through Phone, whose Do method takes text commands such as tap, swipe,
 * answer, back, pull and wait and returns the resulting screen as text. That text starts with the
 * echoed command and a "== Page" header. In it, bracketed entries are buttons, "!! ALERT" and "!!
 * PROMPT" lines are dialogs, and the "tabs:" line marks the selected tab with asterisks. Passing
 * an earlier phone's Data folder to a new Phone relaunches the app on the same stored state. A
 * second argument points the app at another API address. Phone.Started opens on the home page.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using MelviNex.Api;
using MelviNex.Data;
using SkiaSharp;

namespace MelviNex.Tests;

/// <summary>
/// Each job of the app, run on the phone stand-in as a user runs it.
/// </summary>
public class JobTests
{
    [Fact]
    public void First_launch_shows_the_onboarding_once_then_opens_the_shell()
    {
        string data;
        using (var phone = new Phone())
        {
            data = phone.Data;
            Assert.StartsWith("== OnboardingPage", phone.Screen);
            // The first swipe leaves the start button hidden; it appears only after the second.
            Assert.DoesNotContain("[Commencer]", phone.Do("swipe"));
            Assert.Contains("[Commencer]", phone.Do("swipe"));
            Assert.Contains("tabs: *Accueil* | Bible | Évènements | Chat | Connexion", phone.Do("tap Commencer"));
        }
        // Reopening on the same data skips onboarding, so the finished flag must persist in the
        // data folder.
        using var again = new Phone(data);
        Assert.StartsWith("== HomePage", again.Screen);
    }

    [Fact]
    public void The_shell_has_tabs_and_a_menu_with_the_user_or_a_guest()
    {
        using var phone = Phone.Started();
        var menu = phone.Do("tap ☰");
        Assert.Contains("-- menu --", menu);
        Assert.Contains("Invité", menu);
        Assert.Contains("[📚 Thèmes]", menu);
        Assert.Contains("[🚪 Déconnexion]", menu);

        Assert.Contains("Aucune note pour l'instant", phone.Do("tap Mes notes"));
        Assert.Contains("Aucun verset en favori", phone.Do("back", "tap ☰", "tap Mes favoris"));
        Assert.StartsWith("> tap Mon profil\n== ProfilePage", phone.Do("back", "tap ☰", "tap Mon profil"));
        Assert.Contains("tabs: Accueil | Bible | Évènements | *Chat* | Connexion", phone.Do("tap Chat"));
    }

    [Fact]
    public void Home_shows_the_verse_of_the_day_and_the_liturgical_time_or_its_offline_fallback()
    {
        // The expected week and colour come from Liturgy.Of for today, so the test holds on any
        // date. The colour is capitalised to match the card's label, so "vert" is checked as "Vert
        // liturgique".
        var (semaine, couleur) = Liturgy.Of(DateOnly.FromDateTime(DateTime.Now));
        string data;
        using (var phone = Phone.Started())
        {
            data = phone.Data;
            Assert.Contains(semaine, phone.Screen);
            Assert.Contains($"{char.ToUpper(couleur[0])}{couleur[1..]} liturgique", phone.Screen);
            // The reference line starts with an em dash. A pull-to-refresh and the share card must
            // both show that same reference.
            var reference = phone.Screen.Split('\n').First(l => l.StartsWith("— "));

            Assert.Contains(reference, phone.Do("pull"));
            var card = phone.Do("tap ⤴");
            Assert.StartsWith("> tap ⤴\n== VerseShareModal", card);
            Assert.Contains(reference, card);
            Assert.StartsWith("> tap Thèmes\n== ThemesPage", phone.Do("back", "tap Thèmes"));
        }
        // Nothing listens on port 9: the API cannot be reached.
        using var offline = new Phone(data, "http://127.0.0.1:9");
        // With the API unreachable, the home page shows a fixed fallback verse and season.
        Assert.Contains("— Deutéronome 6,4", offline.Screen);
        Assert.Contains("Temps Ordinaire", offline.Screen);

        // This API takes connections and never answers: the verse of the day is still loading.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        using var slow = new Phone(data, $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");
        // While the verse is still loading, the share button does nothing and the home page stays.
        Assert.StartsWith("> tap ⤴\n== HomePage", slow.Do("tap ⤴"));
    }

    [Fact]
    public void The_bible_downloads_books_then_chapters_and_verses_and_the_reader_works_on_them()
    {
        using var phone = Phone.Started();
        var books = phone.Do("tap Bible");
        Assert.Contains("ANCIEN TESTAMENT", books);
        Assert.Contains("[Phm Philémon]", books);
        // Genèse has no content on the API, so opening it raises an alert instead of a chapter
        // list.
        Assert.Contains("!! ALERT Non disponible", phone.Do("tap Genèse"));

        Assert.Contains("4 chapitres", phone.Do("answer OK", "tap ‹ Bible", "tap Ruth"));
        var reader = phone.Do("tap 1");
        Assert.Contains("Ruth — Chapitre 1", reader);
        Assert.Contains("Où tu iras j'irai", reader);
        // A guest cannot annotate: the menu's ☰ is the only one on the page.
        Assert.Single(reader.Split('\n'), "[☰]");

        // Registering brings up the star and note buttons, which a guest does not see.
        MemberJobTests.Register(phone, "Marie", "marie@example.org");
        Assert.Contains("[★]", phone.Do("tap Bible", "tap Ruth", "tap 1", "tap ☆"));
        // "#3" picks the third matching button, and the prompt confirms it belongs to verse 1.
        Assert.Contains("!! PROMPT Note — verset 1", phone.Do("tap ☰ #3"));
        Assert.Contains("Ma note", phone.Do("answer Ma note"));
        // Lecture mode runs the verses together as one text with inline numbers.
        Assert.Contains("1 Du temps des juges", phone.Do("tap Lecture"));
        Assert.Contains("pays de Moab. 2 Le nom de cet homme", phone.Screen);
        Assert.Contains("Ruth — Chapitre 2", phone.Do("tap Suivant"));
        Assert.Contains("[☰ Lecture]", phone.Do("tap Versets"));

        var palette = phone.Do("tap ⤴");
        Assert.Contains("— Ruth 2,1", palette);
        Assert.Contains("!! ALERT Succès - Image sauvegardée!", phone.Do("tap #1A237E", "tap Télécharger"));
        using (var card = SKBitmap.Decode(Path.Combine(phone.Data, "appdata", "verse_share.png")))
            Assert.Equal(SKColor.Parse("#1A237E"), card.GetPixel(card.Width - 2, card.Height - 2));
        // The white text stands out on the palette's last colour too.
        phone.Do("answer OK", $"tap {Regex.Matches(palette, @"\[(#\w{6})\]")[^1].Groups[1].Value}", "tap Télécharger");
        using (var card = SKBitmap.Decode(Path.Combine(phone.Data, "appdata", "verse_share.png")))
        {
            var background = card.GetPixel(card.Width - 2, card.Height - 2);
            // Some pixel must beat the background by more than 300 in summed RGB, which only the
            // text can give.
            Assert.Contains(card.Pixels, p => p.Red + p.Green + p.Blue - background.Red - background.Green - background.Blue > 300);
        }
        Assert.Contains(">> share: Ruth 2,1 ", phone.Do("answer OK", "tap Partager"));

        Assert.StartsWith("> tap Ruth\n== ChaptersPage", phone.Do("back", "tap Ruth"));
        Assert.StartsWith("> tap Bible\n== BooksPage", phone.Do("tap 1", "tap Bible"));
        // Reads the app's database file directly to check what the reader actually stored.
        using var db = new LocalDbContext(new DbContextOptionsBuilder<LocalDbContext>()
            .UseSqlite($"Data Source={Path.Combine(phone.Data, "appdata", "beldavia.db")}").Options);
        Assert.Equal("Ma note", db.Notes.Include(n => n.Verse).Single(n => n.Verse.Number == 1).Content);
        // Only chapters 1 and 2 of Ruth were opened, so verses exist for exactly two chapters.
        Assert.Equal(2, db.Verses.Select(v => v.ChapterId).Distinct().Count());
    }

    [Fact]
    public void Favourites_and_notes_pages_list_edit_and_delete_what_the_reader_kept()
    {
        using var phone = Phone.Started();
        MemberJobTests.Register(phone, "Marie", "marie@example.org");
        // "☆ #2" favourites verse 2, while "☰ #3" and "☰ #4" add notes to verses 1 and 2.
        phone.Do("tap Bible", "tap Ruth", "tap 1", "tap ☆ #2", "tap ☰ #3", "answer Première", "tap ☰ #4", "answer Seconde");

        var favorites = phone.Do("tap ☰", "tap Mes favoris");
        Assert.Contains("Ruth 1:2", favorites);
        // The filled heart removes the only favourite, which leaves the empty-list message.
        Assert.Contains("Aucun verset en favori", phone.Do("tap {heart_filled.svg}"));

        Assert.Contains("!! PROMPT Note — Ruth 1:2", phone.Do("back", "tap ☰", "tap Mes notes", "tap ✏️"));
        var notes = phone.Do("answer Seconde corrigée");
        Assert.Contains("Seconde corrigée", notes);
        // The edited note moves ahead of the other one.
        Assert.True(notes.IndexOf("Ruth 1:2") < notes.IndexOf("Ruth 1:1"));
        // An empty answer removes the edited text from the list, while the other note stays, as
        // the cancel step shows.
        Assert.DoesNotContain("Seconde corrigée", phone.Do("tap ✏️", "answer"));
        Assert.Contains("!! ALERT Supprimer la note", phone.Do("tap 🗑"));
        // Cancelling the confirmation keeps the note.
        Assert.Contains("Première", phone.Do("cancel"));
        Assert.Contains("Aucune note pour l'instant", phone.Do("tap 🗑", "answer Supprimer"));
    }
}
