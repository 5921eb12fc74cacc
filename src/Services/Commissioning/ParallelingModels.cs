/*
 * Holds indicator data whose properties are set only at initialization: one shape pairs an
 * indicator with an external decimal, the other adds help text.
 */
namespace Mon_Gestionnaire_Pro.Services.Commissioning
{
    public sealed record ParallelInput(string Indicateur, decimal ValeurExterne);

    public sealed class ParallelIndicator
    {
        /// <summary>
        /// Unset text properties default to empty strings rather than null.
        /// </summary>
        public string Indicateur { get; init; } = string.Empty;
        public decimal ValeurLogiciel { get; init; }
        public string Aide { get; init; } = string.Empty;
    }
}
