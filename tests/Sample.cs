/*
 * Starts the example host and a local cloud server, and gives tests short helpers over the host's
 * Innovator connection. The constructor must pick a port, start the server from Data.xml, and only
 * then point CE_SolrURL at it, while Dispose stops the server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Aras.IOM;
using Cloud;

namespace ServerMethods.Tests
{
    // The example host's setup, with the cloud replacement started in-process on a free port and CE_SolrURL pointed at it.
    public sealed class Sample : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Inn is already connected when the
        /// constructor calls Set.
        /// </summary>
        public readonly Innovator Inn = Host.Program.Start();
        public readonly CloudServer Cloud;
        public readonly string CloudUrl;

        public Sample()
        {
            // Binding to port 0 lets the system choose a free port, and the probe is stopped so
            // that the cloud server can bind that port itself.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Cloud = new CloudServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data.xml"), port);
            Cloud.Start();
            CloudUrl = "http://127.0.0.1:" + port;
            Set("Variable", "name", "CE_SolrURL", "value", CloudUrl);
        }

        public Item Call(string method, string body = "")
        {
            return Inn.applyMethod(method, body);
        }

        public Item Apply(string aml)
        {
            // Callers pass bare Item elements, and the AML root element is added here.
            return Inn.applyAML("<AML>" + aml + "</AML>");
        }

        public Item Get(string type, string property, string value)
        {
            Item item = Inn.newItem(type, "get");
            item.setProperty(property, value);
            return item.apply();
        }

        // Edits one property of the item found by another.
        public Item Set(string type, string property, string value, string setProperty, string setValue)
        {
            Item item = Get(type, property, value);
            item.setAction("edit");
            item.setProperty(setProperty, setValue);
            return item.apply();
        }

        public void Dispose()
        {
            Cloud.Stop();
        }
    }
}
