/*
 * Holds one user alert or greeting row and derives display values from it: labels for type and
 * repetition obtained by passing keys to IdiomaHelper.T, an icon per type, and due-state flags
 * computed against the current clock. EstaVencida compares FechaAviso with the full current time.
 * VenceHoy, VenceEn and DiasRestantes compare dates only. Every flag except DiasRestantes is false
 * once Leida is set. DiasRestantesDescripcion chains these checks in a fixed order to pick a
 * single label. Unknown Tipo or Repeticion values fall back to the App_Desconocido key and a pin
 * icon, and types 3 and 6 share the same card icon.
 */
using System;
using HomeManager.Helpers;

namespace HomeManager.Models
{
    /// <summary>
    /// Representa una alerta o felicitacion gestionada por el usuario.
    /// </summary>
    public class Alerta
    {
        // ─── Propiedades ──────────────────────────────────────────────

        public int IdAlerta { get; set; }
        public int IdTenant { get; set; }
        public int IdUsuario { get; set; }
        public int? IdAmbito { get; set; }

        /// <summary>1=Cumpleaños, 2=SantoNombre, 3=Pago, 4=Saldo, 5=Otro, 6=TarjetaFechaUso</summary>
        public int Tipo { get; set; }

        /// <summary>Mensaje libre opcional del usuario.</summary>
        public string? Mensaje { get; set; }
        public string Titulo { get; set; } = string.Empty;

        /// <summary>
        /// Time of day matters only to EstaVencida; the other checks use FechaAviso.Date. So
        /// VenceEn(3) is true for unread dates from today through today plus three days, inclusive.
        /// VenceEn(0) is true only for today, and any negative dias makes the upper bound fall
        /// before today, so the result is never true.
        /// </summary>
        public DateTime FechaAviso { get; set; }

        /// <summary>0=UnaVez ... 10=Personalizada</summary>
        public int Repeticion { get; set; }
        public int? IntervaloDias { get; set; }
        public int? DiaSemana { get; set; }
        public int? DiaDelMes { get; set; }
        public DateTime? FechaFinRepeticion { get; set; }

        public bool Leida { get; set; }
        public bool Activa { get; set; }
        public int? IdReferenciaFK { get; set; }
        public string? TipoReferencia { get; set; }
        public DateTime FechaCreacion { get; set; }

        // ─── Propiedades de navegación ────────────────────────────────
        public Usuario? Usuario { get; set; }
        public Ambito? Ambito { get; set; }

        // ─── Campos calculados ────────────────────────────────────────

        /// <summary>Nombre del tipo de alerta en texto.</summary>
        public string TipoDescripcion => Tipo switch
        {
            1 => IdiomaHelper.T("Alt_TipoCumple"),
            2 => IdiomaHelper.T("Alt_TipoSanto"),
            3 => IdiomaHelper.T("Alt_TipoPago"),
            4 => IdiomaHelper.T("Alt_TipoSaldo"),
            5 => IdiomaHelper.T("Alt_TipoRecordatorio"),
            6 => IdiomaHelper.T("Alt_TipoTarjeta"),
            _ => IdiomaHelper.T("App_Desconocido")
        };

        /// <summary>Descripción de la repetición en texto.</summary>
        public string RepeticionDescripcion => Repeticion switch
        {
            0  => IdiomaHelper.T("Alt_RepUnaVez"),
            1  => IdiomaHelper.T("Alt_RepDiaria"),
            2  => IdiomaHelper.T("Alt_RepSemanal"),
            3  => IdiomaHelper.T("Alt_RepQuincenal"),
            4  => IdiomaHelper.T("Alt_RepMensual"),
            5  => IdiomaHelper.T("Alt_RepBimestral"),
            6  => IdiomaHelper.T("Alt_RepTrimestral"),
            7  => IdiomaHelper.T("Alt_RepCuatrimestral"),
            8  => IdiomaHelper.T("Alt_RepSemestral"),
            9  => IdiomaHelper.T("Alt_RepAnual"),
            10 => IdiomaHelper.T("Alt_RepPersonalizada"),
            _  => IdiomaHelper.T("App_Desconocido")
        };

        /// <summary>Icono según el tipo de alerta.</summary>
        public string IconoTipo => Tipo switch
        {
            1 => "🎂",
            2 => "⛪",
            3 => "💳",
            4 => "⚠\uFE0F",
            5 => "🔔",
            6 => "💳",
            _ => "📌"
        };

        /// <summary>¿La alerta está vencida (fecha pasada sin leer)?</summary>
        public bool EstaVencida =>
            FechaAviso < DateTime.Now && !Leida;

        /// <summary>¿La alerta vence hoy?</summary>
        public bool VenceHoy =>
            FechaAviso.Date == DateTime.Today && !Leida;

        /// <summary>¿La alerta vence en los próximos N días?</summary>
        public bool VenceEn(int dias) =>
            FechaAviso.Date <= DateTime.Today.AddDays(dias)
            && FechaAviso.Date >= DateTime.Today
            && !Leida;

        /// <summary>Días que faltan hasta la alerta (negativo si ya venció).</summary>
        public int DiasRestantes =>
            (FechaAviso.Date - DateTime.Today).Days;

        /// <summary>Texto amigable de los días restantes.</summary>
        public string DiasRestantesDescripcion
        {
            get
            {
                // Order matters here: an unread alert set for earlier today already counts as
                // overdue through EstaVencida, so it gets Alt_Vencida and never reaches the today
                // label. Alt_Hoy is shown only for an unread alert due later today.
                if (EstaVencida) return IdiomaHelper.T("Alt_Vencida");
                if (VenceHoy) return IdiomaHelper.T("Alt_Hoy");
                // DiasRestantes is recomputed from the clock on each read; only a value of exactly
                // 1 gets the tomorrow label.
                if (DiasRestantes == 1) return IdiomaHelper.T("Alt_Maniana");
                // With FechaAviso three days ahead, DiasRestantes is 3 and the Alt_EnDias format
                // gets 3 as its single argument. A date ten days ahead falls through to the
                // dd/MM/yyyy text.
                if (DiasRestantes <= 7) return string.Format(IdiomaHelper.T("Alt_EnDias"), DiasRestantes);
                return FechaAviso.ToString("dd/MM/yyyy");
            }
        }

        /// <summary>
        /// Matches two exact values with ordinal, case-sensitive comparison; a null TipoReferencia
        /// gives false.
        /// </summary>
        public bool EsAlertaCierre =>
            TipoReferencia == "CierreCredito" ||
            TipoReferencia == "PagoCredito";
    }
}
