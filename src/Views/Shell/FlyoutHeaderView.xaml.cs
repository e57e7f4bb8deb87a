/*
 * Fills the flyout header labels once, at construction, from the auth service's current user, or
 * shows guest text when nobody is signed in.
 */
using MelviNex.Services;

namespace MelviNex.Views.Shell;

public partial class FlyoutHeaderView : ContentView
{
    public FlyoutHeaderView(IAuthService auth)
    {
        InitializeComponent();

        // Lire directement depuis IAuthService — aucun binding nécessaire
        var user = auth.CurrentUser;
        if (user is not null)
        {
            DisplayNameLabel.Text = user.DisplayName;
            // The avatar shows the first character of the name in uppercase, e.g. "marie" gives
            // "M"; an empty name falls back to "U".
            AvatarInitial.Text    = user.DisplayName.Length > 0
                ? user.DisplayName[0].ToString().ToUpper()
                : "U";
            RoleLabel.Text        = "Membre";
        }
        else
        {
            DisplayNameLabel.Text = "Invité";
            AvatarInitial.Text    = "?";
            RoleLabel.Text        = "Non connecté";
        }
    }
}
