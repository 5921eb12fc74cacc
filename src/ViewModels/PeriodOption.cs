namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>Période proposée au choix ; <see cref="ToString"/> renvoie <see cref="Name"/> pour l'affichage.</summary>
    public class PeriodOption
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Lets a list show the period by name without an item template.
        /// </summary>
        public override string ToString() => Name;
    }
}
