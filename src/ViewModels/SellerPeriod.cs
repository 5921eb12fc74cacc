/*
 * Represents a month of a year, displayed as the French month name and year. For example, Mois 3
 * gives "Mars" plus the year.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

public sealed record SellerPeriod(int Annee, int Mois)
{
    public string Label
    {
        get
        {
            var m = new DateTime(Annee, Mois, 1).ToString("MMMM yyyy",
                System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));
            // The first letter is capitalized because the French culture formats month names in
            // lowercase.
            return char.ToUpper(m[0], System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + m[1..];
        }
    }

    public override string ToString() => Label;
}
