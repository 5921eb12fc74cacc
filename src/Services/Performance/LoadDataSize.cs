namespace Mon_Gestionnaire_Pro.Services.Performance;

/// <summary>Taille du jeu de données volumineux à générer (voir <see cref="LoadDataGenerator.PlanFor"/>).</summary>
public enum LoadDataSize
{
    Petit,
    Moyen,
    Grand
}
