using System;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Pos
{
    public static class CashRoundingHelper
    {
        /// <summary>
        /// Zero means no rounding; any other value is mapped to zero by NormalizeStep.
        /// </summary>
        public static readonly int[] SupportedSteps = { 0, 5, 25, 50 };
        public const string ModeNearest = "Nearest";
        public const string ModeDown = "Down";

        public static int NormalizeStep(int step)
        {
            // Unsupported steps, negative ones included, turn rounding off rather than throwing.
            return step == 5 || step == 25 || step == 50 ? step : 0;
        }

        public static string NormalizeMode(string? mode)
        {
            // Anything other than "Down", null included, rounds to the nearest step.
            return string.Equals(mode, ModeDown, StringComparison.OrdinalIgnoreCase) ? ModeDown : ModeNearest;
        }

        /// <summary>
        /// Calcule le montant arrondi en espèces.
        /// Ne modifie jamais une valeur non renseignée ou nulle : l'appelant doit
        /// n'invoquer cette méthode que pour un montant saisi explicitement.
        /// </summary>
        public static (decimal amount, decimal adjustment) Compute(decimal amount, int step, string mode = ModeNearest)
        {
            var normalizedStep = NormalizeStep(step);
            // The check "<= 1" matters only for step 0 once normalized; zero and negative amounts
            // come back unchanged with no adjustment.
            if (normalizedStep <= 1 || amount <= 0m)
            {
                return (amount, 0m);
            }

            // Down: 1 237 with step 25 gives 1 225 and an adjustment of -12. Nearest: 1 237.5 with
            // step 25 gives 49.5, rounded away from zero to 50, so 1 250 and +12.5.
            var rounded = string.Equals(NormalizeMode(mode), ModeDown, StringComparison.OrdinalIgnoreCase)
                ? Math.Floor(amount / normalizedStep) * normalizedStep
                : Math.Round(amount / normalizedStep, MidpointRounding.AwayFromZero) * normalizedStep;
            return (rounded, rounded - amount);
        }

        /// <summary>Libellé signé de l'ajustement dû à l'arrondi.</summary>
        public static string FormatAdjustment(decimal adjustment)
        {
            if (adjustment == 0m)
            {
                return AppConfig.FormatAmount(0m);
            }

            // The sign comes from this prefix and the amount is formatted as a magnitude, so
            // FormatAmount never receives a negative value.
            return (adjustment > 0m ? "+ " : "- ") + AppConfig.FormatAmount(Math.Abs(adjustment));
        }
    }
}
