using System;

namespace LuaEngine
{
    /// <summary>
    /// A script variable kept in the "persistantVariables" collection of the engine's database
    /// </summary>
    public class PersistantVariable
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }
        public string DataType { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Nullable, unlike CreatedAt and UpdatedAt, so an unset deletion time reads null rather
        /// than DateTime.MinValue.
        /// </summary>
        public DateTime? DeletedAt { get; set; }
    }
}
