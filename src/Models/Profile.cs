/*
 * Holds a profile's numeric Id and display Name, without behaviour.
 */
namespace BelbeZa.Haushaltsplan.Models
{
    public sealed class Profile
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
