/*
 * xUnit tests of the cloud-facing server methods: part search with text, facet and paging
 * criteria, facet values, part types, part detail, manufacturer lookup by wildcard, and the relay
 * of requests to the cloud with its errors. xUnit builds a new instance of the class for each
 * test, so every test gets a fresh Sample, which Dispose releases afterwards. Most tests pass
 * criteria as AML fragments to sample.Call and check the returned items in order.
 */
using System.Collections.Generic;
using Aras.IOM;
using Xunit;

namespace ServerMethods.Tests
{
    public class CloudJobTests : System.IDisposable
    {
        private readonly Sample sample = new Sample();

        public void Dispose()
        {
            sample.Dispose();
        }

        /// <summary>
        /// Reads one property from every item in turn. The list keeps the items' order, so
        /// Assert.Equal checks the order of results as well as their members.
        /// </summary>
        private static List<string> Values(Item items, string property)
        {
            List<string> values = new List<string>();
            for (int i = 0; i < items.getItemCount(); i++)
            {
                values.Add(items.getItemByIndex(i).getProperty(property));
            }
            return values;
        }

        /// <summary>
        /// The search must not fail, and its error string is the assertion message if it does. Only
        /// the ids of the Row items under Relationships are returned, leaving out facet items in
        /// the same answer.
        /// </summary>
        private List<string> Search(string criteria)
        {
            Item found = sample.Call("CE_MakeCloudPartSearch", criteria);
            Assert.False(found.isError(), found.getErrorString());
            return Values(found.getItemsByXPath("Relationships/Item[@type='Row']"), "id");
        }

        [Fact]
        public void PartSearchByTextFiltersFacetsAndPages()
        {
            // The criteria narrow the unfiltered result (1001, 1003, 1004, 1006, 1007) by text, by
            // a lead-free flag, and by a Capacitor facet under Relationships.
            Assert.Equal(new[] { "1001", "1006" }, Search("<search_text>chip resistor</search_text>"));
            Assert.Equal(new[] { "1001", "1003", "1004", "1006" }, Search("<leadFree>1</leadFree>"));
            Assert.Equal(new[] { "1004" }, Search("<Relationships><Item type='Facet' name='partType'><value>Capacitor</value></Item></Relationships>"));

            // Paging is checked against the unfiltered result of five rows. With a limit of 2 and
            // an offset of 2, the third and fourth rows come back (1004, 1006), while numFound
            // still counts all 5.
            Item page = sample.Call("CE_MakeCloudPartSearch", "<query_limit>2</query_limit><offset_start>2</offset_start>");
            Assert.Equal("5", page.getProperty("numFound"));
            Assert.Equal(new[] { "1004", "1006" }, Values(page.getItemsByXPath("Relationships/Item[@type='Row']"), "id"));
            // The facet pivots list the part types of the whole result, not just of the returned
            // page.
            Assert.Equal(new[] { "Resistor", "Integrated Circuit", "Capacitor" }, Values(page.getItemsByXPath("Relationships/Item[@type='FacetPivot']"), "part_type"));
        }

        [Fact]
        public void PartSearchLeavesOutRedPartsAndManufacturersBySettings()
        {
            // With the sample settings, part 1002 is missing from the local-only search and 1005
            // is missing everywhere. The Set calls below turn those filters off one at a time.
            Assert.Equal(new[] { "1001", "1003", "1004", "1006", "1007" }, Search(""));
            Assert.Equal(new[] { "1004" }, Search("<localPartsOnly>1</localPartsOnly>"));

            sample.Set("CE_Settings", "hide_red_manufacturers", "1", "hide_red_manufacturers", "0");
            // With the hiding of red manufacturers turned off, 1005 joins the unfiltered result.
            Assert.Equal(new[] { "1001", "1003", "1004", "1005", "1006", "1007" }, Search(""));
            sample.Set("CE_Settings", "hide_red_mfr_part", "1", "hide_red_mfr_part", "0");
            // With the hiding of red manufacturer parts also turned off, 1002 joins the local-only
            // search.
            Assert.Equal(new[] { "1002", "1004" }, Search("<localPartsOnly>1</localPartsOnly>"));
        }

        [Fact]
        public void FacetValuesForASearch()
        {
            Item facets = sample.Call("CE_GetFacet", "<facet_name>partCategory</facet_name><search_text>resistor</search_text>");
            Assert.Equal(new[] { "Chip Resistor", "Through Hole Resistor" }, Values(facets, "value"));
            Assert.Equal("partCategory", facets.getItemByIndex(0).getAttribute("name"));
        }

        [Fact]
        public void PartTypesWithTheirCategories()
        {
            Item types = sample.Call("CE_GetPartTypes").getItemsByXPath("Relationships/Item[@type='PartType']");
            Assert.Equal(new[] { "Resistor", "Integrated Circuit", "Capacitor" }, Values(types, "name"));
            // The second part type, Integrated Circuit, carries two part_category children.
            Assert.Equal(2, types.getItemByIndex(1).getItemsByXPath("part_category").getItemCount());
        }

        [Fact]
        public void PartDetail()
        {
            Item fields = sample.Call("CE_GetPart", "<part_id>1004</part_id>");
            // The XPath picks the detail field by the text of its name child. The field then gives
            // its value and its display title.
            Assert.Equal("Murata", fields.getItemsByXPath("Relationships/Item[name='manufacturerName']").getProperty("value"));
            Assert.Equal("Manufacturer", fields.getItemsByXPath("Relationships/Item[name='manufacturerName']").getProperty("title"));
        }

        private List<string> CloudManufacturers(string name)
        {
            return Values(sample.Apply("<Item type='CE_CloudManufacturer' action='get'><mfr_name>" + name + "</mfr_name></Item>"), "mfr_name");
        }

        [Fact]
        public void CloudManufacturersByNameWithWildcards()
        {
            // "*" stands for any run of characters, and the pattern must match the whole name. So
            // "*ay" finds Vishay but not Vishay Dale, whose name ends in "Dale".
            Assert.Equal(new[] { "Vishay", "Vishay Dale" }, CloudManufacturers("Vis*"));
            Assert.Equal(new[] { "Vishay" }, CloudManufacturers("*ay"));
            Assert.Equal(new[] { "Vishay", "Vishay Dale" }, CloudManufacturers("*sha*"));
            Assert.Equal(new[] { "Texas Instruments" }, CloudManufacturers("Tex*Inst*"));
            Assert.Equal(new[] { "Murata" }, CloudManufacturers("Murata"));
        }

        private Item Relay(string url, string sessionId)
        {
            // The Feedback XML is escaped so that it travels as text inside the payload element
            // rather than as child elements.
            return sample.Call("CE_MakeRequestToCloud", "<service_url>" + url + "</service_url><payload>" + System.Security.SecurityElement.Escape(
                "<Feedback operation='Add'><SessionId>" + sessionId + "</SessionId><Feedback><feedback_text>Relayed</feedback_text></Feedback></Feedback>") + "</payload>");
        }

        [Fact]
        public void RelayChecksTheBaseUrlAndAnswersCloudErrors()
        {
            // A service URL under the sample cloud's base is relayed. A URL on another base is
            // refused before sending, and an unknown path on the cloud gives the maintenance
            // message.
            Assert.False(Relay(sample.CloudUrl + "/ce/feedback", "SAMPLE-SESSION").isError());
            Assert.Equal("The service URL does not belong to the CE cloud service.", Relay("http://localhost:1/ce/feedback", "SAMPLE-SESSION").getErrorString());
            Assert.Equal("CE Cloud is down for maintenance. Please try again later.", Relay(sample.CloudUrl + "/ce/unknown", "SAMPLE-SESSION").getErrorString());

            // After the stored session id is changed, a request with the expired id is refused
            // with the session message.
            sample.Set("CE_MainPreferences", "session_id", "SAMPLE-SESSION", "session_id", "EXPIRED-SESSION");
            Assert.Equal("The session is not valid or has expired.", Relay(sample.CloudUrl + "/ce/feedback", "EXPIRED-SESSION").getErrorString());
            // Only the first relay's text reached the cloud, so none of the refused requests
            // delivered anything.
            Assert.Equal(new[] { "Relayed" }, sample.Cloud.Feedback);
        }

        [Fact]
        public void FeedbackReachesTheCloud()
        {
            // The description is XML, so &amp; arrives at the cloud as a plain "&" and the ü is
            // kept unchanged.
            Assert.False(sample.Call("CE_SendFeedback", "<description>Würth datasheet link &amp; pinout are wrong</description>").isError());
            Assert.Equal(new[] { "Würth datasheet link & pinout are wrong" }, sample.Cloud.Feedback);
        }
    }
}
