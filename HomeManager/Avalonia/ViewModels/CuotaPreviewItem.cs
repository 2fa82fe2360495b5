using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace HomeManager.Avalonia.ViewModels
{
    /// <summary>
    /// Item individual en la preview de cuotas virtuales (reparto por reglas / asistido).
    /// </summary>
    public partial class CuotaPreviewItem : ObservableObject
    {
        public int IdMovimiento { get; set; }
        public int Numero { get; init; }
        public DateTime FechaPrevista { get; init; }
        /// <summary>
        /// Only Importe raises change notification, since it is the editable amount; the other
        /// values stay fixed while the preview is shown.
        /// </summary>
        [ObservableProperty]
        private decimal _importe;
        public bool EsPagada { get; set; }

        /// <summary>
        /// Day/month/year with slashes, e.g. 5 March 2025 becomes "05/03/2025".
        /// </summary>
        public string FechaTexto => FechaPrevista.ToString("dd/MM/yyyy");
        public string Etiqueta => $"Cuota {Numero}";
    }

}
