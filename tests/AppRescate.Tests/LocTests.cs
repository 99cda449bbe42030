using AppRescate.Services;
using Xunit;

namespace AppRescate.Tests;

public class LocTests
{
    [Fact]
    public void TheSharedInstanceStarts() => Assert.Contains(Loc.I.Current, Loc.Languages);
}
