using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    public ILocalizationService Loc { get; }

    protected ViewModelBase() : this(LocalizationService.Instance)
    {
    }

    /// <summary>
    /// Injection explicite du service de localisation :
    /// les nouveaux écrans peuvent recevoir le service en paramètre du
    /// constructeur. <see langword="null"/> retombe sur <see cref="LocalizationService.Instance"/>.
    /// </summary>
    protected ViewModelBase(ILocalizationService? localizationService)
    {
        Loc = localizationService ?? LocalizationService.Instance;
        // Every instance registers, including those built with an injected service, yet
        // notifications follow LocalizationService.Instance's event only.
        WeakLanguageSubscription.Register(this);
    }

    internal void NotifyLanguageChanged()
    {
        void Fire()
        {
            try
            {
                // An empty property name tells bindings that every property may have changed, so
                // all localized texts are re-read.
                OnPropertyChanged(string.Empty);
            }
            catch
            {
                // Une VM dont la notification lève (dispose avancé, binding
                // invalide, etc.) ne doit ni bloquer la boucle de
                // notification ni les autres VM.
            }
        }
        // Changement de langue déclenché hors UI thread : on remonte
        // systématiquement sur le thread UI avant d'évaluer les bindings.
        if (Dispatcher.UIThread.CheckAccess())
        {
            Fire();
        }
        else
        {
            Dispatcher.UIThread.Post(Fire);
        }
    }

    /// <summary>
    /// S'abonne UNE seule fois (singleton) à
    /// <see cref="LocalizationService.LanguageChanged"/> et ne garde de
    /// chaque ViewModelBase qu'une <see cref="System.WeakReference{T}"/> : les
    /// VM de session (créées à chaque ouverture d'onglet/fenêtre) ne sont
    /// jamais retenues par l'événement (ni fuites mémoire ni
    /// <c>ObjectDisposedException</c> sur les fenêtres fermées).
    /// </summary>
    private static class WeakLanguageSubscription
    {
        private static readonly System.Collections.Generic.List<System.WeakReference<ViewModelBase>> Subscribers = new();
        private static readonly object Gate = new();

        static WeakLanguageSubscription()
        {
            // This handler is attached once for the process lifetime and holds no strong reference
            // to any view-model.
            LocalizationService.Instance.LanguageChanged += () =>
            {
                ViewModelBase[] alive;
                // The lock covers only the snapshot and the pruning of dead references;
                // notifications run outside it so a view-model's handler cannot block Register.
                lock (Gate)
                {
                    var list = new System.Collections.Generic.List<ViewModelBase>(Subscribers.Count);
                    // Walking backwards keeps the remaining indices valid while RemoveAt prunes
                    // collected entries; the snapshot is therefore in reverse registration order.
                    for (int i = Subscribers.Count - 1; i >= 0; i--)
                    {
                        if (Subscribers[i].TryGetTarget(out var vm))
                        {
                            list.Add(vm);
                        }
                        else
                        {
                            Subscribers.RemoveAt(i);
                        }
                    }
                    alive = list.ToArray();
                }
                foreach (var vm in alive)
                {
                    vm.NotifyLanguageChanged();
                }
            };
        }

        public static void Register(ViewModelBase vm)
        {
            lock (Gate)
            {
                Subscribers.Add(new System.WeakReference<ViewModelBase>(vm));
            }
        }
    }
}
