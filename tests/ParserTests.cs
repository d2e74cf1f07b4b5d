/*
 * Tests how Sakura parses a command script into a command_list: names, arguments as strings with
 * quotes removed, and a nested cmd_list for a braced block.
 */
using System.Linq;
using FWupdaterLibrary;
using Xunit;

public class ParserTests
{
    [Fact]
    public void ParsesNestedBlockCommentsAndQuotedArguments()
    {
        // Mixes \r\n and \n line ends, a whole-line comment and a trailing comment, none of which
        // may become commands.
        string script =
            "# a comment line\r\n" +
            "check_connect();\r\n" +
            "loop(2)\n" +
            "{\n" +
            "    show_message(\"Firmware update start.\");   # trailing comment\n" +
            "    write(\"0000\", \"0FFF\", \"1000\");\n" +
            "}\n";

        command_list list = new Sakura().parse(script);

        Assert.Equal(2, list.c_list.Count);
        command first = (command)list.c_list[0];
        Assert.Equal("check_connect", first.name);
        // A command without arguments has an empty arg_list, and without a block a null cmd_list.
        Assert.Empty(first.arguments.arg_list);
        Assert.Null(first.cmd_list);

        command loop = (command)list.c_list[1];
        Assert.Equal("loop", loop.name);
        // The loop count stays the string "2"; the parser does not convert values.
        Assert.Equal(new object[] { "2" }, loop.arguments.arg_list.ToArray());
        Assert.Equal(2, loop.cmd_list.c_list.Count);
        command message = (command)loop.cmd_list.c_list[0];
        Assert.Equal("show_message", message.name);
        Assert.Equal(new object[] { "Firmware update start." }, message.arguments.arg_list.ToArray());
        command write = (command)loop.cmd_list.c_list[1];
        Assert.Equal("write", write.name);
        Assert.Equal(new object[] { "0000", "0FFF", "1000" }, write.arguments.arg_list.ToArray());
    }

    [Fact]
    public void NameEndedBySemicolonAndCommaOrHashInQuotesAreKept()
    {
        // A name may end at a semicolon with no parentheses, and a comma or # inside quotes stays
        // part of the single argument.
        command_list list = new Sakura().parse("check_connect;\nshow_message(\"a,b # c\"); # comment\nstart();\n");

        Assert.Equal(new[] { "check_connect", "show_message", "start" }, list.c_list.Cast<command>().Select(c => c.name).ToArray());
        Assert.Equal(new object[] { "a,b # c" }, ((command)list.c_list[1]).arguments.arg_list.ToArray());
    }
}
