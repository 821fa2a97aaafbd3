// Replaces the component-data cloud service: a small HTTP server on this machine that answers the
// requests the server methods post to {CE_SolrURL}/ce/..., working on the data of its own XML file
// (sessions, manufacturers, parts, fields and facets) and on the syncs it is sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Cloud
{
    public class CloudServer
    {
        private class CloudException : Exception
        {
            public readonly int Code;

            public CloudException(int code, string message) : base(message)
            {
                Code = code;
            }
        }

        private class Sync
        {
            public string Id, Kind, State = "Receiving";
            public int BatchCount;
            public readonly SortedSet<int> Batches = new SortedSet<int>();
            public readonly List<XElement> Items = new List<XElement>(), Found = new List<XElement>();
        }

        private readonly XElement data;
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Sync> syncs = new Dictionary<string, Sync>();
        public readonly List<string> Feedback = new List<string>();

        public CloudServer(string dataPath, int port)
        {
            data = XElement.Load(dataPath);
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            string kind = path.Substring(path.LastIndexOf('/') + 1);
            Func<XElement, XElement> handler = null;
            switch (path)
            {
                case "/ce/level/query":
                case "/ce/levelOne/query":
                case "/ce/getHomePage/query":
                case "/ce/getPart/query":
                    handler = Query;
                    break;
                case "/ce/manufacturer":
                    handler = Manufacturers;
                    break;
                case "/ce/feedback":
                    handler = AddFeedback;
                    break;
                case "/ce/sync/pushmfr":
                case "/ce/sync/matchmfr":
                case "/ce/sync/pushpart":
                case "/ce/sync/matchpart":
                    handler = request => SyncBatch(request, kind);
                    break;
                case "/ce/sync/summary":
                    handler = Summary;
                    break;
            }
            string reply = "";
            if (handler == null)
            {
                context.Response.StatusCode = 404;
            }
            else
            {
                try
                {
                    XElement request;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream))
                    {
                        request = XElement.Parse(reader.ReadToEnd());
                    }
                    CheckSession((string)request.Element("SessionId"));
                    reply = handler(request).ToString();
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    reply = new XElement("Exception", new XElement("code", e is CloudException ? ((CloudException)e).Code : 1), new XElement("message", e.Message)).ToString();
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "application/xml";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private void CheckSession(string sessionId)
        {
            bool live = data.Elements("Session").Any(s => (string)s.Attribute("id") == sessionId
                && DateTime.Parse((string)s.Attribute("expires"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) > DateTime.UtcNow);
            if (!live)
            {
                throw new CloudException(2, "The session is not valid or has expired.");
            }
        }

        private static string Required(XElement parent, string name)
        {
            XElement element = parent.Element(name);
            if (element == null)
            {
                throw new CloudException(1, "The request has no " + name + ".");
            }
            return element.Value;
        }

        private XElement Manufacturer(string id)
        {
            return data.Elements("Manufacturer").FirstOrDefault(m => (string)m.Attribute("id") == id);
        }

        // A field of a part; manufacturerName comes from the part's manufacturer.
        private string Value(XElement part, string field)
        {
            if (field == "manufacturerName")
            {
                XElement manufacturer = Manufacturer((string)part.Attribute("manufacturerId"));
                return manufacturer != null ? (string)manufacturer.Attribute("mfr_name") : "";
            }
            return (string)part.Attribute(field) ?? "";
        }

        private IEnumerable<XElement> Fields()
        {
            return data.Elements("Field");
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // Parts search, facets and pivots: solr_query holds q, fq, rows, start and the facet parameters.
        private XElement Query(XElement request)
        {
            XElement criteria = request.Element("Criteria") ?? new XElement("Criteria");
            ILookup<string, string> parameters = Required(criteria, "solr_query").Split('&').Where(p => p != "")
                .Select(p => p.Split(new[] { '=' }, 2))
                .ToLookup(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");

            IEnumerable<XElement> matches = data.Elements("Part");
            string q = parameters["q"].DefaultIfEmpty("*:*").First();
            Match fieldQuery = Regex.Match(q, @"^(\w+):(.*)$");
            if (q != "*:*" && fieldQuery.Success)
            {
                matches = matches.Where(p => Same(Value(p, fieldQuery.Groups[1].Value), fieldQuery.Groups[2].Value));
            }
            else if (q != "*:*")
            {
                string[] terms = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                matches = matches.Where(p => terms.All(t => Fields().Any(f => Value(p, (string)f.Attribute("name")).IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)));
            }
            foreach (string filter in parameters["fq"])
            {
                Match fq = Regex.Match(filter, @"^(\w+):\(?(.*?)\)?$");
                matches = matches.Where(p => Same(Value(p, fq.Groups[1].Value), fq.Groups[2].Value));
            }
            if (Same((string)criteria.Element("red_mfr_name_included"), "False"))
            {
                matches = matches.Where(p => (string)Manufacturer((string)p.Attribute("manufacturerId"))?.Attribute("mfr_status") != "R");
            }
            if (Same((string)criteria.Element("red_mfr_part_included"), "False"))
            {
                matches = matches.Where(p => Value(p, "status") != "R");
            }
            string statuses = (string)criteria.Element("mfr_part_status") ?? "";
            if (statuses != "")
            {
                matches = matches.Where(p => Value(p, "status") != "" && statuses.Contains(Value(p, "status")));
            }
            List<XElement> found = matches.ToList();

            int start = int.Parse(parameters["start"].DefaultIfEmpty("0").First());
            int rows = int.Parse(parameters["rows"].DefaultIfEmpty("10").First());
            XElement results = new XElement("Results", found.Skip(start).Take(rows).Select(p => new XElement("Row",
                Fields().Where(f => p.Attribute((string)f.Attribute("name")) != null || (string)f.Attribute("name") == "manufacturerName")
                    .Select(f => new XElement((string)f.Attribute("name"), new XAttribute("title", (string)f.Attribute("title")), Value(p, (string)f.Attribute("name")))))));

            IEnumerable<XElement> facetFields = Fields().Where(f => (string)f.Attribute("facet") == "1");
            if (parameters["facet.field"].Any())
            {
                facetFields = facetFields.Where(f => parameters["facet.field"].Contains((string)f.Attribute("name")));
            }
            XElement facets = new XElement("Facets");
            foreach (XElement field in facetFields)
            {
                string name = (string)field.Attribute("name");
                int limit = int.Parse(parameters["f." + name + ".facet.limit"].Concat(parameters["facet.limit"]).DefaultIfEmpty("100").First());
                IEnumerable<string> values = found.Select(p => Value(p, name)).Where(v => v != "")
                    .GroupBy(v => v).OrderByDescending(g => g.Count()).Select(g => g.Key);
                facets.Add((limit < 0 ? values : values.Take(limit)).Select(v =>
                    new XElement(name, new XAttribute("title", (string)field.Attribute("title")), new XAttribute("uom", (string)field.Attribute("uom") ?? ""), v)));
            }

            XElement pivots = new XElement("FacetPivots", found.GroupBy(p => Value(p, "partType")).Select(type => new XElement("PartType",
                new XElement("partType", type.Key),
                type.Select(p => Value(p, "partCategory")).Distinct().Select(c => new XElement("PartCategory", new XElement("partCategory", c))))));

            return new XElement("QueryReply",
                new XElement("Header", new XElement("numFound", found.Count), new XElement("start", start), new XElement("rows", rows)),
                results, facets, pivots);
        }

        // Manufacturers that meet every criterion: Equal, GreaterThan, StartsWith, EndsWith, Contains.
        private XElement Manufacturers(XElement request)
        {
            List<XElement> criteria = (request.Element("Criteria") ?? new XElement("Criteria")).Elements("Criterion").Elements().ToList();
            IEnumerable<XElement> found = data.Elements("Manufacturer").Where(m => criteria.All(c => Holds(m, c)));
            return new XElement("Update", new XElement("ManufacturerList", found.Select(m =>
                new XElement("Manufacturer", m.Attributes().Select(a => new XElement(a.Name, a.Value)))).ToList()));
        }

        private static bool Holds(XElement manufacturer, XElement criterion)
        {
            string value = (string)manufacturer.Attribute(criterion.Name) ?? "";
            string wanted = criterion.Value;
            int order = (string)criterion.Attribute("type") == "Integer"
                ? long.Parse(value == "" ? "0" : value).CompareTo(long.Parse(wanted))
                : string.Compare(value, wanted, StringComparison.OrdinalIgnoreCase);
            switch ((string)criterion.Attribute("operator"))
            {
                case "Equal":
                    return order == 0;
                case "GreaterThan":
                    return order > 0;
                case "StartsWith":
                    return value.StartsWith(wanted, StringComparison.OrdinalIgnoreCase);
                case "EndsWith":
                    return value.EndsWith(wanted, StringComparison.OrdinalIgnoreCase);
                case "Contains":
                    return value.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
                default:
                    throw new CloudException(1, "Operator '" + (string)criterion.Attribute("operator") + "' is not supported.");
            }
        }

        private XElement AddFeedback(XElement request)
        {
            string text = Required(request.Element("Feedback") ?? request, "feedback_text");
            lock (Feedback)
            {
                Feedback.Add(text);
            }
            Console.WriteLine("Feedback: " + text);
            return new XElement("Feedback", new XAttribute("operation", "Add"), new XElement("count", Feedback.Count));
        }

        // Add stores a batch; Push or Match closes the sync and does its work; Delete drops it.
        private XElement SyncBatch(XElement request, string kind)
        {
            string operation = (string)request.Attribute("operation");
            string syncId = Required(request, "SyncId");
            Sync sync;
            syncs.TryGetValue(syncId, out sync);
            switch (operation)
            {
                case "Add":
                    if (sync == null)
                    {
                        sync = syncs[syncId] = new Sync { Id = syncId, Kind = kind };
                    }
                    sync.BatchCount = int.Parse(Required(request, "BatchCount"));
                    sync.Batches.Add(int.Parse(Required(request, "Batch")));
                    sync.Items.AddRange(request.Elements().Where(e => e.Name.LocalName.EndsWith("List")).Elements());
                    break;
                case "Push":
                case "Match":
                    if (sync == null)
                    {
                        throw new CloudException(1, "Sync " + syncId + " is not found.");
                    }
                    Close(sync);
                    break;
                case "Delete":
                    syncs.Remove(syncId);
                    return new XElement("Sync", new XAttribute("operation", operation), new XElement("SyncId", syncId), new XElement("state", "Deleted"));
                default:
                    throw new CloudException(1, "Sync operation '" + operation + "' is not supported.");
            }
            return new XElement("Sync", new XAttribute("operation", operation), new XElement("SyncId", syncId), new XElement("state", sync.State));
        }

        private void Close(Sync sync)
        {
            foreach (XElement item in sync.Items)
            {
                string mfrId = (string)item.Element("mfr_object_id");
                switch (sync.Kind)
                {
                    case "pushmfr":
                        {
                            XElement manufacturer = Manufacturer(mfrId);
                            if (manufacturer == null) continue;
                            manufacturer.SetAttributeValue("mfr_status", (string)item.Element("mfr_status"));
                            sync.Found.Add(new XElement("SummaryItem", new XElement("mfr_object_id", mfrId), new XElement("mfr_name", (string)manufacturer.Attribute("mfr_name"))));
                        }
                        break;
                    case "matchmfr":
                        {
                            XElement manufacturer = data.Elements("Manufacturer").FirstOrDefault(m => Same((string)m.Attribute("mfr_name"), (string)item.Element("mfr_name")));
                            if (manufacturer == null) continue;
                            sync.Found.Add(new XElement("SummaryItem", new XElement("mfr_object_id", (string)manufacturer.Attribute("id")), item.Element("mfr_name")));
                        }
                        break;
                    case "pushpart":
                        {
                            XElement part = data.Elements("Part").FirstOrDefault(p => (string)p.Attribute("id") == (string)item.Element("mfr_part_object_id"));
                            if (part == null) continue;
                            part.SetAttributeValue("status", (string)item.Element("mfr_part_status"));
                            sync.Found.Add(new XElement("SummaryItem", item.Element("mfr_part_object_id"),
                                new XElement("mfr_part_number", Value(part, "manufacturerPartNumber")), new XElement("mfr_object_id", Value(part, "manufacturerId"))));
                        }
                        break;
                    case "matchpart":
                        {
                            XElement part = data.Elements("Part").FirstOrDefault(p => Value(p, "manufacturerId") == mfrId
                                && Same(Value(p, "manufacturerPartNumber"), (string)item.Element("manufacturerPartNumber")));
                            if (part == null) continue;
                            sync.Found.Add(new XElement("SummaryItem", new XElement("mfr_part_object_id", Value(part, "id")),
                                new XElement("mfr_part_number", (string)item.Element("manufacturerPartNumber")), new XElement("mfr_object_id", mfrId)));
                        }
                        break;
                }
            }
            sync.State = "Completed";
        }

        // Status gives the header of a sync; any other operation adds the items found.
        private XElement Summary(XElement request)
        {
            Sync sync;
            XElement reply = new XElement("SyncSummaryReply");
            if (!syncs.TryGetValue(Required(request, "SyncId"), out sync))
            {
                return reply;
            }
            reply.Add(new XElement("SummaryHeader",
                new XElement("sync_id", sync.Id),
                new XElement("kind", sync.Kind),
                new XElement("batches_received", sync.Batches.Count),
                new XElement("batch_count", sync.BatchCount),
                new XElement("items", sync.Items.Count),
                new XElement("found", sync.Found.Count),
                new XElement("state", sync.State)));
            if ((string)request.Attribute("operation") != "Status")
            {
                reply.Add(new XElement("SummaryList", sync.Found));
            }
            return reply;
        }
    }
}
