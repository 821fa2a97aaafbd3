/*
 * xUnit tests that item actions on Manufacturer, Manufacturer Part and the two request types run
 * their server event handlers without blocking the save. Server.Apply sets HttpContext.Current to
 * the acting session's context, so after an action a test can read what a handler stored in that
 * session. Each test has its own Sample, disposed after it.
 */
using System.Web;
using Aras.IOM;
using Xunit;

namespace ServerMethods.Tests
{
    public class ItemEventTests : System.IDisposable
    {
        private readonly Sample sample = new Sample();

        public void Dispose()
        {
            sample.Dispose();
        }

        [Fact]
        public void ManufacturerHandlersKeepTheSave()
        {
            Assert.False(sample.Apply("<Item type='Manufacturer' action='add'><name>Bourns</name><ce_object_id>106</ce_object_id><state>Preliminary</state></Item>").isError());
            Assert.Equal("106", sample.Get("Manufacturer", "name", "Bourns").getProperty("ce_object_id"));

            Assert.False(sample.Set("Manufacturer", "name", "Vishay", "ce_object_id", "102").isError());
            // The update handler kept Vishay's previous object id, 101, in the session that
            // Server.Apply made current.
            Assert.Equal("101", HttpContext.Current.Session["CE_OldObjectId"]);
            Assert.Equal("102", sample.Get("Manufacturer", "name", "Vishay").getProperty("ce_object_id"));

            Assert.Equal("Released", sample.Apply("<Item type='Manufacturer' action='promoteItem' id='MFR-MURATA'><state>Released</state></Item>").getProperty("state"));

            Item deleted = sample.Apply("<Item type='Manufacturer' action='delete' id='MFR-MURATA'/>");
            // A successful delete answers with the item the handlers ran on. The request carried
            // no object_id, so a delete handler put Murata's 104 on it.
            Assert.Equal("104", deleted.getAttribute("object_id"));
            Assert.True(sample.Get("Manufacturer", "id", "MFR-MURATA").isError());
        }

        [Fact]
        public void ManufacturerPartHandlersKeepTheSave()
        {
            Assert.False(sample.Set("Manufacturer Part", "id", "MP-CRCW10K", "ce_object_id", "1002").isError());
            // The old object id 1006 is what the update replaced with 1002 on MP-CRCW10K.
            Assert.Equal("1006", HttpContext.Current.Session["CE_OldObjectId"]);

            Item deleted = sample.Apply("<Item type='Manufacturer Part' action='delete' id='MP-CRCW10K'/>");
            Assert.Equal("1002", deleted.getAttribute("object_id"));
            Assert.True(sample.Get("Manufacturer Part", "id", "MP-CRCW10K").isError());
        }

        [Fact]
        public void ApprovedMfrPartRequestCreatesThePartAndItsManufacturer()
        {
            // Promoting to Approved runs the onAfterPromote handlers registered for that state.
            // Here they create the part and a new Kemet manufacturer.
            Assert.False(sample.Apply("<Item type='Manufacturer Part Request' action='promoteItem' id='MPR-KEMET'><state>Approved</state></Item>").isError());

            Item part = sample.Get("Manufacturer Part", "item_number", "C0603C104K5RACTU");
            Assert.Equal("1005", part.getProperty("ce_object_id"));
            Assert.Equal("Ceramic capacitor", part.getProperty("description"));
            Item manufacturer = sample.Get("Manufacturer", "id", part.getProperty("manufacturer"));
            Assert.Equal("Kemet", manufacturer.getProperty("name"));
            Assert.Equal("105", manufacturer.getProperty("ce_object_id"));
        }

        [Fact]
        public void ApprovedMfrPartRequestLinksAKnownManufacturer()
        {
            sample.Apply("<Item type='Manufacturer Part Request' action='add' id='MPR-NEW'><item_number>GRM155R71C104KA88D</item_number>" +
                "<ce_mfr_object_id>104</ce_mfr_object_id><mfr_name>Murata</mfr_name><state>Pending</state></Item>");
            sample.Apply("<Item type='Manufacturer Part Request' action='promoteItem' id='MPR-NEW'><state>Approved</state></Item>");

            // The request names manufacturer object id 104, which belongs to MFR-MURATA. The part
            // is linked to that item, and no second Murata is added.
            Assert.Equal("MFR-MURATA", sample.Get("Manufacturer Part", "item_number", "GRM155R71C104KA88D").getProperty("manufacturer"));
            Assert.Equal(1, sample.Get("Manufacturer", "name", "Murata").getItemCount());
        }

        [Fact]
        public void ApprovedInternalPartRequestLinksThePartToItsMfrParts()
        {
            Assert.False(sample.Apply("<Item type='Internal Part Request' action='promoteItem' id='IPR-1000'><state>Approved</state></Item>").isError());

            // A Part AML row has the part as its source_id and the manufacturer part as its
            // related_id.
            Item link = sample.Get("Part AML", "source_id", "PART-1000");
            Assert.Equal(1, link.getItemCount());
            Assert.Equal("MP-CRCW100K", link.getProperty("related_id"));
        }
    }
}
