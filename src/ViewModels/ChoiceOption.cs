namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Un choix de liste déroulante : la valeur enregistrée et le libellé affiché.</summary>
public sealed record ChoiceOption(string Value, string Label)
{
    public override string ToString() => Label;
}
