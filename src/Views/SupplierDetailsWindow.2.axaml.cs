using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Views
{
    /// <summary>
    /// Fiche détail fournisseur — activité (achats + retours réglés) + tableau d'amortissement
    /// du crédit (règlements étalés).
    /// </summary>
    public partial class SupplierDetailsWindow : Window
    {
        public SupplierDetailsWindow(int fournisseurId, string fournisseurNom)
        {
            InitializeComponent();
            // Close is handed over so the view model can shut the window from its commands.
            DataContext = new SupplierDetailsViewModel(fournisseurId, fournisseurNom, Close);
        }

        /// <summary>Une ligne du tableau d'amortissement : facture d'achat + son statut de paiement.</summary>
        public partial class DebtRow : ObservableObject
        {
            [ObservableProperty] private DateTime _date;
            [ObservableProperty] private int? _factureAchatId;
            [ObservableProperty] private string _reference = "";
            [ObservableProperty] private decimal _montantOriginal;
            [ObservableProperty] private decimal _paye;
            [ObservableProperty] private string _statut = "";
        }

        /// <summary>Une ligne d'activité : achat ou retour réglé sur le compte fournisseur.</summary>
        public partial class ActivityRow : ObservableObject
        {
            [ObservableProperty] private DateTime _date;
            [ObservableProperty] private int? _factureAchatId;
            [ObservableProperty] private string _type = "";   // "Achat" | "Retour"
            [ObservableProperty] private string _reference = "";
            [ObservableProperty] private decimal _montant;    // algébrique : + solde dû, − réduit le solde
            [ObservableProperty] private string _statut = "";
        }

        public partial class SupplierDetailsViewModel : ObservableObject
        {
            private readonly int _fournisseurId;
            private readonly Action _close;
            [ObservableProperty] private string _fournisseurNom = "";
            [ObservableProperty] private decimal _totalAmorti;
            [ObservableProperty] private decimal _totalPaye;
            [ObservableProperty] private decimal _soldeRestant;

            // Synthèse du compte fournisseur C/ depuis le grand-livre.
            [ObservableProperty] private bool _compteVisible;
            [ObservableProperty] private decimal _compteTotalDebit;
            [ObservableProperty] private decimal _compteTotalCredit;
            [ObservableProperty] private decimal _compteSolde;     // Crédit − Débit (dette résiduelle)
            [ObservableProperty] private bool _compteSoldeCredit;  // Sens "Crédit" vs "Débit"

            public System.Collections.ObjectModel.ObservableCollection<Mon_Gestionnaire_Pro.Models.ComptaLivreJournal> CompteLignes { get; } = new();

            public ObservableCollection<DebtRow> Rows { get; } = new();
            public ObservableCollection<ActivityRow> Activity { get; } = new();
            public ObservableCollection<ActivityRow> Remboursements { get; } = new();

            public RelayCommand CloseCmd { get; }

            // Paiement dans la fiche : liquide le solde restant via un règlement (anciennes → nouvelles).
            [ObservableProperty] private string _reglementMontant = "";
            [ObservableProperty] private string? _reglementEffectuePar;
            [ObservableProperty] private string? _reglementObservation;
            public ObservableCollection<string> ReglementAgentsDisponibles { get; } = new() { "Magasin", "Fournisseur" };

            /// <summary>Le champ Montant de la fiche porte une erreur de saisie (vide/invalide/≤0). Piloté par OnReglementMontantChanged.</summary>
            [ObservableProperty] private bool _reglementMontantEnErreur;
            /// <summary>
            /// This check parses with the current culture, while PayerSolde parses with
            /// TryParseMoneySmart. The two can disagree on the same text.
            /// </summary>
            partial void OnReglementMontantChanged(string value)
                => ReglementMontantEnErreur = string.IsNullOrWhiteSpace(value)
                    || !decimal.TryParse(value.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var m) || m <= 0m;

            public SupplierDetailsViewModel(int fournisseurId, string fournisseurNom, Action close)
            {
                _fournisseurId = fournisseurId;
                _close = close;
                FournisseurNom = fournisseurNom;
                // Null-conditional, so a view model built without a close action does nothing when
                // CloseCmd runs.
                CloseCmd = new RelayCommand(() => _close?.Invoke());
                Load();
            }

            private void Load()
            {
                // The lists and totals are cleared first, so running Load again does not add rows
                // or sums on top of the old ones.
                Rows.Clear(); Activity.Clear(); Remboursements.Clear();
                TotalAmorti = TotalPaye = SoldeRestant = 0m;
                // On any error the sheet keeps whatever was filled before the failure, and the
                // totals may be partial.
                try
                {
                    using var db = new AppDbContext();

                    // 1) Amortissement du crédit : paires ANGLE + PAIEMENT_FOURNISSEUR.
                    var appliqs = db.FactureAchatPaiementFournisseurs
                        .Where(a => a.FournisseurId == _fournisseurId && a.FactureAchatId != null)
                        .AsNoTracking().ToList();
                    // The Where above excludes null FactureAchatId, so every group key has a
                    // value.
                    var byFacture = appliqs.GroupBy(a => a.FactureAchatId!.Value);

                    foreach (var g in byFacture)
                    {
                        // This runs one query per invoice. Applications pointing to a deleted
                        // invoice are skipped.
                        var fa = db.FacturesAchat.AsNoTracking().FirstOrDefault(f => f.Id == g.Key);
                        if (fa == null) continue;
                        var angled = g.Where(a => a.TypeAngle == "ANGLE").Sum(a => a.MontantApplique);
                        // An invoice whose ANGLE applications sum to zero carries no debt, so it
                        // gets no row and adds nothing to TotalAmorti or TotalPaye.
                        if (angled == 0m) continue; // règlements sortants purs (PAIEMENT_FOURNISSEUR/CHANGE_CHEQUE) = pas des dettes
                        var paye = g.Where(a => a.TypeAngle == "PAIEMENT_FOURNISSEUR").Sum(a => a.MontantApplique);
                        Rows.Add(new DebtRow
                        {
                            Date = fa.Date,
                            FactureAchatId = fa.Id,
                            Reference = fa.Reference ?? $"#{fa.Id}",
                            MontantOriginal = angled,
                            Paye = paye,
                            Statut = paye >= angled ? "Soldé" : (paye > 0m ? "Partiel" : "Non réglé")
                        });
                        // The totals add up only the invoices that got a row, so they match the
                        // grid.
                        TotalAmorti += angled;
                        TotalPaye += paye;
                    }
                    // Clamped at zero, so an overpaid account shows no remaining balance: 1000
                    // owed and 1200 paid gives 0, not −200.
                    SoldeRestant = Math.Max(0m, TotalAmorti - TotalPaye);

                    // 2) Activité du compte : vue unifiée (dettes + retours réglés).
                    var unified = Services.PaiementFournisseurService.GetSoldeFournisseurUnifie(_fournisseurId);
                    foreach (var r in unified)
                    {
                        Activity.Add(new ActivityRow
                        {
                            Date = r.Date,
                            FactureAchatId = r.ReferenceId,
                            Type = r.Type == "Retour" ? "Retour" : "Achat",
                            Reference = r.Reference,
                            Montant = r.Montant,
                            Statut = r.StatutLibelle
                        });
                    }
                    // Remboursements holds the same ActivityRow instances as Activity, not copies,
                    // so a change to one row shows in both lists.
                    foreach (var a in Activity.Where(a => a.Type == "Retour"))
                        Remboursements.Add(a);

                    // 3) Synthèse compte fournisseur C/ : soldes par compte + grand-livre intégral chronologique.
                    Mon_Gestionnaire_Pro.Common.CptHelpers.ChargerSyntheseGrandLivre(db, _fournisseurId, new[] { "C/" },
                        CompteLignes,
                        v => CompteTotalDebit = v,
                        v => CompteTotalCredit = v,
                        v => CompteSolde = v,
                        v => CompteSoldeCredit = v,
                        v => CompteVisible = v);
                }
                catch { /* non bloquant : fiche vide si erreur */ }

                // Param par défaut : dernier agent utilisé (champ déjà peuplé dans "Effectué par").
                try { ReglementEffectuePar = Services.PaiementFournisseurService.DernierAgentPaiementFournisseur(); } catch { ReglementEffectuePar = "Magasin"; }
            }

            /// <summary>Magasin|Fournisseur → état effectue_par|cautionne_par (l'autre agent = confirmé). Défaut Magasin/effectue.</summary>
            private static (string effectuePar, string cautionnePar) AgentsDepuisChoix(int idx)
                => idx == 1 ? ("Fournisseur", "Magasin") : ("Magasin", "Fournisseur");

            /// <summary>Liquide le solde restant, anciennes factures d'abord, via PaiementFournisseurService.</summary>
            [RelayCommand]
            private void PayerSolde()
            {
                try
                {
                    // An empty or unparsable amount is still sent to the service as zero. The red
                    // border from ReglementMontantEnErreur does not stop the command.
                    if (!Common.AppHelpers.TryParseMoneySmart(ReglementMontant, out var montant))
                        montant = 0m;   // vide/invalide : montant nul
                    // When true, the payment is entered as cash leaving the till.
                    var esp = Rapports.CtxRapportsStore.PaiementEspeceEmets();   // espèce émise → consomme la caisse
                    // Only the exact text "Fournisseur" picks index 1. Null or any other value
                    // falls back to the shop paying, with the supplier confirming.
                    var (ep, cp) = AgentsDepuisChoix(ReglementEffectuePar == "Fournisseur" ? 1 : 0);
                    var (appl, reste) = Services.PaiementFournisseurService.EnregistrerPaiementFournisseur(
                        _fournisseurId, montant, registrarAuxCaisses: esp, observation: ReglementObservation, effectuePar: ep, cautionnePar: cp);
                    // A failure while saving the stack is ignored, so the window still closes
                    // after a recorded payment.
                    try { DataManager.SavePaiementFournisseurStackActives(); } catch { }
                    // The window closes only when recording did not throw. If it throws, the error
                    // is shown and the sheet stays open with its input.
                    if (_close != null) _close();
                }
                catch (Exception ex)
                {
                    new Window
                    {
                        Title = "Erreur",
                        SizeToContent = SizeToContent.WidthAndHeight,
                        Content = new TextBlock { Text = $"Le règlement n'a pas pu être enregistré : {ex.Message}", Margin = new Avalonia.Thickness(16) }
                    }.Show();
                }
            }
        }
    }
}
