// Stand-in for the PLM server's object model: an Item is a view on AML (XML) held in memory.
// Only the members that the server methods and the example host call are here.
using System.Collections.Generic;
using System.Xml;

namespace Aras.IOM
{
    public class Item
    {
        internal readonly Innovator innovator;
        internal XmlDocument dom;
        internal List<XmlElement> nodes = new List<XmlElement>();

        internal Item(Innovator innovator, XmlDocument dom, IEnumerable<XmlElement> nodes)
        {
            this.innovator = innovator;
            this.dom = dom;
            this.nodes.AddRange(nodes);
        }

        internal Item(Innovator innovator, string xml) : this(innovator, new XmlDocument(), new XmlElement[0])
        {
            Load(xml);
        }

        internal XmlElement node
        {
            get { return nodes.Count > 0 ? nodes[0] : null; }
        }

        private void Load(string xml)
        {
            dom = new XmlDocument();
            dom.XmlResolver = null;
            dom.LoadXml(xml);
            nodes.Clear();
            XmlElement root = dom.DocumentElement;
            if (root.Name == "Item")
            {
                nodes.Add(root);
            }
            else
            {
                foreach (XmlNode child in root.ChildNodes)
                {
                    if (child is XmlElement && child.Name == "Item") nodes.Add((XmlElement)child);
                }
            }
        }

        public Innovator getInnovator()
        {
            return innovator;
        }

        public Item newItem()
        {
            return innovator.newItem();
        }

        public Item newItem(string itemTypeName)
        {
            return innovator.newItem(itemTypeName);
        }

        public Item newItem(string itemTypeName, string action)
        {
            return innovator.newItem(itemTypeName, action);
        }

        public void loadAML(string aml)
        {
            Load(aml);
        }

        public Item apply()
        {
            // This stub passes the request straight to the in-memory server in this process,
            // unlike the IOM library, whose apply sends the AML to the server over the Innovator's
            // connection.
            return innovator.server.Apply(innovator, this);
        }

        public bool isError()
        {
            return dom.DocumentElement.Name == "Fault";
        }

        public string getErrorString()
        {
            return isError() ? dom.DocumentElement["faultstring"].InnerText : "";
        }

        public string getResult()
        {
            XmlElement root = dom.DocumentElement;
            return root.Name == "Result" && nodes.Count == 0 ? root.InnerText : "";
        }

        public int getItemCount()
        {
            return nodes.Count;
        }

        public Item getItemByIndex(int index)
        {
            return new Item(innovator, dom, new[] { nodes[index] });
        }

        public Item getItemsByXPath(string xpath)
        {
            XmlNode from = node ?? (XmlNode)dom.DocumentElement;
            List<XmlElement> found = new List<XmlElement>();
            foreach (XmlNode match in from.SelectNodes(xpath))
            {
                if (match is XmlElement) found.Add((XmlElement)match);
            }
            return new Item(innovator, dom, found);
        }

        public string getAttribute(string name)
        {
            return getAttribute(name, null);
        }

        public string getAttribute(string name, string defaultValue)
        {
            return node != null && node.HasAttribute(name) ? node.GetAttribute(name) : defaultValue;
        }

        public void setAttribute(string name, string value)
        {
            node.SetAttribute(name, value);
        }

        public string getID()
        {
            return getAttribute("id", "");
        }

        public void setID(string id)
        {
            setAttribute("id", id);
        }

        public string getType()
        {
            return getAttribute("type", "");
        }

        public string getAction()
        {
            return getAttribute("action", "");
        }

        public void setAction(string action)
        {
            setAttribute("action", action);
        }

        private XmlElement Property(string name, bool create)
        {
            if (node == null) return null;
            XmlElement property = node[name];
            if (property == null && create)
            {
                property = (XmlElement)node.AppendChild(dom.CreateElement(name));
            }
            return property;
        }

        public string getProperty(string name)
        {
            return getProperty(name, null);
        }

        // A property that holds an item gives that item's id.
        public string getProperty(string name, string defaultValue)
        {
            XmlElement property = name == null ? null : Property(name, false);
            if (property == null) return defaultValue;
            XmlElement nested = property["Item"];
            return nested != null ? nested.GetAttribute("id") : property.InnerText;
        }

        public void setProperty(string name, string value)
        {
            Property(name, true).InnerText = value ?? "";
        }

        public void setPropertyCondition(string name, string condition)
        {
            Property(name, true).SetAttribute("condition", condition);
        }

        public string getPropertyAttribute(string name, string attributeName)
        {
            return getPropertyAttribute(name, attributeName, null);
        }

        public string getPropertyAttribute(string name, string attributeName, string defaultValue)
        {
            XmlElement property = name == null ? null : Property(name, false);
            return property != null && property.HasAttribute(attributeName) ? property.GetAttribute(attributeName) : defaultValue;
        }

        public void setPropertyAttribute(string name, string attributeName, string value)
        {
            Property(name, true).SetAttribute(attributeName, value);
        }

        // The item nested in the property, or for a plain id with a type attribute an item of that type and id.
        public Item getPropertyItem(string name)
        {
            XmlElement property = name == null ? null : Property(name, false);
            if (property == null) return null;
            XmlElement nested = property["Item"];
            if (nested != null) return new Item(innovator, dom, new[] { nested });
            if (property.InnerText == "" || !property.HasAttribute("type")) return null;
            Item item = innovator.newItem(property.GetAttribute("type"));
            item.setID(property.InnerText);
            return item;
        }

        public void setPropertyItem(string name, Item item)
        {
            XmlElement property = Property(name, true);
            property.InnerText = "";
            if (item != null && item.node != null)
            {
                property.AppendChild(dom.ImportNode(item.node, true));
            }
        }

        public void setRelatedItem(Item item)
        {
            setPropertyItem("related_id", item);
        }

        public void addRelationship(Item item)
        {
            XmlElement relationships = Property("Relationships", true);
            relationships.AppendChild(dom.ImportNode(item.node, true));
        }

        public Item getRelationships(string itemTypeName)
        {
            return getItemsByXPath("Relationships/Item[@type='" + itemTypeName + "']");
        }

        // 0: not locked, 1: locked by the logged-in user, 2: locked by another user.
        public int getLockStatus()
        {
            string lockedById = getProperty("locked_by_id", "");
            if (lockedById == "") return 0;
            return lockedById == innovator.getUserID() ? 1 : 2;
        }

        public override string ToString()
        {
            return nodes.Count == 1 ? node.OuterXml : dom.OuterXml;
        }
    }
}
