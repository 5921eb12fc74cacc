/*
 * Pairs a register code with a name, displayed as "Name (Code)".
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services
{
    public sealed record CashRegisterPreset(string Code, string Name)
    {
        public override string ToString() => $"{Name} ({Code})";
    }
}
