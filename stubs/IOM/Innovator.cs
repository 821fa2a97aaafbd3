// Stand-in for the PLM server's object model: the session of a logged-in user on the stand-in Server.
using System;
using System.Globalization;
using System.Security;
using System.Web;

namespace Aras.IOM
{
    public class Innovator
    {
        internal readonly Server server;
        private readonly string userId;
        internal readonly HttpContext httpContext;

        internal Innovator(Server server, string userId, HttpContext httpContext)
        {
            this.server = server;
            this.userId = userId;
            this.httpContext = httpContext;
        }

        public Item newItem()
        {
            return new Item(this, "<Item isNew='1' isTemp='1'/>");
        }

        public Item newItem(string itemTypeName)
        {
            Item item = newItem();
            item.setAttribute("type", itemTypeName);
            return item;
        }

        public Item newItem(string itemTypeName, string action)
        {
            Item item = newItem(itemTypeName);
            item.setAction(action);
            return item;
        }

        public Item newResult(string text)
        {
            return new Item(this, "<Result>" + SecurityElement.Escape(text) + "</Result>");
        }

        public Item newError(string text)
        {
            return new Item(this, "<Fault><faultcode>SOAP-ENV:Server</faultcode><faultstring>" + SecurityElement.Escape(text) + "</faultstring></Fault>");
        }

        // Calls the server method with a context item whose inner AML is the body.
        public Item applyMethod(string methodName, string body)
        {
            return new Item(this, "<Item type='Method' action='" + methodName + "'>" + body + "</Item>").apply();
        }

        // Applies each item of the AML; the answer is the first error, else the last result.
        public Item applyAML(string aml)
        {
            Item request = new Item(this, aml);
            Item result = newResult("");
            for (int i = 0; i < request.getItemCount() && !result.isError(); i++)
            {
                result = request.getItemByIndex(i).apply();
            }
            return result;
        }

        public Item getItemById(string itemTypeName, string id)
        {
            Item item = newItem(itemTypeName, "get");
            item.setID(id);
            item = item.apply();
            return item.isError() ? null : item;
        }

        public string getUserID()
        {
            return userId;
        }

        public ServerConnection getConnection()
        {
            return new ServerConnection(server.DatabaseName);
        }

        public I18NSessionContext getI18NSessionContext()
        {
            return new I18NSessionContext();
        }

        // There is no licence server here: every feature is refused.
        public string ConsumeLicense(string featureName)
        {
            throw new InvalidOperationException("The licence for feature '" + featureName + "' is not granted.");
        }
    }

    public class ServerConnection
    {
        private readonly string databaseName;

        internal ServerConnection(string databaseName)
        {
            this.databaseName = databaseName;
        }

        public string GetDatabaseName()
        {
            return databaseName;
        }
    }

    public class I18NSessionContext
    {
        // Turns a value from the session's format into the server's neutral one.
        public string ConvertToNeutral(string value, string dataType, string format)
        {
            if (dataType != "date") return value;
            return DateTime.Parse(value, CultureInfo.InvariantCulture).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
