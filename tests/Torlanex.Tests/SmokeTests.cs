using Xunit;
namespace Torlanex.Tests { public class SmokeTests { [Fact] public void Runs() { Assert.True(true); } } }
