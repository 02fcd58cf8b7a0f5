namespace Torlanex.TestCore.Customization
{
    public partial class NordaliaCustomization
    {
    }
}
