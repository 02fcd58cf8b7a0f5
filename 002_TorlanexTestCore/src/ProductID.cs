namespace Torlanex.TestCore
{
    /// <summary>
    /// Product ids of the units; none needs its own handling yet.
    /// </summary>
    public enum ProductID
    {
    }
}
