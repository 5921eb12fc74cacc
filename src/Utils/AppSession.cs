using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Utils
{
    /// <summary>Utilisateur de la session ouverte ; la même que <see cref="CurrentSession"/>.</summary>
    public static class AppSession
    {
        public static User? CurrentUser
        {
            get => CurrentSession.CurrentUser;
            set => CurrentSession.CurrentUser = value;
        }
    }
}
