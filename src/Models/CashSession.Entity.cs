/*
 * Represents one cash-register session as a persisted entity. It records opening data (user, time,
 * opening float), closing data (user, time, expected and counted cash, differences and count
 * details), and its movements, sales and payments. The [NotMapped] members are computed on read
 * for display: amounts and dates formatted through AppConfig, colours for the status and
 * difference badges, and a reminder for a session still open from an earlier day. Status is kept
 * as the text Statut and compared against the exact strings "Ouverte" and "Cloturee". Day counts
 * compare calendar dates only, so a session opened yesterday at 23:00 counts as one day open just
 * after midnight.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models;

public class CashSession
{
    public int Id { get; set; }
    public string Numero { get; set; } = string.Empty;
    public string RegisterCode { get; set; } = "CAISSE-1";
    public string RegisterName { get; set; } = "Caisse principale";
    public int OuverteParUserId { get; set; }
    public User? OuvertePar { get; set; }
    /// <summary>
    /// Set from the local clock when the object is constructed. The stale-session members compare
    /// its date part with DateTime.Today, which is also local time.
    /// </summary>
    public DateTime DateOuverture { get; set; } = DateTime.Now;
    public decimal FondCaisse { get; set; }
    /// <summary>
    /// Comparisons are ordinal and case-sensitive. A value such as "ouverte" makes IsOpen and
    /// IsClosed both false and gives the grey status badge.
    /// </summary>
    public string Statut { get; set; } = "Ouverte"; // Ouverte / Cloturee
    public DateTime? DateCloture { get; set; }
    public int? ClotureParUserId { get; set; }
    public User? CloturePar { get; set; }
    public decimal EspecesAttendues { get; set; }
    public decimal EspecesComptees { get; set; }
    public decimal Ecart { get; set; }
    public string? DetailComptage { get; set; }
    public string? DetailRapprochementNonEspeces { get; set; }
    public decimal EcartNonEspeces { get; set; }
    public string? Notes { get; set; }

    // Navigation collections
    public ICollection<CashMovement> Movements { get; set; } = new List<CashMovement>();
    public ICollection<Sale> Sales { get; set; } = new List<Sale>();
    public ICollection<Payment> Payments { get; set; } = new List<Payment>();

    // Formatted properties for UI
    [NotMapped] public string FormattedDateOuverture => AppConfig.FormatDateTime(DateOuverture);
    [NotMapped] public string FormattedDateCloture => DateCloture.HasValue ? AppConfig.FormatDateTime(DateCloture.Value) : "—";
    [NotMapped] public string FormattedFondCaisse => AppConfig.FormatAmount(FondCaisse);
    [NotMapped] public string FormattedEspecesAttendues => AppConfig.FormatAmount(EspecesAttendues);
    [NotMapped] public string FormattedEspecesComptees => AppConfig.FormatAmount(EspecesComptees);
    [NotMapped] public string FormattedEcart => AppConfig.FormatAmount(Ecart);
    /// <summary>
    /// The colour depends only on the sign of Ecart: zero gives green, a positive value amber, and
    /// a negative value red.
    /// </summary>
    [NotMapped]
    public string EcartBadgeBg => Ecart == 0 ? "#DCFCE7" : (Ecart > 0 ? "#FEF3C7" : "#FEE2E2");
    [NotMapped]
    public string EcartBadgeFg => Ecart == 0 ? "#15803D" : (Ecart > 0 ? "#D97706" : "#DC2626");
    [NotMapped] public bool IsOpen => Statut == "Ouverte";
    [NotMapped] public bool IsClosed => Statut == "Cloturee";
    [NotMapped]
    public string StatutBadgeBg => Statut == "Ouverte" ? "#DCFCE7" : "#F1F5F9";
    [NotMapped]
    public string StatutBadgeFg => Statut == "Ouverte" ? "#15803D" : "#64748B";
    /// <summary>
    /// Falls back from RegisterName to RegisterCode, then to the fixed text, whenever the earlier
    /// value is null, empty or whitespace. For example, a blank name with code "CAISSE-2" displays
    /// "CAISSE-2".
    /// </summary>
    [NotMapped]
    public string RegisterDisplay => !string.IsNullOrWhiteSpace(RegisterName)
        ? RegisterName
        : (!string.IsNullOrWhiteSpace(RegisterCode) ? RegisterCode : "Caisse principale");
    [NotMapped]
    public string SessionHeaderBadge => RegisterDisplay + " • " + Numero;

    // ✅ Champs de traçabilité pour l'historique et les PDF
    [NotMapped] public string CaissierNom => OuvertePar?.Nom ?? "Utilisateur";
    [NotMapped] public string ClotureParNom => CloturePar?.Nom ?? "—";
    [NotMapped] public string FormattedEcartNonEspeces => AppConfig.FormatAmount(EcartNonEspeces);

    // ===== Safeguard - Reminder for stale/unclosed sessions =====
    /// <summary>Vérifie si la session est ouverte depuis plus d'un jour (alerte reminder).</summary>
    [NotMapped]
    public bool IsOpenedBeforeToday => IsOpen && DateOuverture.Date < DateTime.Today;

    /// <summary>Nombre de jours depuis l'ouverture (0 = aujourd'hui, 1 = hier, etc.).</summary>
    [NotMapped]
    public int DaysOpen => IsOpen ? Math.Max(0, (DateTime.Today - DateOuverture.Date).Days) : 0;

    /// <summary>Message d'alerte pour rappel de clôture.</summary>
    [NotMapped]
    public string StaleSessionWarning =>
        IsOpenedBeforeToday
            ? DaysOpen == 1
                ? $"Session ouverte depuis hier ({DateOuverture:dd/MM/yyyy à HH:mm}). Pensez à clôturer la journée précédente."
                : $"Session ouverte depuis {DaysOpen} jours ({DateOuverture:dd/MM/yyyy à HH:mm}). Clôturez-la pour fiabiliser votre Rapport Z."
            : string.Empty;
}
