/*
 * Represents one setting as an Id, a non-null Key and an optional Value.
 */
namespace Mon_Gestionnaire_Pro.Models
{
    public class AppSetting
    {
        public int Id { get; set; }
        public string Key { get; set; } = string.Empty;
        public string? Value { get; set; }
    }
}
