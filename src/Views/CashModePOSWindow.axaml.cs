/*
 * Code-behind for a cash-register window. It attaches a CashModePOSViewModel by filling the view
 * model's dialog and focus delegates with lambdas, and each lambda opens a modal child window
 * owned by this window and hands back its result. It also listens to the view model's
 * PropertyChanged to keep the horizontally scrolling category strip and its arrow buttons in step,
 * and maps function keys to view-model commands. Closing is held back while the cart has lines,
 * and a secondary customer-facing window can be toggled and is closed along with this one.
 * _attachedVm records the one subscribed view model, so its handler is removed on swap and on
 * close.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Mon_Gestionnaire_Pro.Services.Pos;
using Mon_Gestionnaire_Pro.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.VisualTree;
using Avalonia.Threading;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Stock;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CashModePOSWindow : Window
{
    /// <summary>
    /// Raised just before a programmatic Close so that OnWindowClosing lets the close through
    /// instead of prompting again. Nothing resets it to false.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Non-null only while the customer display is open, and ToggleCustomerDisplay uses that null
    /// check alone to decide between opening and closing.
    /// </summary>
    private CustomerDisplayWindow? _customerDisplayWindow;
    /// <summary>
    /// The instance whose PropertyChanged is currently hooked, kept so the same view model is never
    /// subscribed twice and the old one can be unhooked.
    /// </summary>
    private CashModePOSViewModel? _attachedVm;

    private void ScrollCategories(int direction)
    {
        // The step is 70% of the visible width with a floor of 160 px. A 400 px viewport steps 280
        // px, while a 200 px viewport gives 140, which is raised to 160.
        var desiredStep = PosCategoriesScroll.Viewport.Width * 0.7;
        SetCategoryOffset(PosCategoriesScroll.Offset.X + direction * Math.Max(160, desiredStep));
    }

    private void SetCategoryOffset(double x)
    {
        // The farthest position is content width minus visible width, floored at 0. When the
        // content is narrower than the viewport the clamp range becomes [0, 0] and Math.Clamp
        // never gets a minimum above its maximum.
        var maxOffset = Math.Max(0, PosCategoriesScroll.Extent.Width - PosCategoriesScroll.Viewport.Width);
        PosCategoriesScroll.Offset = new Vector(Math.Clamp(x, 0, maxOffset), 0);
    }

    private void UpdateCategoryArrows()
    {
        var maxOffset = PosCategoriesScroll.Extent.Width - PosCategoriesScroll.Viewport.Width;
        // A 1 px tolerance absorbs fractional layout sizes. With an extent of 801.4 and a viewport
        // of 800.8, maxOffset is 0.6 and both arrows stay hidden.
        var scrollable = maxOffset > 1;
        BtnCategoriesLeft.IsVisible = scrollable;
        BtnCategoriesRight.IsVisible = scrollable;
        // Each arrow is disabled once the offset is within 1 px of its end.
        BtnCategoriesLeft.IsEnabled = scrollable && PosCategoriesScroll.Offset.X > 1;
        BtnCategoriesRight.IsEnabled = scrollable && PosCategoriesScroll.Offset.X < maxOffset - 1;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CashModePOSViewModel.Categories))
        {
            // Posted at Loaded priority so the arrows are measured after the new category buttons
            // have been laid out and Extent includes them.
            Dispatcher.UIThread.Post(UpdateCategoryArrows, DispatcherPriority.Loaded);
        }
        else if (e.PropertyName == nameof(CashModePOSViewModel.SelectedCategory)
                 && sender is CashModePOSViewModel vm)
        {
            // Deferred for the same reason, since the button for the newly selected category may
            // only exist in the visual tree after layout.
            Dispatcher.UIThread.Post(
                () => ScrollSelectedCategoryIntoView(vm.SelectedCategory),
                DispatcherPriority.Loaded);
        }
    }

    private void ScrollSelectedCategoryIntoView(string categoryName)
    {
        // A null or empty selection scrolls nothing and leaves the arrows as they are.
        if (string.IsNullOrEmpty(categoryName))
            return;

        // The button is found by an exact, case-sensitive match of its string CommandParameter
        // against the category name. If no button matches, nothing scrolls.
        var selectedButton = PosCategoriesScroll
            .GetVisualDescendants()
            .OfType<Button>()
            .FirstOrDefault(b =>
                string.Equals(b.CommandParameter as string, categoryName, StringComparison.Ordinal));

        selectedButton?.BringIntoView();
        // BringIntoView may change the offset, so the arrow states are recomputed afterwards.
        UpdateCategoryArrows();
    }

    /// <summary>
    /// Chains to the parameterless constructor. Setting DataContext also runs OnDataContextChanged,
    /// so AttachViewModel can be reached twice for the same instance. Its ReferenceEquals guard
    /// keeps this to one subscription, and the delegates are simply reassigned.
    /// </summary>
    public CashModePOSWindow(CashModePOSViewModel vm) : this()
    {
        DataContext = vm;
        AttachViewModel(vm);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // A DataContext of any other type leaves the previously attached view model hooked.
        if (DataContext is CashModePOSViewModel vm)
        {
            AttachViewModel(vm);
        }
    }

    private void AttachViewModel(CashModePOSViewModel vm)
    {
        // The subscription is only swapped when the instance differs. The delegate assignments
        // below run on every call and overwrite whatever was there before.
        if (!ReferenceEquals(_attachedVm, vm))
        {
            if (_attachedVm != null)
                _attachedVm.PropertyChanged -= OnViewModelPropertyChanged;
            _attachedVm = vm;
            _attachedVm.PropertyChanged += OnViewModelPropertyChanged;
        }

        vm.ShowSelectSerialNumbersDialogAsync = async (product, variantId) =>
        {
            // The MainViewModel is found by scanning this window's visual descendants for a Border
            // whose DataContext is one. If none is found, no overlay is shown.
            var mainVm = this.GetVisualDescendants()
                .OfType<Border>()
                .Select(b => b.DataContext)
                .OfType<MainViewModel>()
                .FirstOrDefault();

            if (mainVm != null)
            {
                mainVm.IsGlobalOverlayVisible = true;
            }

            try
            {
                var dlg = new SelectSerialNumbersWindow(new SelectSerialNumbersViewModel(product!, null, variantId))
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                // A dialog closed without a result yields an empty list rather than null.
                return await dlg.ShowDialog<List<SerialNumber>?>(this) ?? new List<SerialNumber>();
            }
            finally
            {
                // The overlay is cleared in finally, so it also goes away when the dialog throws.
                if (mainVm != null)
                {
                    mainVm.IsGlobalOverlayVisible = false;
                }
            }
        };

        vm.ShowVariantPickerAsync = async product =>
        {
            // IsAddingToCart is raised only while the variant picker is open.
            vm.IsAddingToCart = true;
            var picked = await VariantPickerWindow.PickAsync(this, product!);
            vm.IsAddingToCart = false;
            return picked;
        };

        vm.ShowOptionsPickerAsync = async (product, preselectedVariant, chosenValueIds) =>
        {
            vm.IsAddingToCart = true;
            var picked = await OptionsPickerWindow.PickAsync(this, product!, preselectedVariant, chosenValueIds);
            vm.IsAddingToCart = false;
            return picked;
        };

        vm.PromptReasonAsync = async (prompt) =>
        {
            // The three text prompts share TextPromptWindow with a different title and hint, and
            // each returns whatever ShowDialog yields as a nullable string.
            var dlg = new TextPromptWindow("Vente d'un lot périmé", prompt, "Motif de la dérogation");
            return await dlg.ShowDialog<string?>(this);
        };
        vm.PromptDrawerReasonAsync = async (prompt) =>
        {
            var dlg = new TextPromptWindow("Ouverture tiroir-caisse", prompt, "Motif (ex. rendu monnaie, contrôle fond)");
            return await dlg.ShowDialog<string?>(this);
        };
        vm.PromptWeightAsync = async (prompt) =>
        {
            var dlg = new TextPromptWindow("Pesée balance", prompt, "Ex. 1.250 ou 750g");
            return await dlg.ShowDialog<string?>(this);
        };
        // The lambda captures this vm, so the customer display is always toggled for the view
        // model attached at this point.
        vm.ToggleCustomerDisplayAction = () => ToggleCustomerDisplay(vm);

        // Popups demandées depuis le POS modal
        vm.ShowQuickCustomerPickerDialogAsync = async () =>
        {
            var dlg = new QuickCustomerPickerWindow();
            await dlg.ShowDialog(this);
            // The result comes from the dialog's property after it closes, not from the return
            // value of ShowDialog.
            return dlg.SelectedCustomer;
        };

        vm.ShowAdminAuthorizationDialogAsync = async (denialMessage) =>
        {
            var dlg = new AdminAuthorizationWindow(denialMessage);
            await dlg.ShowDialog(this);
            return dlg.AuthorizedAdmin;
        };

        vm.ShowPosLockSwitchDialogAsync = async (quickSelection) =>
        {
            var dlg = new PosLockSwitchWindow(false, null, quickSelection);
            // Same overlay lookup and finally-based reset as the serial-number dialog.
            var mainVm = this.GetVisualDescendants()
                .OfType<Border>()
                .Select(b => b.DataContext)
                .OfType<MainViewModel>()
                .FirstOrDefault();
            if (mainVm != null)
                mainVm.IsGlobalOverlayVisible = true;
            try
            {
                await dlg.ShowDialog(this);
                return (dlg.AuthenticatedUser, dlg.UsedMethodLabel);
            }
            finally
            {
                if (mainVm != null)
                    mainVm.IsGlobalOverlayVisible = false;
            }
        };

        vm.ShowCloseSessionDialogAsync = async (session) =>
        {
            var dlg = new CloseCashSessionWindow(session);
            await dlg.ShowDialog(this);
            return dlg.ClosedSession;
        };

        vm.ShowCashDropDialogAsync = async (session) =>
        {
            var dlg = new CashDropWindow(session);
            await dlg.ShowDialog(this);
            return dlg.CreatedMovement;
        };

        vm.ShowPriceCheckDialogAsync = async () =>
        {
            await new PosPriceCheckWindow().ShowDialog(this);
        };

        vm.ShowVoucherPickerDialogAsync = async (selectedSupplierId) =>
        {
            var dlg = new PosVoucherPickerWindow(selectedSupplierId);
            await dlg.ShowDialog(this);
            return dlg.SelectedVoucher;
        };

        vm.ShowQuickExchangeDialogAsync = async () =>
        {
            var dlg = new PosQuickExchangeWindow();
            await dlg.ShowDialog(this);
            // The origin customer is returned only when an exchange voucher was created; otherwise
            // both tuple items are null.
            return dlg.CreatedExchangeVoucher != null ? (dlg.CreatedExchangeVoucher, dlg.OriginCustomer) : (null, null);
        };

        vm.ShowPricingPromotionsDialogAsync = async () =>
        {
            var dlg = new PosPricingPromotionsWindow();
            return await dlg.ShowDialog<bool>(this);
        };

        vm.ShowPackagingDepositDialogAsync = async (session, customer) =>
        {
            var dlg = new PosPackagingDepositWindow(session, customer);
            await dlg.ShowDialog(this);
            return (dlg.SelectedConsignment, dlg.RefundRecorded);
        };

        // Multi-devises pour le règlement espèces.
        vm.ShowMultiCurrencyDialogAsync = async (totalDueEur) =>
        {
            var dlg = new PosMultiCurrencyWindow(totalDueEur);
            await dlg.ShowDialog(this);
            return dlg.Result;
        };

        // Reçu WhatsApp : ouvre la popup de choix du numéro à la validation d'une vente.
        vm.ShowWhatsAppReceiptDialogAsync = async (sale, customerPhone, pointsEarned, pointsBalance) =>
        {
            var dlg = new PosWhatsAppReceiptWindow(sale, customerPhone, pointsEarned, pointsBalance);
            // The dialog's bool result is discarded, and the delegate completes once the window
            // closes.
            await dlg.ShowDialog<bool>(this);
        };

        vm.PromptLoyaltyPhoneAsync = async (prompt) =>
        {
            var dlg = new InputStringWindow(prompt);
            await dlg.ShowDialog(this);
            // The value is taken only when the dialog reports Validated, and it is trimmed. Any
            // other close returns null.
            return dlg.Validated ? dlg.Value?.Trim() : null;
        };

        vm.ShowPendingDraftsDialogAsync = async () =>
        {
            var dlg = new PendingSalesWindow(new PendingSalesViewModel());
            return await dlg.ShowDialog<Sale?>(this);
        };

        // Choix en fermeture avec panier plein
        vm.ShowQuitChoicesDialogAsync = async ()
            => await new QuitCashModeDialog().ShowDialog<string?>(this) ?? "cancel";

        // Utilitaires dialogs localisés
        vm.ConfirmAsync = async (message) =>
            await new ConfirmDialog(message).ShowDialog<bool>(this);
        vm.ShowMessageAsync = async (message) =>
            await new ConfirmDialog(message, infoOnly: true).ShowDialog<bool>(this);
        // Focus is posted at Background priority so it runs after pending layout and input work,
        // and it is skipped while the window is hidden.
        vm.RequestFocusSearchAction = () =>
            Dispatcher.UIThread.Post(() =>
            {
                if (IsVisible && PosSearchBox != null)
                    PosSearchBox.Focus();
            }, DispatcherPriority.Background);

        vm.RequestFocusReceivedCashAction = () =>
            Dispatcher.UIThread.Post(() =>
            {
                if (IsVisible && TxtMontantRecu != null)
                    TxtMontantRecu.Focus();
            }, DispatcherPriority.Background);

        vm.ShowReturnCreditNoteDialogAsync = async () =>
            await new ReturnCreditNoteWindow(new ReturnCreditNoteViewModel()).ShowDialog<CreditNote?>(this);

        // Fermeture fenêtre
        vm.RequestCloseAction = () =>
        {
            // The flag must be set before Close runs so that OnWindowClosing does not intercept
            // it. Close is posted rather than called inline.
            _forceClose = true;
            Dispatcher.UIThread.Post(Close);
        };

        // Auto-focus sur l'affichage de la fenêtre
        void OnOpened(object? s, EventArgs e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (PosSearchBox != null) PosSearchBox.Focus();
            }, DispatcherPriority.Background);
            // The handler unsubscribes itself, so the search box is auto-focused only on the first
            // Opened.
            Opened -= OnOpened;
        }
        Opened += OnOpened;
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        var vm = DataContext as CashModePOSViewModel;
        if (vm == null) return;
        // Every key press counts as user activity before any shortcut is handled.
        vm.RegisterUserActivity();

        // Ctrl+L is checked before the switch. HasFlag means extra modifiers still match, so
        // Ctrl+Shift+L also locks.
        if (e.Key == Key.L && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            e.Handled = true;
            vm.LockPosCommand.Execute(null);
            return;
        }

        switch (e.Key)
        {
            case Key.F1:
                e.Handled = true;
                vm.RequestFocusSearchAction?.Invoke();
                break;
            case Key.F2:
                e.Handled = true;
                vm.OpenCustomerPickerCommand.Execute(null);
                break;
            case Key.F3:
                e.Handled = true;
                vm.IncrementSelectedLineCommand.Execute(null);
                break;
            case Key.F4:
                e.Handled = true;
                vm.DeleteSelectedLineCommand.Execute(null);
                break;
            case Key.F5:
                e.Handled = true;
                TxtGlobalDiscount.Focus();
                break;
            case Key.F6:
                e.Handled = true;
                TxtMontantRecu.Focus();
                break;
            case Key.F7:
                e.Handled = true;
                vm.HoldCartCommand.Execute(null);
                break;
            case Key.F8:
                e.Handled = true;
                vm.ViewPendingDraftsCommand.Execute(null);
                break;
            case Key.F9:
                e.Handled = true;
                vm.OpenReturnCreditNoteCommand.Execute(null);
                break;
            case Key.F10:
                e.Handled = true;
                // F10 is marked handled even when validation is not allowed, so the key never
                // reaches the focused control.
                if (vm.CanValidateSale)
                {
                    vm.ValidateSaleCommand.Execute(null);
                }
                break;
            case Key.F11:
                e.Handled = true;
                // The toggle goes only between FullScreen and Normal. From a maximized state, F11
                // goes to FullScreen, and pressing it again returns to Normal.
                WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
                break;
            case Key.F12:
                e.Handled = true;
                vm.OpenPriceCheckCommand.Execute(null);
                break;
            // Enter is intercepted only while the success screen is visible; otherwise it falls
            // through to the focused control.
            case Key.Enter when vm.IsSaleSuccessVisible:
                e.Handled = true;
                vm.NewSaleCommand.Execute(null);
                break;
            case Key.Escape:
                e.Handled = true;
                // Escape starts a new sale from the success screen and otherwise asks the view
                // model to quit cash mode.
                if (vm.IsSaleSuccessVisible)
                    vm.NewSaleCommand.Execute(null);
                else
                    vm.QuitCashModeCommand.Execute(null);
                break;
        }
            }


        /// <summary>
        /// In this async void handler, Cancel is set before the first await because the close
        /// decision is taken when the handler first returns. The real close comes later through
        /// Close() with _forceClose raised.
        /// </summary>
        private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
        {
            if (_forceClose) return; // lock écran déclenché programmatiquement

            var vm = DataContext as CashModePOSViewModel;
            if (vm != null && vm.CartLines.Count > 0)
            {
                e.Cancel = true;
                // A missing delegate counts as "cancel". Any answer other than "hold" or "discard"
                // leaves the window open with the cart intact.
                var choice = await (vm.ShowQuitChoicesDialogAsync?.Invoke() ?? Task.FromResult("cancel"));
                if (choice == "hold")
                {
                    // The cart is held and awaited before the forced close, so closing happens
                    // only after holding completes.
                    await vm.HoldCartAsync();
                    _forceClose = true;
                    Close();
                }
                else if (choice == "discard")
                {
                    // Discarding also clears the recovery snapshot, so the abandoned cart is not
                    // offered again later.
                    vm.CartLines.Clear();
                    PosCartRecoveryService.ClearSnapshot();
                    _forceClose = true;
                    Close();
                }
            }
        }

    private void ToggleCustomerDisplay(CashModePOSViewModel vm)
    {
        if (_customerDisplayWindow != null)
        {
            CloseCustomerDisplay();
            vm.IsCustomerDisplayOpen = false;
            return;
        }

        _customerDisplayWindow = new CustomerDisplayWindow(vm);
        // When the display window is closed on its own, this handler clears the field and the view
        // model flag so that the next toggle opens a fresh one.
        _customerDisplayWindow.Closed += (_, _) =>
        {
            _customerDisplayWindow = null;
            vm.IsCustomerDisplayOpen = false;
        };
        _customerDisplayWindow.Show();
        vm.IsCustomerDisplayOpen = true;
    }

    private void CloseCustomerDisplay()
    {
        if (_customerDisplayWindow == null) return;
        try
        {
            var displayWindow = _customerDisplayWindow;
            // The field is nulled before Close, so the Closed handler and any later toggle already
            // see the display as gone. Exceptions from Close are swallowed.
            _customerDisplayWindow = null;
            displayWindow.Close();
        }
        catch
        {
            // La fenêtre peut déjà être fermée par l'utilisateur.
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (_attachedVm != null)
        {
            // The handler is unhooked so the view model no longer calls back into a closed window.
            _attachedVm.PropertyChanged -= OnViewModelPropertyChanged;
            _attachedVm = null;
        }
        // The customer display never outlives this window.
        CloseCustomerDisplay();
        (DataContext as CashModePOSViewModel)?.StopSessionTracking();
    }

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        // The first arrow state is computed once the initial layout has produced real Extent and
        // Viewport sizes.
        Dispatcher.UIThread.Post(UpdateCategoryArrows, DispatcherPriority.Loaded);
    }

    private void OnCategoriesLeftClick(object? sender, RoutedEventArgs e)
    {
        ScrollCategories(-1);
    }

    private void OnCategoriesRightClick(object? sender, RoutedEventArgs e)
    {
        ScrollCategories(1);
    }

    private void OnCategoriesScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        UpdateCategoryArrows();
    }

    private void OnCategoriesSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateCategoryArrows();
    }

    private void OnCategoriesPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // The dominant axis is used. A delta of (0.3, -1) takes -1, so vertical wheels scroll the
        // strip horizontally.
        var delta = Math.Abs(e.Delta.Y) >= Math.Abs(e.Delta.X) ? e.Delta.Y : e.Delta.X;
        if (delta == 0)
        {
            return;
        }

        // Each wheel unit moves 80 px. A delta of -1 (wheel down) gives offset + 80, which moves
        // right. The event is marked handled so no outer scroller also reacts.
        SetCategoryOffset(PosCategoriesScroll.Offset.X - delta * 80);
        e.Handled = true;
    }

    private void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // The method returns early while the named controls are still null.
        if (PosMainGrid == null || PosSearchBorder == null || PosClockPanel == null)
        {
            return;
        }

        // The action buttons have their own row under the search box (Layout.axaml); under 1380 px
        // wide, the cashier's name is hidden (the rounding and price-tier controls stay).
        var stackedLayout = e.NewSize.Width < 1380;
        // Below 1380 px wide the clock panel is hidden. At 1366 px it disappears, and at 1400 px
        // it shows.
        PosClockPanel.IsVisible = !stackedLayout;

        // Sur écran limité (hauteur < 860), on dégrade en scroll interne.
        var verticalRoom = e.NewSize.Height >= 860;
        // At 860 px or more, the outer cart scroll is disabled and the line list is uncapped.
        // Below that, the outer cart scrolls and the line list is capped at 220 px.
        PosCartScroll.VerticalScrollBarVisibility = verticalRoom
            ? ScrollBarVisibility.Disabled
            : ScrollBarVisibility.Auto;
        PosCartLinesScroll.MaxHeight = verticalRoom ? double.PositiveInfinity : 220;
    }
}
