namespace BelbeZa.Haushaltsplan.Models
{
    /// <summary>A top-level group of the budget plan.</summary>
    public sealed class Category
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public GroupKind Kind { get; set; }
        public int SortOrder { get; set; }

        /// <summary>One text for lists and tabs: "A  Einnahmen".</summary>
        public string Title
        {
            // A negative Id shows only the name with no code, e.g. for entries that are not real
            // stored categories; otherwise code and name are joined by two spaces.
            get { return Id < 0 ? Name : Code + "  " + Name; }
        }
    }
}
