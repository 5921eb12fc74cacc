using System;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Marque les propriétés du modèle échangées avec l'interface comme des quantités
/// numériques.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class QuantityColumnAttribute : Attribute
{
}
