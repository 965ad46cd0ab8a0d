using System.Linq;
using XMLManager;
using Xunit;

namespace OneDriveClassifier.Tests
{
    public class DeclassifyTests : StandInTest
    {
        private const string StoredTag = "*ps;*p;*n;Credit Card Number*/n;*rl;5*/rl;*c;2*/c;*cn;High*/cn;*mv;150*/mv;*/p;"
            + "*p;*n;US SSN*/n;*rl;4*/rl;*c;1*/c;*cn;High*/cn;*mv;100*/mv;*/p;*p;*n;Email Address*/n;*rl;1*/rl;*c;3*/c;*cn;Medium*/cn;*mv;10*/mv;*/p;*/ps;";
        private const string StoredCompliance = "*crm;*cps;*t;PCI DSS*/t;*t;PII*/t;*/cps;*rlt;17*/rlt;*mvt;430*/mvt;*count;6*/count;*/crm;";

        public DeclassifyTests()
        {
            WriteSite(true, Item(1, "Payment.txt", CreditCardText, StoredTag, "*5F3A9C;", "*638397614450000000;", StoredCompliance));
        }

        private Profile ProfileWithEmail(int id)
        {
            Profile objProfile = NewProfile("Declassify", id);
            // Without this email pattern the profile would lack one of the three patterns stored
            // on the item; the regex matches any run of non-space characters around an @.
            objProfile.Templates.TemplateList[1].Tags.TagList[0].Patterns.PatternList.Add(new Pattern { Name = "Email Address", Regex = @"\S+@\S+", RiskLevel = 1, Monetary = 10, Confidence = "Medium" });
            return objProfile;
        }

        [Fact]
        public void DeclassifyKeepsTheOtherPatternsAndUpdatesTheRowThenDeletesItWhenNoneIsLeft()
        {
            Profile objProfile = ProfileWithEmail(1);

            new ODREDEClassification().DeClassifyOD(new[] { Request(1, "Payment.txt", "Credit Card Number") }.ToList(), Profiles(objProfile));

            var objItem = ReadItem(1);
            Assert.Equal("*ps;*p;*n;US SSN*/n;*rl;4*/rl;*c;1*/c;*cn;High*/cn;*mv;100*/mv;*/p;*p;*n;Email Address*/n;*rl;1*/rl;*c;3*/c;*cn;Medium*/cn;*mv;10*/mv;*/p;*/ps;", objItem["LSTag1"]);
            // The expected count of 4 equals the SSN pattern's count of 1 plus the email pattern's
            // count of 3; the expected risk and monetary totals are taken as given.
            Assert.Equal("*crm;*cps;*t;PII*/t;*/cps;*rlt;7*/rlt;*mvt;130*/mvt;*count;4*/count;*/crm;", objItem["LSTag4"]);
            string strJournal = Journal();
            Assert.Contains("RiskLevel = 7, MonetaryValue = 130 ,Count =  4", strJournal);
            Assert.Contains("@AbsolutePath = " + Request(1, "Payment.txt").AbsolutePath, strJournal);

            // Both remaining patterns go in one call, so the item is left with no pattern at all.
            new ODREDEClassification().DeClassifyOD(new[] { Request(1, "Payment.txt", "US SSN"), Request(1, "Payment.txt", "Email Address") }.ToList(), Profiles(objProfile));

            // Only the journal text written after the first call is kept, so the DELETE and
            // missing-UPDATE checks see the second call alone; this relies on the journal only
            // ever growing.
            string strLast = Journal().Substring(strJournal.Length);
            Assert.Contains("DELETE FROM [tblOneDriveSensitiveData]", strLast);
            Assert.DoesNotContain("UPDATE", strLast);
            Assert.Equal("", ReadItem(1)["LSTag1"]);
        }

        [Fact]
        public void DeclassifyFallsBackToAnotherProfileThatSelectsTheSite()
        {
            // The request carries "99" as its extra argument while the only profile passed has id
            // 1; the credit-card pattern must still leave the tag, and an UPDATE must still be
            // journaled.
            new ODREDEClassification().DeClassifyOD(new[] { Request(1, "Payment.txt", "Credit Card Number", "99") }.ToList(), Profiles(ProfileWithEmail(1)));

            Assert.DoesNotContain("Credit Card Number", (string)ReadItem(1)["LSTag1"]);
            Assert.Contains("UPDATE tblOneDriveSensitiveData", Journal());
        }
    }
}
