namespace Zalnovel.Model
{
    /// <summary>
    /// Доменный объект. Запись о продуккте.
    /// </summary>
    public class ProductInfo  {
        public string Name { get; set; }

        public string Copyright { get; set; }

        public string Version { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Признак активности. Истина -  признак активности
        /// </summary>
        public bool IsEnabled { get; set; }
    }
}
