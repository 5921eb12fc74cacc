/*
 * Authentication outcome: success flag, user or error message, and method label.
 */
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
namespace Mon_Gestionnaire_Pro.Services.Pos;

public sealed record PosQuickAuthResult(bool Success, User? User, string? ErrorMessage, string MethodLabel);
