using System.Collections.Generic;
using System.IO;
using System.Linq;
using XMLManager;
using Xunit;

namespace OneDriveClassifier.Tests
{
    public class ReclassifyTests : StandInTest
    {
        [Fact]
        public void ReclassifyTagsTheItemAndCachesItsSuccessRecord()
        {
            WriteSite(true, Item(1, "Payment.txt", CreditCardText));
            Profile objProfile = NewProfile("Reclassify");

            new ODREDEClassification().ClassifySelectedOD(new[] { Request(1, "Payment.txt") }.ToList(), Profiles(objProfile));

            var objItem = ReadItem(1);
            // The card text holds one match of the card pattern, "4111 1111 1111 1111", so the
            // count is 1 and the risk level 5 comes from that pattern. The value is stored in the
            // markup form with '<' written as '*' and '>' as ';'.
            Assert.Contains("*n;Credit Card Number*/n;*rl;5*/rl;*c;1*/c;", (string)objItem["LSTag1"]);
            Assert.DoesNotContain("US SSN", (string)objItem["LSTag1"]);
            // LSTag2 is expected to hold the profile checksum "5F3A9C", framed the same way.
            Assert.Equal("*5F3A9C;", objItem["LSTag2"]);
            Assert.Contains("*t;PCI DSS*/t;", (string)objItem["LSTag4"]);
            Assert.DoesNotContain("PII", (string)objItem["LSTag4"]);
            // Single() fails unless exactly one record file was written to this profile's Success
            // cache folder.
            string strRecord = System.IO.File.ReadAllText(Directory.GetFiles(CachePath("TempFileServer", "Reclassify", "Success"), "*.tmp").Single());
            Assert.Contains("<ap>" + Request(1, "Payment.txt").AbsolutePath + "</ap>", strRecord);
            Assert.Contains("<n>Credit Card Number</n>", strRecord);
        }

        [Fact]
        public void FileMasksAndOcrSwitchSkipWhatTheySelect()
        {
            WriteSite(true, Item(1, "a.txt", CreditCardText), Item(2, "b.csv", CreditCardText), Item(3, "c.png", CreditCardText), Item(4, "d.txt", CreditCardText),
                Item(5, "e.json", CreditCardText), Item(6, "f.csv", CreditCardText));
            Profile objProfile = NewProfile("Masks");
            // Under Include Selected the types become ".txt", "png" and the wildcard "*.js?n",
            // which matches "e.json".
            objProfile.FileMask.Masks.FileTypes.AddRange(new[] { "png", "*.js?n" });

            new ODREDEClassification().ClassifySelectedOD(new[] { Request(1, "a.txt"), Request(2, "b.csv"), Request(3, "c.png"), Request(5, "e.json") }.ToList(), Profiles(objProfile));

            Assert.NotNull(ReadItem(1)["LSTag1"]);
            Assert.Null(ReadItem(2)["LSTag1"]);
            // c.png stays untagged although "png" is included, because OCREnabled is 0 in this
            // pass.
            Assert.Null(ReadItem(3)["LSTag1"]);
            Assert.NotNull(ReadItem(5)["LSTag1"]);

            // The second pass uses Exclude Selected with OCR on. c.png is now tagged, d.txt is
            // excluded by ".txt" and f.csv by "*.cs?".
            objProfile.FileMask.Mode = "Exclude Selected";
            objProfile.FileMask.Masks.FileTypes = new List<string> { ".txt", "*.cs?" };
            objProfile.FileMask.OCREnabled = 1;
            new ODREDEClassification().ClassifySelectedOD(new[] { Request(3, "c.png"), Request(4, "d.txt"), Request(6, "f.csv") }.ToList(), Profiles(objProfile));

            Assert.NotNull(ReadItem(3)["LSTag1"]);
            Assert.Null(ReadItem(4)["LSTag1"]);
            Assert.Null(ReadItem(6)["LSTag1"]);
        }

        [Fact]
        public void ItemWhoseIdHoldsAFileOfAnotherNameIsNotTaggedAndItsRowIsDropped()
        {
            WriteSite(true, Item(1, "a.txt", CreditCardText));

            // The request names "old.txt" while item 1 holds "a.txt". The test expects no tag and
            // a delete of the row keyed by the requested path.
            new ODREDEClassification().ClassifySelectedOD(new[] { Request(1, "old.txt") }.ToList(), Profiles(NewProfile("Moved")));

            Assert.Null(ReadItem(1)["LSTag1"]);
            Assert.Contains("DELETE FROM [tblOneDriveSensitiveData]", Journal());
            Assert.Contains("@AbsolutePath = " + Request(1, "old.txt").AbsolutePath, Journal());
        }

        [Fact]
        public void RequestForASiteNoProfileSelectsChangesNothing()
        {
            WriteSite(true, Item(1, "a.txt", CreditCardText));
            Profile objProfile = NewProfile("Unselected");
            objProfile.Dataset.Sharefolders[0].SiteCollectionSelected = 0;

            new ODREDEClassification().ClassifySelectedOD(new[] { Request(1, "a.txt") }.ToList(), Profiles(objProfile));

            Assert.Null(ReadItem(1)["LSTag1"]);
            // Passes when the Success folder was never created or holds no files.
            Assert.False(Directory.Exists(CachePath("TempFileServer", "Unselected", "Success")) && Directory.EnumerateFiles(CachePath("TempFileServer", "Unselected", "Success")).Any());
            Assert.DoesNotContain("DELETE", Journal());
            Assert.Contains("Could not reclassify: No matching profile found", Journal());
        }
    }
}
