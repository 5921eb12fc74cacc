using System;

namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>
    /// Compteur d'echecs de connexion PAR EMAIL. EmailHash = hash
    /// de l'email normalise.
    /// </summary>
    public class LoginLockout
    {
        public int Id { get; set; }
        public string EmailHash { get; set; } = string.Empty;
        /// <summary>
        /// Counts failures per email hash; LockedUntilUtc null means not locked, and every time
        /// here is UTC.
        /// </summary>
        public int FailedCount { get; set; }
        public DateTime? LockedUntilUtc { get; set; }
        public DateTime LastFailureUtc { get; set; } = DateTime.UtcNow;
    }
}
