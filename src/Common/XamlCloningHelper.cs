using System;
using Avalonia;
using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Common
{
    /// <summary>
    /// Copie d'un contrôle construit en code (icônes, pastilles) : même type, mêmes valeurs
    /// posées, enfants copiés à leur tour, pour poser le même visuel à deux endroits.
    /// </summary>
    public static class XamlCloningHelper
    {
        public static Control Clone(Control control)
        {
            var copy = (Control)Activator.CreateInstance(control.GetType())!;
            foreach (var property in AvaloniaPropertyRegistry.Instance.GetRegistered(control))
            {
                if (property.IsReadOnly || !control.IsSet(property)) continue;
                var value = control.GetValue(property);
                // Un contrôle n'a qu'un parent : l'enfant porté par une propriété est copié lui aussi.
                copy.SetValue(property, value is Control child ? Clone(child) : value);
            }
            copy.Classes.AddRange(control.Classes);
            if (control is Panel panel && copy is Panel panelCopy)
                foreach (var child in panel.Children)
                    panelCopy.Children.Add(Clone(child));
            return copy;
        }
    }
}
