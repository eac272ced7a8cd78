using Xunit;
namespace RenveZa.Tests { public class Smoke { [Fact] public void Fictional() { Assert.Equal(6, HealthReport.Fictional().Items.Length); } } }
