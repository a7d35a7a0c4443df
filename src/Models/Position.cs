namespace BelbeZa.Haushaltsplan.Models
{
    /// <summary>One position of the budget plan, assigned to one category.</summary>
    public sealed class Position
    {
        public int Id { get; set; }
        public int CategoryId { get; set; }
        public string Label { get; set; }
        public string FieldKey { get; set; }

        /// <summary>
        /// Copied from the category so lists can show and group positions without a separate
        /// lookup.
        /// </summary>
        public string CategoryName { get; set; }
        public string CategoryCode { get; set; }
        /// <summary>
        /// Income or expense, taken from the position's category.
        /// </summary>
        public GroupKind Kind { get; set; }

        public int SortOrder { get; set; }
    }
}
