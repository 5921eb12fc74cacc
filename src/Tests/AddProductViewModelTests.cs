/*
 * Two xUnit tests build an AddProductViewModel prefilled with a label, category and unit, set
 * NewArticleType and run SaveCommand directly, as the window's Ctrl+Enter handler does. They then
 * read back the product with the largest Id in Db.Products and check the Type it was saved with.
 */
using System;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;
using Xunit;

namespace Mon_Gestionnaire_Pro.Tests;

public class AddProductViewModelTests
{
    [Fact]
    public void CreateDefaultProduct_ArticleType_IsVariant()
    {
        // Simuler la création d'un produit depuis la modale
        var vm = new AddProductViewModel(
            prefilledLibelle: "T-shirt stagiaire",
            selectedCategory: "Sous-traités",
            selectedUnit: "u");

        // Changer en "Variante"
        vm.NewArticleType = "Variante";
        vm.SaveCommand.Execute(null);

        // Le produit créé doit avoir Type = ARTICLE_VARIANT
        var created = Db.Products.OrderByDescending(p => p.Id).FirstOrDefault();
        Assert.NotNull(created);
        Assert.Equal(ProductPrices.ARTICLE_VARIANT, created!.Type);
    }

    [Fact]
    public void CreateDefaultProduct_ArticleType_IsSimple()
    {
        var vm = new AddProductViewModel(
            prefilledLibelle: "Produit simple",
            selectedCategory: "Défaut",
            selectedUnit: "u");

        vm.NewArticleType = "Simple";
        vm.SaveCommand.Execute(null);

        var created = Db.Products.OrderByDescending(p => p.Id).FirstOrDefault();
        Assert.NotNull(created);
        // A "Simple" article is expected to be stored with the literal Type "famille", not a
        // ProductPrices constant.
        Assert.Equal("famille", created!.Type);
    }
}
