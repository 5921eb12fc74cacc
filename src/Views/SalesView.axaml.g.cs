using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class SalesView : UserControl
    {
        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
        internal Button SellerPerformanceButton;

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
        internal TextBlock QuoteKpiText;

        public SalesView()
        {
            InitializeComponent(true);
        }

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.2.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
            var nameScope = this.FindNameScope();
            SellerPerformanceButton = nameScope?.Find<Button>("SellerPerformanceButton");
            QuoteKpiText = nameScope?.Find<TextBlock>("QuoteKpiText");
        }
    }
}
