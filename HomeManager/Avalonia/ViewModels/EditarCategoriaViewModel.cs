using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HomeManager.Helpers;
using HomeManager.Models;
using HomeManager.Services;

namespace HomeManager.Avalonia.ViewModels
{
    public partial class EditarCategoriaViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplies the current Ambito and Usuario, which are read when loading the parent list and
        /// again when saving.
        /// </summary>
        private readonly MainWindowViewModel _main;
        /// <summary>
        /// Null puts the editor in create mode; otherwise it is in edit mode, and Guardar writes
        /// the form values straight into this same instance before calling the service.
        /// </summary>
        private readonly Categoria? _categoriaOriginal;
        /// <summary>
        /// Called after a successful save or on cancel, so the caller can close the editor.
        /// </summary>
        private readonly Action _onCerrado;

        public string Titulo => _categoriaOriginal != null
            ? IdiomaHelper.T("Cat_EditarTitulo")
            : IdiomaHelper.T("Cat_NuevaTitulo");

        [ObservableProperty] private string _nombre    = string.Empty;
        [ObservableProperty] private FiltroItem? _tipoSeleccionado;
        [ObservableProperty] private FiltroItem? _padreSeleccionado;
        [ObservableProperty] private string _icono     = string.Empty;
        [ObservableProperty] private string _color     = string.Empty;
        [ObservableProperty] private bool _mostrarGaleria = false;
        [ObservableProperty] private bool _guardando   = false;
        [ObservableProperty] private string _mensajeError = string.Empty;

        /// <summary>
        /// The Ids 1, 2 and 3 are the values stored in Categoria.Tipo, and Guardar falls back to 1
        /// when nothing is selected.
        /// </summary>
        public ObservableCollection<FiltroItem> Tipos { get; } = new()
        {
            new(1, IdiomaHelper.T("Cat_TipoGasto")),
            new(2, IdiomaHelper.T("Cat_TipoIngreso")),
            new(3, IdiomaHelper.T("Cat_TipoAmbos")),
        };

        /// <summary>
        /// Once CargarPadres gets past its Ambito check, index 0 holds a placeholder with Id 0,
        /// which Guardar turns into a null IdCategoriaPadre.
        /// </summary>
        public ObservableCollection<FiltroItem> CategoriasPadre { get; } = new();

        /// <summary>
        /// Fixed groups of icons shown while MostrarGaleria is true; picking one goes through
        /// SeleccionarEmoji into Icono.
        /// </summary>
        public IReadOnlyList<EmojiGrupo> GruposEmoji { get; } = new[]
        {
            new EmojiGrupo("🏠 Hogar", new[]{"🏠","🏡","🔑","💡","🛋","🧹","🛁","🪟","🛏","🚪","🧺","🔌"}),
            new EmojiGrupo("🍕 Alimentación", new[]{"🍕","🍔","🥗","🍣","🍜","☕","🍺","🛒","🥐","🍎","🥩","🧃"}),
            new EmojiGrupo("🚗 Transporte", new[]{"🚗","🚕","🚌","🚂","✈️","🚴","⛽","🅿️","🛵","🚢","🚐","🚁"}),
            new EmojiGrupo("💊 Salud", new[]{"💊","🏥","🩺","💪","🧘","👓","🦷","🏋","🩻","💉","🩹","😷"}),
            new EmojiGrupo("🎓 Educación", new[]{"🎓","📚","📝","🖊","🖥","📐","🔬","🎨","🖋","📖","🗒","✏️"}),
            new EmojiGrupo("🎭 Ocio", new[]{"🎭","🎬","🎮","🎵","📺","📱","🎲","⚽","🎾","🎸","🏊","🎯"}),
            new EmojiGrupo("💰 Finanzas", new[]{"💰","💳","🏦","📈","💸","🪙","💹","🏧","📉","🧾","💵","💴"}),
            new EmojiGrupo("🛍 Compras", new[]{"👕","👗","👟","👒","🛍","💄","🎁","📦","👜","🕶","👠","⌚"}),
            new EmojiGrupo("🌿 Naturaleza", new[]{"🌿","🌱","🌺","🌍","⚡","💧","🌊","☀️","🌙","❄️","🔥","🌈"}),
            new EmojiGrupo("🐾 Mascotas", new[]{"🐶","🐱","🐠","🐾","🐦","🐇","🐹","🦜","🐢","🐕","🐈","🦮"}),
            new EmojiGrupo("💼 Trabajo", new[]{"💼","🔧","🔨","⚙️","📊","📋","✉️","☎️","🖨","📠","🗂","📌"}),
            new EmojiGrupo("🌐 Digital", new[]{"💻","📲","🖥","⌨️","🖱","📡","🔋","📀","💾","🎙","🎧","📷"}),
        };

        public EditarCategoriaViewModel(MainWindowViewModel main,
            Categoria? categoria,
            Action onCerrado)
        {
            _main             = main;
            // _categoriaOriginal is assigned before CargarPadres runs, because CargarPadres reads
            // it to leave the edited category out of the parent list.
            _categoriaOriginal = categoria;
            _onCerrado        = onCerrado;

            // The parent list is built before RellenarDesdeCategoria, since that method looks up
            // the saved parent inside CategoriasPadre.
            CargarPadres();
            TipoSeleccionado  = Tipos[0];

            if (categoria != null)
                RellenarDesdeCategoria(categoria);
        }

        private void CargarPadres()
        {
            // With no Ambito, this returns before anything is added, so CategoriasPadre stays
            // empty and PadreSeleccionado stays null.
            if (_main.Ambito == null) return;
            CategoriasPadre.Clear();
            CategoriasPadre.Add(new FiltroItem(0,
                "— " + IdiomaHelper.T("Cat_Padre") + " —"));

            // Only the root categories of the current Ambito are offered as parents, and the
            // category being edited is skipped so it cannot be its own parent.
            foreach (var c in CategoriaService
                .ObtenerRaices(_main.Ambito.IdAmbito))
            {
                if (_categoriaOriginal == null ||
                    c.IdCategoria != _categoriaOriginal.IdCategoria)
                    CategoriasPadre.Add(new FiltroItem(c.IdCategoria, c.Nombre));
            }

            PadreSeleccionado = CategoriasPadre[0];
        }

        private void RellenarDesdeCategoria(Categoria c)
        {
            Nombre           = c.Nombre;
            // A stored Tipo outside 1 to 3 shows as the first option, Gasto.
            TipoSeleccionado = Tipos.FirstOrDefault(t => t.Id == c.Tipo) ?? Tipos[0];
            Icono            = c.Icono ?? string.Empty;
            Color            = c.Color ?? string.Empty;
            // A parent that is not among the loaded roots falls back to the placeholder, so saving
            // then clears it; for example, IdCategoriaPadre 7 missing from the list is saved as
            // null.
            PadreSeleccionado = c.IdCategoriaPadre.HasValue
                ? CategoriasPadre.FirstOrDefault(
                    p => p.Id == c.IdCategoriaPadre.Value) ?? CategoriasPadre[0]
                : CategoriasPadre[0];
        }

        [RelayCommand]
        private void ToggleGaleria() => MostrarGaleria = !MostrarGaleria;

        [RelayCommand]
        private void SeleccionarEmoji(string emoji)
        {
            // Choosing an icon also closes the gallery.
            Icono          = emoji;
            MostrarGaleria = false;
        }

        [RelayCommand]
        private async Task Guardar()
        {
            // An earlier error is cleared first, so a message from a previous attempt never stays
            // on screen.
            MensajeError = string.Empty;
            if (string.IsNullOrWhiteSpace(Nombre))
            {
                MensajeError = IdiomaHelper.T("Cat_ErrorNombre");
                return;
            }

            // Guardando stays true while the service call runs, and the finally block resets it
            // even if the call throws.
            Guardando = true;
            try
            {
                ResultadoOperacion resultado;

                if (_categoriaOriginal == null)
                {
                    // Text is trimmed and blank Icono or Color becomes null; a new category starts
                    // active with Orden 0.
                    var cat = new Categoria
                    {
                        IdTenant           = _main.Usuario.IdTenant,
                        IdAmbito           = _main.Ambito!.IdAmbito,
                        Nombre             = Nombre.Trim(),
                        Tipo               = TipoSeleccionado?.Id ?? 1,
                        IdCategoriaPadre   = PadreSeleccionado?.Id == 0
                            ? null : PadreSeleccionado?.Id,
                        Icono              = string.IsNullOrWhiteSpace(Icono) ? null : Icono.Trim(),
                        Color              = string.IsNullOrWhiteSpace(Color) ? null : Color.Trim(),
                        Activo             = true,
                        Orden              = 0
                    };
                    // Task.Run moves the synchronous service call off the UI thread, and the await
                    // brings control back before the result is used.
                    resultado = await Task.Run(() =>
                        CategoriaService.Crear(cat, _main.Usuario.IdUsuario));
                }
                else
                {
                    // In edit mode the original object is changed before Actualizar runs, so the
                    // caller's instance keeps the new values even when the update fails.
                    _categoriaOriginal.Nombre           = Nombre.Trim();
                    _categoriaOriginal.Tipo             = TipoSeleccionado?.Id ?? 1;
                    _categoriaOriginal.IdCategoriaPadre = PadreSeleccionado?.Id == 0
                        ? null : PadreSeleccionado?.Id;
                    _categoriaOriginal.Icono            = string.IsNullOrWhiteSpace(Icono)
                        ? null : Icono.Trim();
                    _categoriaOriginal.Color            = string.IsNullOrWhiteSpace(Color)
                        ? null : Color.Trim();
                    resultado = await Task.Run(() =>
                        CategoriaService.Actualizar(
                            _categoriaOriginal,
                            _main.Usuario.IdUsuario));
                }

                // On success the editor closes through the callback; otherwise the service message
                // is shown and the form stays open.
                if (resultado.Exitoso) _onCerrado();
                else MensajeError = resultado.Mensaje;
            }
            finally { Guardando = false; }
        }

        /// <summary>
        /// Closes without saving; nothing has been written to _categoriaOriginal, because that only
        /// happens in Guardar.
        /// </summary>
        [RelayCommand]
        private void Cancelar() => _onCerrado();
    }
}
