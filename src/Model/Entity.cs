namespace Zalnovel.Model
{
    /// <summary>
    /// Идентификация и описание объекта стуктурированного текста
    /// </summary>
    public class Entity : IEntity
    {
        /// <summary>
        /// Имя объекта. Должен быть уникальным в рамках проекта.
        /// </summary>
        public string Name { get; set; }
    }
}
