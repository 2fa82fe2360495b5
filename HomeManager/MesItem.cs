namespace HomeManager
{
    /// <summary>
    /// Ítem del combo Mes que guarda el número y el nombre
    /// para mostrarse en el ComboBox pero usar el número en la base de datos.
    /// </summary>
    internal class MesItem
    {
        public int Numero     { get; }
        public string Nombre  { get; }

        public MesItem(int numero, string nombre)
        {
            Numero = numero;
            Nombre = nombre;
        }

        /// <summary>
        /// The ComboBox displays an item through ToString, so the name is shown while Numero stays
        /// available for storage.
        /// </summary>
        public override string ToString() => Nombre;
    }
}
