/*
 * Checks the function and unit CSV files through the program's own Others.LoadCSV, converting each
 * ArrayList row to a string array.
 */
using System.Collections;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SikiRaku;
using Xunit;

namespace SikiRaku.Tests
{
    /// <summary>The function and unit lists, loaded as the program loads them.</summary>
    public class ListTests
    {
        static ListTests()
        {
            // Makes the legacy code-page encodings available on .NET Core, which otherwise
            // provides only the Unicode and ASCII encodings.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        static string[][] Load(string file)
        {
            return new Others(LicenseTests.NewVm()).LoadCSV(file).Cast<ArrayList>()
                .Select(row => row.Cast<string>().ToArray()).ToArray();
        }

        [Theory]
        [InlineData("Function_EN.csv")]
        [InlineData("Function_JP.csv")]
        public void FunctionListKeepsTheSelectorsRules(string file)
        {
            // Skip(1) drops the header row; each remaining row is id, parent, name, search text,
            // and either the word Group or a MathML fragment.
            var rows = Load(file).Skip(1).ToArray();
            Assert.Contains(rows, r => r[4] == "Group");
            for (int i = 0; i < rows.Length; i++)
            {
                string[] r = rows[i];
                Assert.Equal(5, r.Length);
                Assert.Equal(i, int.Parse(r[0]));
                if (r[1] != "root")
                {
                    int parent = int.Parse(r[1]);
                    // A parent must come before its child and must be a Group row, so the tree can
                    // be built in file order.
                    Assert.InRange(parent, 0, i - 1);
                    Assert.Equal("Group", rows[parent][4]);
                }
                if (r[4] == "Group") continue;
                XElement formula = XElement.Parse(r[4]);
                // The search text must appear in the formula's text content, which XElement.Value
                // gathers from every descendant.
                Assert.Contains(r[3], formula.Value);
            }
        }

        [Fact]
        public void JapaneseListHasTheEnglishRowsWithOtherNames()
        {
            var en = Load("Function_EN.csv").Skip(1).ToArray();
            var jp = Load("Function_JP.csv").Skip(1).ToArray();
            // Every column except the display name must match row for row; at least one Japanese
            // name must contain a character above U+3000.
            Assert.Equal(en.Select(r => new[] { r[0], r[1], r[3], r[4] }), jp.Select(r => new[] { r[0], r[1], r[3], r[4] }));
            Assert.Contains(jp, r => r[2].Any(c => c > 0x3000));
        }

        [Fact]
        public void UnitRowsAreANameAndItsMathML()
        {
            var rows = Load("Unit.csv");
            Assert.NotEmpty(rows);
            foreach (string[] r in rows)
            {
                Assert.Equal(2, r.Length);
                Assert.NotEqual("", r[0]);
                // Throws, and so fails the test, if the MathML is not well-formed XML.
                XElement.Parse(r[1]);
            }
        }
    }
}
