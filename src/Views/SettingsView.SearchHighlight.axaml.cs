using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Only the "Top" section scrolls back to the start; other section names do nothing here, and a
    /// missing scroll viewer is skipped.
    /// </summary>
    private void OnSectionReached(string section)
    {
        if (section == "Top") MainScrollViewer?.ScrollToHome();
    }

    /// <summary>从全局搜索结果跳转：等界面就绪后定位并高亮目标配置项。</summary>

    private void OnHighlightRequested(string name)
    {
        // Background priority defers Highlight until pending layout work has run, so the target
        // item can be located.
        Dispatcher.UIThread.Post(() => Highlight(name), DispatcherPriority.Background);
    }

    /// <summary>
    /// The timer is stopped first so the tick fires once, then the "highlight" class is removed and
    /// the reference cleared, so a later tick changes nothing.
    /// </summary>
    private void OnHighlightTimerTick(object? sender, EventArgs e)
    {
        _highlightTimer?.Stop();
        _highlighted?.Classes.Remove("highlight");
        _highlighted = null;
    }
}
