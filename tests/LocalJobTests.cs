/*
 * xUnit tests of the server methods that work from local data: the cached cloud session, the
 * licence refusal, the Solr URL and batch size variables, the settings and their mappings, the
 * lifecycle colour, object id uniqueness, and the rule that each cloud type keeps a mapping. The
 * sample data allows no new licence, so any job that needs one ends with the NotActivated error.
 * Each test gets a fresh Sample from xUnit and disposes it afterwards.
 */
using Aras.IOM;
using Xunit;

namespace ServerMethods.Tests
{
    public class LocalJobTests : System.IDisposable
    {
        /// <summary>
        /// The error every licensed job gives when no new session can be obtained.
        /// </summary>
        private const string NotActivated = "Component Engineering is not activated.";
        private readonly Sample sample = new Sample();

        public void Dispose()
        {
            sample.Dispose();
        }

        [Fact]
        public void SessionIdIsTheCachedOneElseTheLicenceRefusal()
        {
            // The stored session is used when it is asked for. With check_existing_session set to
            // 0, the cache is skipped and the licence request is refused.
            Assert.Equal("SAMPLE-SESSION", sample.Call("CE_GetSessionId").getResult());
            Assert.Equal(NotActivated, sample.Call("CE_GetSessionId", "<check_existing_session>0</check_existing_session>").getErrorString());

            // An expiration time in the past makes the cached session unusable, so the licence
            // refusal comes back.
            sample.Set("CE_MainPreferences", "session_id", "SAMPLE-SESSION", "session_expiration_ts", "2020-01-01T00:00:00");
            Assert.Equal(NotActivated, sample.Call("CE_GetSessionId").getErrorString());
        }

        [Fact]
        public void LicenceRefusalEndsLicensedJobs()
        {
            Assert.Equal(NotActivated, sample.Call("CE_ValidateLicense").getErrorString());
            Assert.Equal(NotActivated, sample.Call("CE_GetScripts", "<html_file_name>Main</html_file_name>").getErrorString());
            Assert.Equal(NotActivated, sample.Call("CE_QueryCloudItem",
                "<operation>add</operation><cloud_itemtype>Manufacturer</cloud_itemtype><object_id>101</object_id>").getErrorString());
        }

        [Fact]
        public void SolrUrlIsTheVariableElseTheDefault()
        {
            // The CE_SolrURL variable gives the URL. Both an empty value and a missing variable
            // fall back to the default address.
            Assert.Equal(sample.CloudUrl, sample.Call("CE_GetSolrUrl").getResult());
            sample.Set("Variable", "name", "CE_SolrURL", "value", "");
            Assert.Equal("https://cecloud.example", sample.Call("CE_GetSolrUrl").getResult());
            Assert.False(sample.Apply("<Item type='Variable' action='delete' id='" + sample.Get("Variable", "name", "CE_SolrURL").getID() + "'/>").isError());
            Assert.Equal("https://cecloud.example", sample.Call("CE_GetSolrUrl").getResult());
        }

        [Fact]
        public void BatchItemCountIsTheVariableAndAnErrorWithoutIt()
        {
            Assert.Equal("50", sample.Call("CE_GetBatchItemCount").getResult());
            sample.Apply("<Item type='Variable' action='delete' id='" + sample.Get("Variable", "name", "CE_BatchItemCount").getID() + "'/>");
            // Unlike the Solr URL, the batch size has no default, so a missing variable is an
            // error.
            Assert.True(sample.Call("CE_GetBatchItemCount").isError());
        }

        [Fact]
        public void SettingsByCloudTypeAndByLocalType()
        {
            Item settings = sample.Call("CE_GetSettingsByCloudType", "<cloud_itemtype>Manufacturer Part</cloud_itemtype>");
            Assert.Equal("Manufacturer Part", settings.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']/local_itemtype/Item").getProperty("name"));
            // The // XPath counts property maps at any depth, including those nested under the
            // item type settings.
            Assert.Equal(7, settings.getItemsByXPath("//Item[@type='CE_Settings_ItemType_PropMap']").getItemCount());

            settings = sample.Call("CE_GetSettingsByCloudType", "<local_itemtype>Internal Part Request</local_itemtype>");
            Assert.Equal("Internal Part Request", settings.getItemsByXPath("Relationships/Item[@type='CE_Settings_ItemType']").getProperty("cloud_itemtype"));
        }

        private string Mapped(string cloudType, string mapping, string name)
        {
            // Gives the name attribute of one mapped property, which holds the local property,
            // item type or relationship name chosen for that cloud name.
            Item settings = sample.Call("CE_GetFormattedSettings", "<cloud_itemtype>" + cloudType + "</cloud_itemtype>");
            return settings.getItemsByXPath("Relationships/Item[@type='" + mapping + "']").getPropertyAttribute(name, "name");
        }

        [Fact]
        public void FormattedSettingsNameTheMappedLocalNames()
        {
            Item settings = sample.Call("CE_GetFormattedSettings", "<cloud_itemtype>Manufacturer</cloud_itemtype>");
            Assert.Equal("1", settings.getProperty("hide_red_manufacturer_parts"));
            Assert.Equal("1", settings.getProperty("hide_red_manufacturers"));
            Assert.Equal("Manufacturer", settings.getPropertyAttribute("local_itemtype", "name"));
            // The LCS Mapping of Manufacturer holds three state entries.
            Assert.Equal(3, settings.getItemsByXPath("Relationships/Item[@type='LCS Mapping']/Relationships/Item").getItemCount());

            Assert.Equal("name", Mapped("Manufacturer", "Property Mapping", "mfr_name_1"));
            Assert.Equal("ce_mfr_name", Mapped("Manufacturer", "Property Mapping", "mfr_name_2"));
            Assert.Equal("manufacturer", Mapped("Manufacturer Part", "Property Mapping", "mfr_item"));
            Assert.Equal("ce_mfr_object_id", Mapped("Manufacturer Part Request", "Property Mapping", "ce_mfr_object_id"));
            Assert.Equal("existing_part", Mapped("Internal Part Request", "Property Mapping", "existing_part"));
            Assert.Equal("Internal Part Request MPR", Mapped("Internal Part Request", "Relationship Mapping", "ipr_relationship"));
            Assert.Equal("Part AML", Mapped("Part", "Relationship Mapping", "part_aml_relationship"));
        }

        private string MappedState(string state)
        {
            return sample.Call("CE_GetLifeCycleMappedState", "<cloud_itemtype>Manufacturer Part</cloud_itemtype>" +
                "<local_itemtype>Manufacturer Part</local_itemtype><life_cycle_state>" + state + "</life_cycle_state>").getResult();
        }

        [Fact]
        public void LifeCycleStatesMapToGreenYellowRed()
        {
            // Each local lifecycle state maps to G, Y or R. A state that has no mapping gives an
            // empty result rather than an error.
            Assert.Equal("G", MappedState("Released"));
            Assert.Equal("Y", MappedState("Preliminary"));
            Assert.Equal("R", MappedState("Obsolete"));
            Assert.Equal("", MappedState("Superseded"));
        }

        [Fact]
        public void SecondLocalItemWithTheSameObjectIdIsRefused()
        {
            // {0} is filled with the object id to check for MFR-TI. Vishay already holds 101, as
            // ItemEventTests shows, so 101 is refused, while 103 is free.
            string check = "<local_itemtype>Manufacturer</local_itemtype><local_item_id>MFR-TI</local_item_id>" +
                "<object_id_property_name>ce_object_id</object_id_property_name><object_id>{0}</object_id>";
            Assert.True(sample.Call("CE_CheckLocalItemByObjectId", string.Format(check, "101")).isError());
            Assert.False(sample.Call("CE_CheckLocalItemByObjectId", string.Format(check, "103")).isError());
        }

        [Fact]
        public void OnlyMappingOfACloudTypeIsKept()
        {
            string mfrMapping = sample.Get("CE_Settings_ItemType", "cloud_itemtype", "Manufacturer").getID();
            string partMapping = sample.Get("CE_Settings_ItemType", "cloud_itemtype", "Part").getID();
            string change = "<Item type='CE_Settings_ItemType' action='update' id='" + mfrMapping + "'><cloud_itemtype>Part</cloud_itemtype></Item>";

            // Moving the only Manufacturer mapping to Part would leave Manufacturer with no
            // mapping, and deleting the only Part mapping would do the same to Part. Both are
            // refused by handlers that run before the change.
            Assert.Equal("There must be at least one Manufacturer ItemType.", sample.Apply(change).getErrorString());
            Assert.Equal("There must be at least one Part ItemType.",
                sample.Apply("<Item type='CE_Settings_ItemType' action='delete' id='" + partMapping + "'/>").getErrorString());
            // Server.Apply fires onBeforeUpdate before it writes any property, so the refused
            // update left cloud_itemtype unchanged.
            Assert.Equal("Manufacturer", sample.Get("CE_Settings_ItemType", "id", mfrMapping).getProperty("cloud_itemtype"));

            sample.Apply("<Item type='CE_Settings_ItemType' action='add'><cloud_itemtype>Manufacturer</cloud_itemtype><local_type_priority>2</local_type_priority></Item>");
            // With a second Manufacturer mapping added, moving the first one to Part leaves one
            // behind, so the same update is now accepted.
            Assert.False(sample.Apply(change).isError());
            Assert.Equal("Part", sample.Get("CE_Settings_ItemType", "id", mfrMapping).getProperty("cloud_itemtype"));
        }
    }
}
