using System;

namespace Torlanex.Warpper
{
    /// <summary>
    /// A template stored on the unit, known by the GUID of its identity.
    /// </summary>
    public class TemplateIdentity
    {
        public Guid Identity { get; set; }
    }
}
