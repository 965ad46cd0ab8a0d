using System;
using Microsoft.SharePoint.Client;
using Xunit;

namespace OneDriveClassifier.Tests
{
    public class TaggingTests : StandInTest
    {
        private const string Tag = "<ps><p><n>US SSN</n><rl>4</rl><c>1</c><cn>High</cn><mv>100</mv></p></ps>";
        private const string Compliance = "<crm><cps><t>PII</t></cps><rlt>4</rlt><mvt>100</mvt><count>1</count></crm>";

        private const string Bob = "i:0#.f|membership|bob@contoso.com";

        private bool TagItem(Tagging objTagging, ClientContext context, Web web, List list, ListItem item, bool bisOnline = true)
        {
            return objTagging.TagObject(bisOnline, NewProfile("Tagging"), context, list, item, "a.txt", DocumentsUrl + "a.txt", web, SiteUrl, Tag, "",
                new ModifyDetails { ByTime = new DateTime(2024, 1, 2, 3, 4, 5), ByName = new FieldUserValue { LookupValue = Bob } }, true, Compliance);
        }

        [Fact]
        public void ProvisionedTagColumnsLetTagObjectWriteTheItem()
        {
            WriteSite(false, Item(1, "a.txt", "nothing"));
            using (ClientContext context = new ClientContext(SiteUrl))
            using (Tagging objTagging = new Tagging())
            {
                Web web = context.Web;
                List list = web.Lists.GetByTitle("Documents");
                ListItem item = list.GetItemById(1);
                context.Load(web);
                context.Load(item);
                context.ExecuteQuery();
                // The site was written without tag columns, so TagObject is expected to fail until
                // the web and list columns exist.
                Assert.False(TagItem(objTagging, context, web, list, item));

                string strError = string.Empty;
                Assert.True(objTagging.CheckAndCreateIfSysazoColumnNotExistinWeb(context, web, ref strError), strError);
                // web.Id comes from the web loaded and queried above.
                Assert.True(objTagging.CheckAndAddIfSysazoColumnsNotExistInList(context, web, list, ref strError, web.Id), strError);

                Assert.True(TagItem(objTagging, context, web, list, item));
            }
            // The stored value is the Tag constant with '<' written as '*' and '>' as ';'.
            Assert.Equal("*ps;*p;*n;US SSN*/n;*rl;4*/rl;*c;1*/c;*cn;High*/cn;*mv;100*/mv;*/p;*/ps;", ReadItem(1)["LSTag1"]);
        }

        [Fact]
        public void GetTaxonomyFieldReadsTheTagAndRemoveTaxonomyTagClearsIt()
        {
            WriteSite(true, Item(1, "a.txt", "nothing"));
            using (ClientContext context = new ClientContext(SiteUrl))
            using (Tagging objTagging = new Tagging())
            {
                Web web = context.Web;
                List list = web.Lists.GetByTitle("Documents");
                ListItem item = list.GetItemById(1);
                // This call passes false for bisOnline, and the item was not loaded beforehand.
                Assert.True(TagItem(objTagging, context, web, list, item, false));

                Assert.Equal(objTagging.GetSPTag(Tag), objTagging.GetTaxonomyField(context, item, list, "a.txt", Tag));

                objTagging.RemoveTaxonomyTag(context, item, list, "a.txt", Tag, "5F3A9C", true);
            }
            ListItem objItem = ReadItem(1);
            // RemoveTaxonomyTag is expected to empty LSTag1 and LSTag2. LSTag4 keeps the
            // compliance markup in its stored form.
            Assert.Equal("", objItem["LSTag1"]);
            Assert.Equal("", objItem["LSTag2"]);
            Assert.Equal(new Tagging().GetSPTag(Compliance), objItem["LSTag4"]);
            // Editor and Modified end up as the ModifyDetails given to TagObject, not the values
            // written in the site file.
            Assert.Equal(Bob, ((FieldUserValue)objItem["Editor"]).LookupValue);
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), objItem["Modified"]);
        }
    }
}
