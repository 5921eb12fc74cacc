#pragma warning disable 1591

namespace Mon_Gestionnaire_Pro.Views {
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Data;
    using global::Avalonia.Data.Converters;
    using global::Avalonia.Data.Core;
    using global::Avalonia.Layout;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using global::Avalonia.Media;
    using global::Mon_Gestionnaire_Pro.Common;
    using global::Mon_Gestionnaire_Pro.Models;
    
    
    public partial class StockView : global::Avalonia.Controls.UserControl {
        
        private class XamlClosure_71
        {
            private static CompiledBindingExtension ArticleBinding<T>(
                string name,
                global::System.Func<SelectableArticle, T> getter,
                global::System.Action<SelectableArticle, T> setter = null,
                bool invert = false,
                IValueConverter converter = null,
                BindingMode mode = BindingMode.Default)
            {
                global::System.Action<object, object> setValue = null;
                if (setter != null)
                {
                    setValue = (o, v) => setter((SelectableArticle)o, (T)v);
                }
                
                var info = new ClrPropertyInfo(
                    name,
                    o => getter((SelectableArticle)o),
                    setValue,
                    typeof(T));
                
                var builder = new CompiledBindingPathBuilder();
                if (invert)
                {
                    builder = builder.Not();
                }
                
                var binding = new CompiledBindingExtension(builder.Property(info, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                binding.Mode = mode;
                if (converter != null)
                {
                    binding.Converter = converter;
                }
                return binding;
            }
            
            public static object Build_1(global::System.IServiceProvider prov)
            {
                // /Views/StockView.axaml:125,8
                var checkBox = new global::Avalonia.Controls.CheckBox
                {
                    [!ToggleButton.IsCheckedProperty] = ArticleBinding(
                        "IsSelected",
                        o => o.IsSelected,
                        (o, v) => o.IsSelected = v,
                        mode: BindingMode.TwoWay),
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                };
                return checkBox;
            }
            
            public static object Build_2(global::System.IServiceProvider prov)
            {
                // /Views/StockView.axaml:133,12
                var border = new global::Avalonia.Controls.Border
                {
                    Width = 36,
                    Height = 36,
                    CornerRadius = new global::Avalonia.CornerRadius(8,8,8,8),
                    ClipToBounds = true,
                    BorderThickness = new global::Avalonia.Thickness(1,1,1,1),
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                };
                border.Bind(global::Avalonia.Controls.Border.BackgroundProperty, border.GetResourceObservable("SurfaceSubtle"));
                border.Bind(global::Avalonia.Controls.Border.BorderBrushProperty, border.GetResourceObservable("BorderSubtle"));
                
                // /Views/StockView.axaml:157,24
                var initialeText = new global::Avalonia.Controls.TextBlock
                {
                    [!global::Avalonia.Controls.TextBlock.TextProperty] = ArticleBinding("InitialeArticle", o => o.InitialeArticle),
                    FontSize = 11,
                    FontWeight = global::Avalonia.Media.FontWeight.Bold,
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                    [!global::Avalonia.Visual.IsVisibleProperty] = ArticleBinding("HasArticleImage", o => o.HasArticleImage, invert: true)
                };
                initialeText.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, initialeText.GetResourceObservable("AccentText"));
                
                border.Child = new global::Avalonia.Controls.Panel {
                    // /Views/StockView.axaml:146,20
                    Children = {
                        new global::Avalonia.Controls.Image {
                            // /Views/StockView.axaml:147,24
                            [!global::Avalonia.Controls.Image.SourceProperty] = ArticleBinding(
                                "ArticleImage",
                                o => o.ArticleImage,
                                converter: (IValueConverter)global::Mon_Gestionnaire_Pro.Common.BitmapValueConverter.Instance),
                            Stretch = global::Avalonia.Media.Stretch.UniformToFill,
                            [!global::Avalonia.Visual.IsVisibleProperty] = ArticleBinding("HasArticleImage", o => o.HasArticleImage)
                        },
                        initialeText
                    }
                };
                return border;
            }
            
            public static object Build_3(global::System.IServiceProvider prov)
            {
                // /Views/StockView.axaml:175,20
                var articleText = new global::Avalonia.Controls.TextBlock
                {
                    [!global::Avalonia.Controls.TextBlock.TextProperty] = ArticleBinding("ArticleDisplay", o => o.ArticleDisplay),
                    FontWeight = global::Avalonia.Media.FontWeight.Bold,
                    FontSize = 12.5
                };
                articleText.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, articleText.GetResourceObservable("TextPrimary"));
                
                // /Views/StockView.axaml:176,20
                var secondaryText = new global::Avalonia.Controls.TextBlock
                {
                    [!global::Avalonia.Controls.TextBlock.TextProperty] = ArticleBinding("SecondaryText", o => o.SecondaryText),
                    FontSize = 11
                };
                secondaryText.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, secondaryText.GetResourceObservable("TextSecondary"));
                
                // /Views/StockView.axaml:178,20
                var lieuText = new global::Avalonia.Controls.TextBlock
                {
                    [!global::Avalonia.Controls.TextBlock.TextProperty] = ArticleBinding("LieuDisplay", o => o.LieuDisplay),
                    FontSize = 10.5,
                    [!global::Avalonia.Visual.IsVisibleProperty] = ArticleBinding("HasLieuDisplay", o => o.HasLieuDisplay)
                };
                lieuText.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, lieuText.GetResourceObservable("AccentText"));
                
                // /Views/StockView.axaml:172,16
                var stackPanel = new global::Avalonia.Controls.StackPanel {
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                    Spacing = 2,
                    Margin = new global::Avalonia.Thickness(6,0,6,0),
                    Children = {
                        articleText,
                        secondaryText,
                        lieuText
                    }
                };
                return stackPanel;
            }
            
            public static object Build_4(global::System.IServiceProvider prov)
            {
                // /Views/StockView.axaml:185,16
                var border = new global::Avalonia.Controls.Border
                {
                    [!global::Avalonia.Controls.Border.BackgroundProperty] = ArticleBinding("IdChipBackground", o => o.IdChipBackground),
                    CornerRadius = new global::Avalonia.CornerRadius(12,12,12,12),
                    Padding = new global::Avalonia.Thickness(10,3,10,3),
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                    Child = new global::Avalonia.Controls.TextBlock {
                        // /Views/StockView.axaml:200,20
                        [!global::Avalonia.Controls.TextBlock.TextProperty] = ArticleBinding("IdChip", o => o.IdChip),
                        [!global::Avalonia.Controls.TextBlock.ForegroundProperty] = ArticleBinding("IdChipForeground", o => o.IdChipForeground),
                        FontSize = 11,
                        FontWeight = global::Avalonia.Media.FontWeight.SemiBold
                    }
                };
                return border;
            }
        }
    }
}

#pragma warning restore 1591
