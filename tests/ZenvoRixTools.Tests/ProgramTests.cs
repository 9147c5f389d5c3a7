/*
 * Runs the program's entry point against the sample site and checks that its console output is the
 * query XML followed by the matching titles. Console output is redirected into a StringWriter for
 * the call and then restored.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace ZenvoRix.Tools.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ProgramPrintsTheQueryAndTheMatchingTitles()
        {
            // Opening the sample site first points SPSITE_DATA at the sample data for Main.
            Assert.NotNull(SampleSite.Web);
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The assembly is loaded by name and Main is given an empty argument array.
                Assembly.Load("003_Test").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                // Restored even if Main throws, so later tests still write to the real console.
                Console.SetOut(console);
            }
            // Trim removes any '\r', so the comparison holds with either line ending. The XML
            // declaration and blank lines are dropped.
            string[] lines = output.ToString().Split('\n').Select(l => l.Trim())
                .Where(l => l != "" && !l.StartsWith("<?xml")).ToArray();
            Assert.Equal(new[]
            {
                "<Query>", "<Where>", "<Contains>", "<FieldRef Name=\"Title\" />", "<Value Type=\"Text\">4</Value>",
                "</Contains>", "</Where>", "</Query>", "<ViewFields>", "</ViewFields>",
                "Alpha 4", "Gamma 14", "Delta 4", "Box 4", "Zeta 42", "Iota 4"
            }, lines);
        }
    }
}
