/*
 * Checks that RelayCommand passes the Execute argument to its action, and that CanExecute returns
 * the predicate's answer for the argument it is given.
 */
using AISuperBuild.Commands;
using Xunit;

namespace AISuperBuild.Tests;

public class RelayCommandTests
{
    [Fact]
    public void RunsWithParameterAndHonoursCanExecute()
    {
        object? seen = null;
        var cmd = new RelayCommand(p => seen = p, p => p is int);
        Assert.False(cmd.CanExecute("x"));
        Assert.True(cmd.CanExecute(1));
        cmd.Execute(1);
        Assert.Equal(1, seen);
    }
}
