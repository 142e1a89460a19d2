/*
 * Checks that a new FunkyType reports Funky as the string "2".
 */
using Xunit;

public class FunkyTypeTests
{
    [Fact]
    public void NewFunkyTypeIsTwo()
    {
        Assert.Equal("2", new FunkyType().Funky);
    }
}
