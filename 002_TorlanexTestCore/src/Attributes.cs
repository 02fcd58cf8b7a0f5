using System;

namespace Torlanex.TestCore
{
    /// <summary>
    /// Marks a step that always runs, whatever the selection says.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class MustExecuteAttribute : Attribute
    {
    }

    /// <summary>
    /// Names the test type (or types) a step belongs to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TestTypeAttribute : Attribute
    {
        public TestType Type { get; set; }
    }
}
