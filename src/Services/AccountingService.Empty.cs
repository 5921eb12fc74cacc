namespace Mon_Gestionnaire_Pro.Services;

public static partial class AccountingService
{
}
