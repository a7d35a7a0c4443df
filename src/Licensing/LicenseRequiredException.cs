/*
 * An exception with a fixed German message for when an additional profile needs a license or an
 * upgrade; as an InvalidOperationException it is also caught by handlers for that base type.
 */
using System;

namespace BelbeZa.Haushaltsplan.Licensing
{
    public sealed class LicenseRequiredException : InvalidOperationException
    {
        public LicenseRequiredException() : base("Für dieses zusätzliche Profil ist eine Freischaltung oder Lizenzerweiterung erforderlich. Ein Profil ist kostenlos. Öffnen Sie Extras → Lizenz / Freischaltung.") { }
    }
}
