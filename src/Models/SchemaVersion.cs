using System;

namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>
    /// Journal des migrations appliquées au schéma. Chaque migration exécutée
    /// au démarrage y laisse une ligne — utile pour diagnostiquer une base
    /// qui aurait survécu à plusieurs mises à jour partielles.
    /// </summary>
    public class SchemaVersion
    {
        /// <summary>
        /// One row per applied migration.
        /// </summary>
        public int Version { get; set; }
        public DateTime Date { get; set; } = DateTime.Now;
        public string Description { get; set; } = string.Empty;

        /// <summary>Empreinte du SQL exécuté (utile pour vérifier qu'une même
        /// migration n'a pas été modifiée entre deux versions publiées).</summary>
        public string Checksum { get; set; } = string.Empty;
    }
}
