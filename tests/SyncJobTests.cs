/*
 * End-to-end xUnit tests that run the sync server methods against the host and cloud server from
 * Sample. Each test creates a sync with NewSync, optionally sends its batches with SendAll, and
 * then checks the local sync, its operations, the cloud's status and summary, or what the part
 * search returns. The expected counts, ids and names come from the seeded host data and Data.xml.
 */
using Aras.IOM;
using Xunit;

namespace ServerMethods.Tests
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own Sample and cloud server on a
    /// fresh port, and Dispose stops that server afterwards.
    /// </summary>
    public class SyncJobTests : System.IDisposable
    {
        private readonly Sample sample = new Sample();

        public void Dispose()
        {
            sample.Dispose();
        }

        private Item NewSync(string cloudType, string operation)
        {
            // The body is a set of bare XML parameters for the server method, and the assert
            // reports the server's error text if creation fails.
            Item sync = sample.Call("CE_CreateNewSync", "<cloud_itemtype>" + cloudType + "</cloud_itemtype><operation_type>" + operation + "</operation_type>");
            Assert.False(sync.isError(), sync.getErrorString());
            return sync;
        }

        private Item Operations()
        {
            // Asking for operations makes the last sync carry its CE_Sync_Operation relationships,
            // and the XPath returns only those.
            return sample.Call("CE_GetLastSync", "<with_sync_operations>true</with_sync_operations>")
                .getItemsByXPath("Relationships/Item[@type='CE_Sync_Operation']");
        }

        // Sends the batches of the last sync one by one until its last.
        private Item SendAll()
        {
            Item sync = sample.Call("CE_GetLastSync");
            // The loop stops when current_batch, read as "0" while it is absent, equals
            // number_of_batches as a string, or after 10 sends. With a batch size of 1 and two
            // matched manufacturers there are 2 batches, so two sends end on current_batch "2".
            for (int i = 0; i < 10 && sync.getProperty("current_batch", "0") != sync.getProperty("number_of_batches"); i++)
            {
                sync = sample.Call("CE_SendSyncBatch");
                Assert.False(sync.isError(), sync.getErrorString());
            }
            return sync;
        }

        [Fact]
        public void NewSyncTakesTheItemsOfItsOperation()
        {
            Item sync = NewSync("Manufacturer", "Push");
            // For a Manufacturer push, 2 of the 4 items are syncable and fit into 1 batch, the
            // status is Client and the sort order is 0, whereas Match at 113 gives sort order 1.
            Assert.Equal(new[] { "2", "1", "4", "Client", "0" }, new[] { sync.getProperty("number_of_syncable_items"),
                sync.getProperty("number_of_batches"), sync.getProperty("total_number_of_items"), sync.getProperty("status"), sync.getProperty("sync_sort_order") });
            Item ops = Operations();
            Assert.Equal("101", ops.getItemByIndex(0).getProperty("ce_mfr_id"));
            Assert.Equal("G", ops.getItemByIndex(0).getProperty("ce_status"));
            Assert.Equal("Y", ops.getItemByIndex(1).getProperty("ce_status"));

            // A Manufacturer match yields 2 operations, and the first is Texas Instruments.
            Assert.Equal("1", NewSync("Manufacturer", "Match").getProperty("sync_sort_order"));
            Assert.Equal("Texas Instruments", Operations().getItemByIndex(0).getProperty("ce_mfr_name"));
            Assert.Equal(2, Operations().getItemCount());

            NewSync("Manufacturer Part", "Push");
            ops = Operations();
            Assert.Equal(new[] { "1001", "101", "G" }, new[] { ops.getProperty("ce_mfr_part_id"), ops.getProperty("ce_mfr_id"), ops.getProperty("ce_status") });
            Assert.Equal("R", ops.getItemByIndex(1).getProperty("ce_status"));

            // A part match keeps a single operation, which refers to manufacturer 104.
            NewSync("Manufacturer Part", "Match");
            ops = Operations();
            Assert.Equal(1, ops.getItemCount());
            Assert.Equal(new[] { "GRM188R71H104KA93D", "104" }, new[] { ops.getProperty("ce_mfr_part_number"), ops.getProperty("ce_mfr_id") });
        }

        [Fact]
        public void LastSyncIsReadUpdatedAndClearedOfOperations()
        {
            // Before any sync exists, reading the last sync returns an error.
            Assert.True(sample.Call("CE_GetLastSync").isError());
            NewSync("Manufacturer", "Push");

            // The returned item shows the new values, and the fresh read at 136 confirms they were
            // stored.
            Item updated = sample.Call("CE_UpdateLastSync", "<status>Running</status><number_of_syncable_items>5</number_of_syncable_items><current_batch>1</current_batch>");
            Assert.Equal(new[] { "Running", "5", "1" }, new[] { updated.getProperty("status"), updated.getProperty("number_of_syncable_items"), updated.getProperty("current_batch") });
            Assert.Equal("5", sample.Call("CE_GetLastSync").getProperty("number_of_syncable_items"));

            sample.Call("CE_RemoveSyncOps");
            Assert.Equal(0, Operations().getItemCount());
        }

        [Fact]
        public void MatchSyncRoundFillsLocalObjectIds()
        {
            // A batch size of 1 splits the two match operations into 2 batches.
            sample.Set("Variable", "name", "CE_BatchItemCount", "value", "1");
            string syncId = NewSync("Manufacturer", "Match").getID();
            Assert.Equal("2", SendAll().getProperty("current_batch"));

            // The cloud reports 2 batches received and 2 items, of which 1 was found, and the sync
            // as Completed.
            Item status = sample.Call("CE_GetSyncStatus", "<sync_id>" + syncId + "</sync_id>");
            Assert.Equal(new[] { "2", "2", "1", "Completed" }, new[] { status.getProperty("batches_received"),
                status.getProperty("items"), status.getProperty("found"), status.getProperty("state") });
            Item found = sample.Call("CE_GetSyncSummary", "<sync_id>" + syncId + "</sync_id>").getItemsByXPath("//Item[@type='SummaryItem']");
            Assert.Equal(new[] { "103", "Texas Instruments" }, new[] { found.getProperty("mfr_object_id"), found.getProperty("mfr_name") });

            // The match writes the cloud object id and source onto the found local manufacturer,
            // while MFR-ACME, which was not found, keeps an empty ce_object_id.
            Assert.False(sample.Call("CE_DoMatch", "<sync_itemtype>Manufacturer</sync_itemtype>").isError());
            Item matched = sample.Get("Manufacturer", "id", "MFR-TI");
            Assert.Equal(new[] { "103", "1", "Texas Instruments" }, new[] { matched.getProperty("ce_object_id"), matched.getProperty("ce_source"), matched.getProperty("ce_mfr_name") });
            // The "" default lets a missing property compare equal to empty.
            Assert.Equal("", sample.Get("Manufacturer", "id", "MFR-ACME").getProperty("ce_object_id", ""));
        }

        [Fact]
        public void MatchSyncOfPartsFillsLocalObjectIds()
        {
            NewSync("Manufacturer Part", "Match");
            SendAll();
            Assert.False(sample.Call("CE_DoMatch", "<sync_itemtype>Manufacturer Part</sync_itemtype>").isError());
            Item matched = sample.Get("Manufacturer Part", "id", "MP-GRM188");
            Assert.Equal(new[] { "1004", "1", "GRM188R71H104KA93D" }, new[] { matched.getProperty("ce_object_id"), matched.getProperty("ce_source"), matched.getProperty("ce_mfr_part_number") });
        }

        /// <summary>
        /// Counts the Row relationships returned by a cloud part search with the given criteria.
        /// </summary>
        private int Found(string criteria)
        {
            return sample.Call("CE_MakeCloudPartSearch", criteria).getItemsByXPath("Relationships/Item[@type='Row']").getItemCount();
        }

        [Fact]
        public void PushSyncChangesWhatTheSearchReturns()
        {
            // With local parts only, the search finds 1 part before the push and 2 after it.
            Assert.Equal(1, Found("<localPartsOnly>1</localPartsOnly>"));
            NewSync("Manufacturer Part", "Push");
            SendAll();
            Assert.Equal(2, Found("<localPartsOnly>1</localPartsOnly>"));

            // Without criteria the search finds 4 parts, and after MFR-VISHAY is promoted to
            // Obsolete and the manufacturers are pushed it finds 3.
            Assert.Equal(4, Found(""));
            sample.Apply("<Item type='Manufacturer' action='promoteItem' id='MFR-VISHAY'><state>Obsolete</state></Item>");
            NewSync("Manufacturer", "Push");
            SendAll();
            Assert.Equal(3, Found(""));
        }

        [Fact]
        public void CancelDropsTheCloudSyncAndMarksTheLocalOne()
        {
            // With a batch size of 1, a single send leaves the sync with one batch received, so it
            // is still unfinished on the cloud when it is canceled.
            sample.Set("Variable", "name", "CE_BatchItemCount", "value", "1");
            string syncId = NewSync("Manufacturer", "Push").getID();
            sample.Call("CE_SendSyncBatch");
            Assert.Equal("1", sample.Call("CE_GetSyncStatus", "<sync_id>" + syncId + "</sync_id>").getProperty("batches_received"));

            // Canceling removes the sync on the cloud, so its status lookup fails with the
            // not-found message, and it marks the local last sync with status Cancel and stage
            // Canceled.
            Assert.False(sample.Call("CE_CancelLastSync").isError());
            Assert.Equal("Sync with specified id is not found!", sample.Call("CE_GetSyncStatus", "<sync_id>" + syncId + "</sync_id>").getErrorString());
            Item sync = sample.Call("CE_GetLastSync");
            Assert.Equal(new[] { "Cancel", "Canceled" }, new[] { sync.getProperty("status"), sync.getProperty("stage") });
        }
    }
}
