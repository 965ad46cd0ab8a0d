/*
 * Checks that Tagging.GetTagString merges several pattern-markup strings into one. Patterns are
 * kept by name in the order first seen, each with the values of its first occurrence, so the later
 * "Credit Card Number" with risk level 9 is dropped. The <t> template element is removed unless
 * the second argument is true, in which case each kept pattern keeps its own template.
 */
using System.Collections.Generic;
using Xunit;

namespace OneDriveClassifier.Tests
{
    public class TagStringTests
    {
        [Fact]
        public void GetTagStringMergesByPatternNameWithEachPatternsOwnValues()
        {
            List<string> listTags = new List<string>
            {
                "<ps><p><n>Credit Card Number</n><rl>5</rl><c>2</c><cn>High</cn><mv>150</mv><t>PCI DSS</t></p></ps>",
                "<ps><p><n>US SSN</n><rl>4</rl><c>1</c><cn>Medium</cn><mv>100</mv><t>PII</t></p>"
                    + "<p><n>Credit Card Number</n><rl>9</rl><c>9</c><cn>Low</cn><mv>9</mv><t>Other</t></p></ps>"
            };

            using (Tagging objTagging = new Tagging())
            {
                Assert.Equal("<ps><p><n>Credit Card Number</n><rl>5</rl><c>2</c><cn>High</cn><mv>150</mv></p>"
                    + "<p><n>US SSN</n><rl>4</rl><c>1</c><cn>Medium</cn><mv>100</mv></p></ps>", objTagging.GetTagString(listTags));
                Assert.Equal("<ps><p><n>Credit Card Number</n><rl>5</rl><c>2</c><cn>High</cn><mv>150</mv><t>PCI DSS</t></p>"
                    + "<p><n>US SSN</n><rl>4</rl><c>1</c><cn>Medium</cn><mv>100</mv><t>PII</t></p></ps>", objTagging.GetTagString(listTags, true));
            }
        }
    }
}
