namespace Zalnovel.Model
{
    public class Descriptor : Entity
    {
        /// <summary>
        /// Цель компонента.
        /// </summary>
        public string Goal { get; set; }
        /// <summary>
        /// Поколение компонента.
        /// </summary>
        public int Generation { get; set; }
    }
}
