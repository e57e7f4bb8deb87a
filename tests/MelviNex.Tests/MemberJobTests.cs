/*
 * Runs the community and account features through Phone end to end: themes, events, prayer chains,
 * shared posts, counsellor chat, registration, profile editing and login. Register fills the
 * sign-up form, and JobTests reuses it to turn the guest into a member. Tests that must inspect or
 * drive the server start their own ApiServer and pass its Url to Phone.Started. They then call its
 * HTTP endpoints with a plain HttpClient, while the other tests use the default address.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelviNex.Api;

namespace MelviNex.Tests;

/// <summary>
/// The jobs of the community and the account, run on the phone stand-in as a user runs them.
/// </summary>
public class MemberJobTests
{
    /// <summary>
    /// Every registration uses the same password, which the login test relies on to sign back in.
    /// </summary>
    internal static void Register(Phone phone, string name, string email) => phone.Do("tap Connexion", "tap Créer un compte",
        $"type Nom affiché: {name}", $"type Adresse e-mail: {email}", "type Mot de passe: secret", "tap Créer mon compte");

    [Fact]
    public void Themes_are_filtered_paged_refreshed_and_opened()
    {
        using var phone = Phone.Started();
        var first = phone.Do("tap Thèmes");
        Assert.Contains("[Commentaire La fidélité de Ruth", first);
        // The first page leaves out later themes, and a swipe loads the next page.
        Assert.DoesNotContain("Le salut vient du Seigneur", first);
        Assert.Contains("Le salut vient du Seigneur", phone.Do("swipe"));

        var prayers = phone.Do("tap Prière");
        Assert.Contains("[Prière Prière du soir", prayers);
        // The Prière filter hides every Commentaire entry.
        Assert.DoesNotContain("[Commentaire ", prayers);
        Assert.Contains("[Prière Prière du soir", phone.Do("pull"));
        var detail = phone.Do("tap Prière du soir");
        Assert.StartsWith("> tap Prière du soir\n== ThemeDetailPage", detail);
        Assert.Contains("Par ", detail);
        // Back returns to the themes list page.
        Assert.StartsWith("> back\n== ThemesPage", phone.Do("back"));
    }

    [Fact]
    public async Task Events_are_joined_and_shared_prayer_chains_created_and_saints_listed()
    {
        await using var api = await ApiServer.StartAsync();
        var photo = Path.GetTempFileName();
        // Only the first three bytes are a JPEG marker. The test just needs the same bytes back
        // from the server.
        File.WriteAllBytes(photo, [0xFF, 0xD8, 0xFF, 1, 2, 3]);
        using var phone = Phone.Started(api.Url);
        Register(phone, "Marie", "marie@example.org");

        var events = phone.Do("tap Évènements");
        // The seeded event starts with 12 participants, and joining must raise the count to 13.
        Assert.Contains("[Veillée de prière pour la paix samedi 20 mars 2027 · 20:30 12 participant(s)]", events);
        var saints = JsonSerializer.Deserialize<JsonArray>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "saints.json")))!;
        // The expected saint is the first entry in saints.json for the current month, read from
        // the test's output folder.
        Assert.Contains((string)saints.First(s => (int)s!["month"]! == DateTime.Now.Month)!["name"]!, events);

        // Creating a chain with no intention is refused with an alert.
        Assert.Contains("!! ALERT Chaîne de prière - Écris ton intention", phone.Do("tap Créer la chaîne"));
        // "type DurationPicker: 60" sets the length that later shows as "· 60 min".
        var chains = phone.Do("answer OK", "type Ton intention: Pour la paix", "type DurationPicker: 60", "tap Créer la chaîne");
        Assert.Contains("Pour la paix", chains);
        Assert.Contains("· 60 min", chains);

        Assert.Contains("Sois le premier à partager !", phone.Do("tap Veillée"));
        var joined = phone.Do("tap Participer");
        Assert.Contains("13 participant(s)", joined);
        Assert.Contains("[✓ Je participe]", joined);
        Assert.Contains("Bonjour à tous", phone.Do("tap Partager", "answer Écrire un message", "answer Bonjour à tous"));
        // "pick" queues the file for the next picker. The share action's photo choice then sends
        // it with a caption.
        Assert.Contains("Notre chapelle", phone.Do($"pick {photo}", "tap Partager", "answer Envoyer une photo", "answer Notre chapelle"));
        Assert.Contains("Notre chapelle", phone.Do("pull"));
        // Leaving and reopening the event keeps the joined state.
        Assert.Contains("[✓ Je participe]", phone.Do("back", "tap Veillée"));

        using var http = new HttpClient();
        var posts = await http.GetFromJsonAsync<JsonArray>($"{api.Url}/api/community/events/1/posts");
        var image = (string)posts!.Single(p => (string?)p!["content"] == "Notre chapelle")!["imageUrl"]!;
        // The posted photo's imageUrl must serve back exactly the uploaded bytes.
        Assert.Equal(File.ReadAllBytes(photo), await http.GetByteArrayAsync(image));
    }

    [Fact]
    public async Task A_chat_starts_gets_the_counsellors_reply_by_polling_resumes_and_is_deleted()
    {
        await using var api = await ApiServer.StartAsync();
        using var phone = Phone.Started(api.Url);
        var conversation = phone.Do("tap Chat", "type Ton prénom: Jean", "tap Commencer la conversation");
        Assert.Contains("Envoyez votre premier message.", conversation);
        Assert.Contains("Bonjour, je voudrais parler.", phone.Do("type Votre message: Bonjour, je voudrais parler.", "tap ➤"));
        Assert.DoesNotContain("Envoyez votre premier message.", phone.Screen);

        // The session id is read from the app's stored preferences, so the test can post a
        // counsellor reply to that session.
        var session = (string)JsonNode.Parse(File.ReadAllText(Path.Combine(phone.Data, "preferences.json")))!["chat_session_id"]!;
        using var http = new HttpClient();
        (await http.PostAsJsonAsync($"{api.Url}/api/community/chat/{session}/reply", new { content = "Je vous écoute." })).EnsureSuccessStatusCode();
        // The app picks up the reply only by polling, so the test waits six seconds for it to
        // appear.
        var reply = phone.Do("wait 6");
        Assert.Contains("Accompagnateur", reply);
        Assert.Contains("Je vous écoute.", reply);

        // Back lists the stored conversations with the first name and the last message.
        var stored = phone.Do("back");
        Assert.Contains("Jean", stored);
        Assert.Contains("Je vous écoute.", stored);
        Assert.Contains("Bonjour, je voudrais parler.", phone.Do("tap Jean"));
        Assert.Contains("!! ALERT Supprimer", phone.Do("tap 🗑"));
        // Once the conversation is deleted, the chat tab offers a new one.
        Assert.Contains("[Commencer la conversation]", phone.Do("answer Supprimer"));
    }

    [Fact]
    public void A_member_registers_edits_the_profile_logs_out_and_logs_in()
    {
        using var phone = Phone.Started();
        Assert.Contains("[Créer un compte]", phone.Do("tap Connexion"));
        Register(phone, "Marie", "marie@example.org");
        Assert.Contains("Marie", phone.Do("tap ☰"));

        var profile = phone.Do("back", "tap Connexion");
        Assert.Contains("marie@example.org", profile);
        // A new account has never synced the Bible.
        Assert.Contains("Jamais synchronisée", profile);
        Assert.Contains("Marie-Claire", phone.Do("tap Modifier mon nom", "answer Marie-Claire"));
        var avatar = Path.GetTempFileName();
        File.WriteAllBytes(avatar, [0xFF, 0xD8, 0xFF, 9]);
        // After the upload, the profile shows the avatar as an image served by the API under
        // /avatars/.
        Assert.Matches(@"\{http://127\.0\.0\.1:\d+/avatars/\w+", phone.Do($"pick {avatar}", "tap Changer ma photo"));
        Assert.Contains("Dernière synchronisation :", phone.Do("tap Synchroniser la Bible"));

        Assert.Contains("!! ALERT Déconnexion", phone.Do("tap ☰", "tap Déconnexion"));
        Assert.Contains("Invité", phone.Do("answer Oui", "tap ☰"));
        phone.Do("back", "tap Connexion", "tap Se connecter", "type Adresse e-mail: marie@example.org", "type Mot de passe: faux");
        // A wrong password is refused with an alert and keeps the user signed out.
        Assert.Contains("!! ALERT Connexion refusée", phone.Do("tap Se connecter"));
        var menu = phone.Do("answer OK", "type Mot de passe: secret", "tap Se connecter", "tap ☰");
        // Signing back in shows the edited display name, so the edit outlived the logout.
        Assert.Contains("Marie-Claire", menu);
        Assert.DoesNotContain("Invité", menu);
    }
}
