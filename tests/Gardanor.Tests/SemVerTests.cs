// The version order the update check decides on.
namespace Gardanor.Tests;

public class SemVerTests
{
    /// <summary>
    /// Parts compare as numbers, so 1.10.0 beats 1.9.3, while 1.0.0 is not newer than 1.0, nor
    /// 1.0.1-beta than 1.0.1.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.3", true)]
    [InlineData("2.0", "1.99.99", true)]
    [InlineData("1.0.1-beta", "1.0.1", false)]
    [InlineData("1.0.0", "1.0", false)]
    [InlineData("1.2.0+abc", "1.2.1", false)]
    public void NewerComparesNumericPartsFromTheLeft(string a, string than, bool newer) => Assert.Equal(newer, SemVer.Newer(a, than));
}
