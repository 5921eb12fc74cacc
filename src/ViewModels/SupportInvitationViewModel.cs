using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.ProjectSupport;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Invitation sobre au soutien du projet.
    ///
    /// C'est une bannière informative que l'utilisateur peut reporter (« Plus tard »),
    /// suivre (lien Support) ou DÉCLINER pour toujours (« Jamais »).
    /// </summary>
    public partial class SupportInvitationViewModel : ViewModelBase
    {
        private readonly Func<AppDbContext> _contextFactory;
        private readonly Func<User?> _userProvider;

        private bool _presented;
        private int? _presentedToUserId;

        [ObservableProperty]
        private bool _isVisible;

        /// <summary>
        /// Local time by default; tests can replace it to fix "now".
        /// </summary>
        public Func<DateTime> Clock { get; set; } = () => DateTime.Now;
        /// <summary>Les tests peuvent injecter ce facteur.</summary>
        public Func<bool> CashModeProvider { get; set; } = () => SupportInvitationService.CashModeActive;
        /// <summary>Les tests peuvent injecter le drapeau formation (sinon AppEnvironment réel).</summary>
        public Func<bool> FormationProvider { get; set; } = () => AppEnvironment.IsFormation;

        /// <summary>Paramètres optionnels pour les tests.
        /// En code métier, on utilise toujours le contexte EF réel et la session courante.</summary>
        public SupportInvitationViewModel(
            Func<AppDbContext>? contextFactory = null,
            Func<User?>? userProvider = null)
        {
            // Each Refresh or command creates and disposes its own context; the factory must
            // return a new instance every call.
            _contextFactory = contextFactory ?? (() => new AppDbContext());
            _userProvider = userProvider ?? (() => CurrentSession.CurrentUser);
        }

        /// <summary>La navigation vers la page Support du projet (code-behind).</summary>
        public Action? OpenSupportPage { get; set; }

        public string Text => "Ce logiciel est gratuit. Si il vous est utile, vous pouvez soutenir son développement.";

        /// <summary>
        /// Rafraîchissement avec mémoïsation en session.
        ///
        /// Si l'invitation a déjà été présentée dans CETTE session pour CE user,
        /// on ne refait pas le calcul basé sur la date (la dernière présentation
        /// vient d'être marquée) : on vérifie seulement qu'elle reste autorisée.
        /// </summary>
        public void Refresh()
        {
            try
            {
                var user = _userProvider();

                using (var context = _contextFactory())
                {
                    // Session memo: when this user was already shown the banner this session, skip
                    // the date-based ShouldShow check (MarkShown just reset it) and only re-check
                    // IsAllowed. A null user matches a null _presentedToUserId, so an anonymous
                    // session memoizes too.
                    if (_presented && _presentedToUserId == user?.Id)
                    {
                        IsVisible = SupportInvitationService.IsAllowed(
                            context, user, CashModeProvider(), FormationProvider());
                        return;
                    }

                    var now = Clock();
                    if (SupportInvitationService.ShouldShow(context, user, now, CashModeProvider(), FormationProvider()))
                    {
                        // Record the showing before flagging it, so the date rule sees it;
                        // _presented then keeps the banner up across later Refresh calls in this
                        // session.
                        SupportInvitationService.MarkShown(context, now);
                        _presented = true;
                        _presentedToUserId = user?.Id;
                        IsVisible = true;
                    }
                    else
                    {
                        // Drop the memo so a user switch or a change in eligibility goes back
                        // through ShouldShow next time.
                        _presented = false;
                        IsVisible = false;
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, nameof(SupportInvitationViewModel) + "." + nameof(Refresh));
                // Any failure (database, service) hides the banner rather than letting a refresh
                // error reach the home page.
                IsVisible = false;
            }
        }

        /// <summary>Masque la bannière et invalide la mémoïsation de session :
        /// au prochain Refresh, ShouldShow décide à nouveau de l'affichage.</summary>
        private void Dismiss()
        {
            _presented = false;
            IsVisible = false;
        }

        [RelayCommand]
        private void Support()
        {
            // Only hides and clears the memo; nothing is persisted here, so a later ShouldShow
            // decides whether the banner returns.
            Dismiss();
            OpenSupportPage?.Invoke();
        }

        [RelayCommand]
        private void Later()
        {
            try
            {
                using var context = _contextFactory();
                SupportInvitationService.Later(context, _userProvider(), Clock());
            }
            catch (Exception ex) { LoggerService.LogException(ex, nameof(SupportInvitationViewModel) + "." + nameof(Later)); }
            // Dismiss runs even if saving the choice failed, so the button always hides the
            // banner; the choice may then not be stored.
            Dismiss();
        }

        [RelayCommand]
        private void NeverAgain()
        {
            try
            {
                using var context = _contextFactory();
                SupportInvitationService.HideForever(context, _userProvider());
            }
            catch (Exception ex) { LoggerService.LogException(ex, nameof(SupportInvitationViewModel) + "." + nameof(NeverAgain)); }
            // Same order as Later: hide whether or not HideForever succeeded.
            Dismiss();
        }
    }
}
