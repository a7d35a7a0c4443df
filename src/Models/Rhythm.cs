using System.Collections.Generic;

namespace BelbeZa.Haushaltsplan.Models
{
    /// <summary>A payment cycle. Planning always happens per month, but an amount rarely arrives
    /// that often: a car tax is yearly, a car insurance half-yearly, a boiler service quarterly.
    /// The rhythm states how often the position actually occurs; the amount is what one instalment
    /// costs. That keeps the typed number recognisable - 180,00 EUR stays 180,00 EUR - while the
    /// month it is budgeted for comes out at the right fraction.</summary>
    public sealed class Rhythm
    {
        /// <summary>One instalment spans this many months: 1 = monthly, 3 = quarterly, 6 = half-yearly, 12 = yearly.</summary>
        public int Months { get; set; }
        /// <summary>
        /// German label shown in selection lists.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The only four cycles Money.Monthly accepts; a new entry here also needs a case there, or
        /// Monthly will throw.
        /// </summary>
        public static readonly List<Rhythm> All = new List<Rhythm>
        {
            new Rhythm { Months = 1, Name = "monatlich" },
            new Rhythm { Months = 3, Name = "vierteljährlich" },
            new Rhythm { Months = 6, Name = "halbjährlich" },
            new Rhythm { Months = 12, Name = "jährlich" }
        };
    }
}
