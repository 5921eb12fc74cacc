using Mon_Gestionnaire_Pro.ViewModels;
using ClosedXML.Excel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Mon_Gestionnaire_Pro.Views
{
}
