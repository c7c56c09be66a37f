using System;
using System.IO;
using System.Threading.Tasks;
using ManicTime.Client.Win.Migrator;
using ManicTime.Client.Win.Migrator.CommandLineParsing;
using Xunit;

public class MigratorTests
{
    [Fact]
    public void ParserTakesTheCommandFirstAndKnownParametersIgnoringCase()
    {
        // The first argument is the command even when it looks like a parameter. Keys come back in
        // the spelling of the known list, and a repeated parameter keeps its first value. Unknown
        // names are dropped, and so is a trailing -password with no value left to take.
        var result = CommandLineParser.Parse(
            new[] { "-dataDir", "-DATADIR", "first", "-unknown", "-PROFILER", "-dataDir", "second", "-password" },
            CommandLineParameters.All);

        Assert.Equal("-dataDir", result.Command);
        Assert.Equal("first", result.Parameters["-dataDir"]);
        Assert.Equal(string.Empty, result.Parameters["-profiler"]);
        Assert.False(result.Parameters.ContainsKey("-password"));
        Assert.Equal(2, result.Parameters.Count);
        Assert.Null(CommandLineParser.Parse(new string[0], CommandLineParameters.All));
    }

    [Fact]
    public void ValueTakingParameterConsumesTheNextArgument()
    {
        // A parameter that takes a value consumes the next argument even when that argument is
        // itself a parameter name.
        var result = CommandLineParser.Parse(new[] { "migrate", "-dataDir", "-logsDir", "x" }, CommandLineParameters.All);

        Assert.Equal("-logsDir", result.Parameters["-dataDir"]);
        Assert.False(result.Parameters.ContainsKey("-logsDir"));
    }

    [Theory]
    [InlineData()]
    [InlineData("export", "-dataDir", "x")]
    public async Task MainPrintsTheUsageForNoOrAnUnknownCommand(params string[] args)
    {
        var error = new StringWriter();
        // Console.Error is process-wide, so it is put back in finally even when the assertion
        // fails.
        var previous = Console.Error;
        Console.SetError(error);
        try
        {
            Assert.Equal(1, await Program.Main(args));
        }
        finally
        {
            Console.SetError(previous);
        }

        Assert.Contains("usage: migrate -sourceDatabaseFile FILE -password KEY", error.ToString());
    }
}
