/*
 * Builds in code the templates for the window's item lists: a single-row panel and a card button
 * for choosing a document type, a row for a customer, and a plain text label. Each data template
 * makes new controls per item and binds them by property-name strings, so each item object must
 * expose the named properties. Only the document-type button calls back into the window, through
 * the view model's selection command. Colours and icons that come from resources are followed as
 * observables, so they change when those resources change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.ViewModels;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class CreateSalesDocumentWindow : Window
    {
        /// <summary>
        /// Rows = 1 puts every item in one row, and the UniformGrid gives each an equal column:
        /// with three document types, each button gets a third of the width.
        /// </summary>
        private static ITemplate<Panel?> CreateDocumentTypePanelTemplate()
        {
            return new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });
        }

        /// <summary>
        /// Each item becomes one button with an icon tile and two text lines; all visual state,
        /// including the selected highlight, comes from the item's own Background, BorderBrush and
        /// icon properties.
        /// </summary>
        private static IDataTemplate CreateDocumentTypeItemTemplate()
        {
            return new FuncDataTemplate<object>((item, scope) =>
            {
                var button = new Button
                {
                    Margin = new Thickness(4, 0, 4, 0),
                    Padding = new Thickness(10, 8, 10, 8),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(8),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch
                };
                // The item's DataContext is the item itself, so the command is found on the
                // nearest ancestor Window's DataContext; that context must be a
                // CreateSalesDocumentViewModel, since nameof checks only the name.
                button.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(CreateSalesDocumentViewModel.SelectTypeCommand))
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
                });
                // The item's Type is passed as the command argument, so the view model learns
                // which document type was clicked.
                button.Bind(Button.CommandParameterProperty, new Binding("Type"));
                // Background and border are bound per item, so the item controls how a selected or
                // unselected card looks.
                button.Bind(TemplatedControl.BackgroundProperty, new Binding("Background"));
                button.Bind(TemplatedControl.BorderBrushProperty, new Binding("BorderBrush"));

                // The Auto column fits the 30-pixel tile plus its 9-pixel margin; the star column
                // takes the remaining width, and both text lines trim with an ellipsis inside it.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

                var iconBorder = new Border
                {
                    CornerRadius = new CornerRadius(7),
                    Width = 30,
                    Height = 30,
                    Margin = new Thickness(0, 0, 9, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(iconBorder, 0);
                iconBorder.Bind(Border.BackgroundProperty, new Binding("IconBackground"));

                var icon = new Avalonia.Controls.Shapes.Path
                {
                    Width = 14,
                    Height = 14,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("IconData"));
                icon.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new Binding("IconForeground"));
                iconBorder.Child = icon;
                grid.Children.Add(iconBorder);

                var texts = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 1
                };
                Grid.SetColumn(texts, 1);

                var title = new TextBlock
                {
                    FontWeight = FontWeight.Bold,
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                // The title colour comes from the TextPrimary resource rather than the item, so it
                // follows the window's resources.
                title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimary"));
                texts.Children.Add(title);

                var description = new TextBlock
                {
                    FontSize = 10,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                description.Bind(TextBlock.TextProperty, new Binding("Description"));
                description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextSecondary"));
                texts.Children.Add(description);

                grid.Children.Add(texts);
                button.Content = grid;
                return button;
            });
        }

        /// <summary>
        /// Shows each customer's DisplayName next to one shared user icon; the icon and its fill
        /// are resources, not item properties.
        /// </summary>
        private static IDataTemplate CreateCustomerItemTemplate()
        {
            return new FuncDataTemplate<object>((item, scope) =>
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };

                var icon = new Avalonia.Controls.Shapes.Path
                {
                    Width = 12,
                    Height = 12,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The icon geometry and colour are looked up from the IconUser and IconMuted
                // resources, relative to where the icon sits in the tree.
                icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, icon.GetResourceObservable("IconUser"));
                icon.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, icon.GetResourceObservable("IconMuted"));
                panel.Children.Add(icon);

                var name = new TextBlock
                {
                    FontWeight = FontWeight.Medium,
                    VerticalAlignment = VerticalAlignment.Center
                };
                name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                panel.Children.Add(name);

                return panel;
            });
        }

        /// <summary>
        /// Shows only the item's Name as bare text, for any item type that has that property.
        /// </summary>
        private static IDataTemplate CreateLabelItemTemplate()
        {
            return new FuncDataTemplate<object>((item, scope) =>
            {
                var label = new TextBlock();
                label.Bind(TextBlock.TextProperty, new Binding("Name"));
                return label;
            });
        }
    }
}
