// Stand-in for the PLM server: an in-memory item store loaded from AML files, which answers
// get/add/edit/update/delete/promoteItem, calls server methods by name on the method class the
// host gives it, and runs the handlers registered as 'Server Event' items.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using System.Xml;

namespace Aras.IOM
{
    /// <summary>
    /// Edit and update behave alike here, and no lock is checked or taken. In Innovator, update
    /// needs the item to be locked by the user, and edit locks and unlocks it around the change.
    /// </summary>
    public class Server
    {
        private readonly Type methodClass;
        private readonly XmlDocument storeDoc = new XmlDocument();
        private readonly List<XmlElement> items = new List<XmlElement>();

        public string DatabaseName = "Sample";

        // The sessions' HTTP contexts need the process to be a web application's, as under a web host.
        static Server()
        {
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
        }

        public Server(Type methodClass)
        {
            this.methodClass = methodClass;
        }

        public void LoadAML(string path)
        {
            Item result = new Innovator(this, "", NewHttpContext()).applyAML(File.ReadAllText(path));
            if (result.isError())
            {
                throw new InvalidOperationException(path + ": " + result.getErrorString());
            }
        }

        // Each login is a session of its own, with its own HTTP session.
        public Innovator Login(string loginName)
        {
            XmlElement user = items.FirstOrDefault(i => i.GetAttribute("type") == "User" && Value(i, "login_name") == loginName);
            if (user == null)
            {
                throw new InvalidOperationException("No user with login name '" + loginName + "'.");
            }
            return new Innovator(this, user.GetAttribute("id"), NewHttpContext());
        }

        private static HttpContext NewHttpContext()
        {
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(Guid.NewGuid().ToString("N"),
                new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            return context;
        }

        internal Item Apply(Innovator inn, Item request)
        {
            if (request.node == null)
            {
                return request.isError() ? request : inn.newError("There is no item to apply.");
            }
            HttpContext.Current = inn.httpContext;
            try
            {
                return Apply(inn, request.node);
            }
            catch (Exception e)
            {
                return inn.newError(e.Message);
            }
        }

        private Item Apply(Innovator inn, XmlElement request)
        {
            string type = request.GetAttribute("type");
            string action = request.GetAttribute("action");
            // Of the item events, this stub fires only onGet, onAfterAdd, onBeforeUpdate,
            // onAfterUpdate, onBeforeDelete, onAfterDelete and onAfterPromote. Innovator also
            // fires others, such as onBeforeAdd, onBeforeGet, onAfterGet and onBeforePromote,
            // which no handler here ever gets.
            switch (action)
            {
                case "get":
                    {
                        XmlElement onGet = Handlers(type, "onGet", null).FirstOrDefault();
                        return onGet != null ? Call(inn, Value(onGet, "method"), Copy(inn, request)) : Get(inn, request);
                    }
                case "add":
                    {
                        XmlElement stored = Store(inn, request);
                        return Fire(inn, type, "onAfterAdd", null, Copy(inn, stored)) ?? Copy(inn, stored);
                    }
                case "edit":
                case "update":
                    {
                        XmlElement stored = Find(request);
                        Item refused = Fire(inn, type, "onBeforeUpdate", null, Copy(inn, request));
                        if (refused != null) return refused;
                        foreach (XmlElement property in Properties(request))
                        {
                            SetValue(stored, property.Name, PropertyValue(inn, property));
                        }
                        ApplyRelationships(inn, request, stored.GetAttribute("id"));
                        return Fire(inn, type, "onAfterUpdate", null, Copy(inn, stored)) ?? Copy(inn, stored);
                    }
                case "delete":
                    {
                        XmlElement stored = Find(request);
                        Item context = Copy(inn, request);
                        Item refused = Fire(inn, type, "onBeforeDelete", null, context);
                        if (refused != null) return refused;
                        Remove(stored);
                        return Fire(inn, type, "onAfterDelete", null, context) ?? context;
                    }
                case "promoteItem":
                    {
                        XmlElement stored = Find(request);
                        string state = Value(request, "state");
                        // The requested state is written as it stands, with no lifecycle check.
                        // Innovator's promoteItem refuses a state that the item's lifecycle map
                        // gives no transition to from the current state.
                        SetValue(stored, "state", state);
                        return Fire(inn, type, "onAfterPromote", state, Copy(inn, stored)) ?? Copy(inn, stored);
                    }
                default:
                    return Call(inn, action, Copy(inn, request));
            }
        }

        private Item Call(Innovator inn, string methodName, Item context)
        {
            MethodInfo method = methodClass.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Item) }, null);
            if (method == null || method.ReturnType != typeof(Item))
            {
                return inn.newError("Method '" + methodName + "' is not found.");
            }
            try
            {
                return (Item)method.Invoke(null, new object[] { context });
            }
            catch (TargetInvocationException e)
            {
                return inn.newError(e.InnerException.Message);
            }
        }

        private IEnumerable<XmlElement> Handlers(string type, string eventName, string state)
        {
            return items.Where(i => i.GetAttribute("type") == "Server Event" && Value(i, "source_type") == type && Value(i, "event") == eventName
                && (Value(i, "state") == "" || Value(i, "state") == state)).ToList();
        }

        // Runs the handlers of an event; the first error item is the answer, else null.
        private Item Fire(Innovator inn, string type, string eventName, string state, Item context)
        {
            foreach (XmlElement handler in Handlers(type, eventName, state))
            {
                Item answer = Call(inn, Value(handler, "method"), context);
                if (answer != null && answer.isError()) return answer;
            }
            return null;
        }

        private Item Get(Innovator inn, XmlElement query)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement result = (XmlElement)doc.AppendChild(doc.CreateElement("Result"));
            foreach (XmlElement stored in Select(query, null))
            {
                result.AppendChild(Expand(doc, stored, query));
            }
            if (!result.HasChildNodes)
            {
                return inn.newError("No items of type " + query.GetAttribute("type") + " found.");
            }
            return new Item(inn, doc, result.ChildNodes.Cast<XmlElement>());
        }

        private List<XmlElement> Select(XmlElement query, string sourceId)
        {
            IEnumerable<XmlElement> found = items.Where(i => Matches(i, query) && (sourceId == null || Value(i, "source_id") == sourceId));
            string[] orderBy = query.GetAttribute("orderBy").Trim().Split(' ');
            if (orderBy[0] != "")
            {
                Comparer<string> comparer = Comparer<string>.Create(CompareValues);
                found = orderBy.Length > 1 && orderBy[1].Equals("DESC", StringComparison.OrdinalIgnoreCase)
                    ? found.OrderByDescending(i => Value(i, orderBy[0]), comparer)
                    : found.OrderBy(i => Value(i, orderBy[0]), comparer);
            }
            int maxRecords;
            if (int.TryParse(query.GetAttribute("maxRecords"), out maxRecords) && maxRecords > 0)
            {
                found = found.Take(maxRecords);
            }
            return found.ToList();
        }

        private static int CompareValues(string a, string b)
        {
            double x, y;
            if (double.TryParse(a, out x) && double.TryParse(b, out y)) return x.CompareTo(y);
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private bool Matches(XmlElement stored, XmlElement query)
        {
            if (stored.GetAttribute("type") != query.GetAttribute("type")) return false;
            if (query.GetAttribute("id") != "" && stored.GetAttribute("id") != query.GetAttribute("id")) return false;
            foreach (XmlElement criterion in Properties(query))
            {
                string value = criterion.Name == "id" ? stored.GetAttribute("id") : Value(stored, criterion.Name);
                XmlElement nested = criterion["Item"];
                if (nested != null)
                {
                    XmlElement referenced = ById(value);
                    if (referenced == null || !Matches(referenced, nested)) return false;
                }
                else if (!Holds(value, criterion.GetAttribute("condition"), criterion.InnerText))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool Holds(string value, string condition, string criterion)
        {
            switch (condition)
            {
                case "":
                case "eq":
                    return value.Equals(criterion, StringComparison.OrdinalIgnoreCase);
                case "ne":
                    return !value.Equals(criterion, StringComparison.OrdinalIgnoreCase);
                case "like":
                    string pattern = "^" + Regex.Escape(criterion).Replace("\\*", ".*").Replace("%", ".*") + "$";
                    return Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase);
                case "is null":
                    return value == "";
                // Only eq, ne, like and is null are understood, and any other condition throws.
                // AML in Innovator also accepts conditions such as gt, lt, in and is not null.
                default:
                    throw new InvalidOperationException("Condition '" + condition + "' is not supported.");
            }
        }

        // A copy of a stored item for an answer: references carry type and keyed_name, related_id and
        // the properties that the query names with a nested item hold the referenced item, and the
        // query's Relationships bring the matching items whose source_id is this item.
        private XmlElement Expand(XmlDocument doc, XmlElement stored, XmlElement query)
        {
            XmlElement copy = (XmlElement)doc.ImportNode(stored, true);
            foreach (XmlElement property in copy.ChildNodes.Cast<XmlElement>().ToList())
            {
                XmlElement referenced = ById(property.InnerText);
                if (referenced == null) continue;
                property.SetAttribute("type", referenced.GetAttribute("type"));
                property.SetAttribute("keyed_name", Value(referenced, "keyed_name") != "" ? Value(referenced, "keyed_name") : Value(referenced, "name"));
                XmlElement nested = query != null && query[property.Name] != null ? query[property.Name]["Item"] : null;
                if (nested != null || property.Name == "related_id")
                {
                    property.InnerText = "";
                    property.AppendChild(Expand(doc, referenced, nested));
                }
            }
            XmlElement relationshipQueries = query != null ? query["Relationships"] : null;
            if (relationshipQueries != null)
            {
                XmlElement relationships = (XmlElement)copy.AppendChild(doc.CreateElement("Relationships"));
                foreach (XmlElement relationshipQuery in relationshipQueries.ChildNodes.OfType<XmlElement>())
                {
                    foreach (XmlElement related in Select(relationshipQuery, stored.GetAttribute("id")))
                    {
                        relationships.AppendChild(Expand(doc, related, relationshipQuery));
                    }
                }
            }
            return copy;
        }

        private Item Copy(Innovator inn, XmlElement element)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement copy = (XmlElement)doc.AppendChild(element.OwnerDocument == storeDoc ? Expand(doc, element, null) : doc.ImportNode(element, true));
            return new Item(inn, doc, new[] { copy });
        }

        private XmlElement Store(Innovator inn, XmlElement request)
        {
            string id = request.GetAttribute("id") != "" ? request.GetAttribute("id") : Guid.NewGuid().ToString("N").ToUpperInvariant();
            if (ById(id) != null)
            {
                throw new InvalidOperationException("An item with id " + id + " exists already.");
            }
            XmlElement stored = storeDoc.CreateElement("Item");
            stored.SetAttribute("type", request.GetAttribute("type"));
            stored.SetAttribute("id", id);
            foreach (XmlElement property in Properties(request))
            {
                SetValue(stored, property.Name, PropertyValue(inn, property));
            }
            items.Add(stored);
            ApplyRelationships(inn, request, id);
            return stored;
        }

        private void ApplyRelationships(Innovator inn, XmlElement request, string sourceId)
        {
            XmlElement relationships = request["Relationships"];
            if (relationships == null) return;
            foreach (XmlElement related in relationships.ChildNodes.OfType<XmlElement>().Where(i => i.GetAttribute("action") != "").ToList())
            {
                if (related.GetAttribute("action") == "add")
                {
                    SetValue(related, "source_id", sourceId);
                }
                Item answer = Apply(inn, related);
                if (answer.isError()) throw new InvalidOperationException(answer.getErrorString());
            }
        }

        // A property holding an item: a get takes the found item's id, an add adds it first, else its id.
        private string PropertyValue(Innovator inn, XmlElement property)
        {
            XmlElement nested = property["Item"];
            if (nested == null) return property.InnerText;
            string action = nested.GetAttribute("action");
            if (action != "get" && action != "add") return nested.GetAttribute("id");
            Item answer = Apply(inn, nested);
            if (answer.isError()) throw new InvalidOperationException(answer.getErrorString());
            return answer.getID();
        }

        private XmlElement Find(XmlElement request)
        {
            XmlElement stored = ById(request.GetAttribute("id"));
            if (stored == null || stored.GetAttribute("type") != request.GetAttribute("type"))
            {
                throw new InvalidOperationException("No " + request.GetAttribute("type") + " with id " + request.GetAttribute("id") + " found.");
            }
            return stored;
        }

        private void Remove(XmlElement stored)
        {
            items.Remove(stored);
            foreach (XmlElement related in items.Where(i => Value(i, "source_id") == stored.GetAttribute("id")).ToList())
            {
                Remove(related);
            }
        }

        private XmlElement ById(string id)
        {
            return id == "" ? null : items.FirstOrDefault(i => i.GetAttribute("id") == id);
        }

        private static IEnumerable<XmlElement> Properties(XmlElement item)
        {
            return item.ChildNodes.OfType<XmlElement>().Where(p => p.Name != "Relationships").ToList();
        }

        private static string Value(XmlElement item, string name)
        {
            XmlElement property = item[name];
            return property != null ? property.InnerText : "";
        }

        private static void SetValue(XmlElement item, string name, string value)
        {
            XmlElement property = item[name] ?? (XmlElement)item.AppendChild(item.OwnerDocument.CreateElement(name));
            property.InnerText = value;
        }
    }
}
