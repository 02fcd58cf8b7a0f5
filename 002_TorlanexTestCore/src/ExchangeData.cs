namespace Torlanex.TestCore
{
}
