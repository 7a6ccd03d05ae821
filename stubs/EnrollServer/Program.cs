// Stand-in for the company's enrollment servers, which can't be had here: the registration server
// (REGISTER_SERVER_URL, POST /register) and the setup-information server (NOBRAIN_SERVER_URL,
// GET /setup), with each registered device's wap-provisioningdoc (GET /wap). Accounts come from
// accounts.txt beside it; registrations are kept in registrations.txt beside it, a line per device.
// Usage: EnrollServer.exe PORT [PROVIDER-ID] [DM-SERVER-ADDRESS]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace EnrollServer
{
    class Device
    {
        public string[] Account;
        public string Owner, Man, Mod, ClientName, ClientSecret, ServerSecret;
    }

    static class Program
    {
        static readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        static readonly string registrations = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registrations.txt");

        static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            random.GetBytes(bytes);
            return bytes;
        }

        static string RandomHex(int count)
        {
            return BitConverter.ToString(RandomBytes(count)).Replace("-", "");
        }

        static XElement Parm(string name, string value)
        {
            return new XElement("parm", new XAttribute("name", name), new XAttribute("value", value));
        }

        /// <summary>A line per device: its ID, owner, man, mod, client name and secrets, then its account's fields, each URL-encoded.</summary>
        static void SaveRegistrations()
        {
            File.WriteAllLines(registrations, devices.Select(pair => string.Join(",",
                new[] { pair.Key, pair.Value.Owner, pair.Value.Man, pair.Value.Mod, pair.Value.ClientName, pair.Value.ClientSecret, pair.Value.ServerSecret }
                    .Concat(pair.Value.Account).Select(HttpUtility.UrlEncode))));
        }

        static void LoadRegistrations()
        {
            if (!File.Exists(registrations))
                return;
            foreach (string line in File.ReadAllLines(registrations).Where(line => line.Length > 0))
            {
                string[] fields = line.Split(',').Select(HttpUtility.UrlDecode).ToArray();
                devices[fields[0]] = new Device
                {
                    Owner = fields[1], Man = fields[2], Mod = fields[3], ClientName = fields[4], ClientSecret = fields[5], ServerSecret = fields[6],
                    Account = fields.Skip(7).ToArray(),
                };
            }
        }

        static void Main(string[] args)
        {
            string prefix = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
            string providerId = args.Length > 1 ? args[1] : "DMServer";
            string dmAddress = args.Length > 2 ? args[2] : prefix + "dm";
            List<string[]> accounts = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt"))
                .Where(line => line.Length > 0 && line[0] != '#').Select(line => line.Split(',')).ToList();
            LoadRegistrations();

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                NameValueCollection query = request.HttpMethod == "POST"
                    ? HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd())
                    : request.QueryString;
                string devId = query["devId"] ?? "";
                Device device;
                bool registered = devices.TryGetValue(devId, out device);
                int status = 404;
                XElement body = null;
                switch (request.HttpMethod + " " + request.Url.AbsolutePath)
                {
                    case "POST /register":
                        string[] account = accounts.FirstOrDefault(a => a[0] == query["companyId"] && a[1] == query["uid"] && a[2] == query["password"]);
                        if (account == null)
                        {
                            status = 403;
                        }
                        else if (query["enroll"] == "1")
                        {
                            devices[devId] = new Device
                            {
                                Account = account, Owner = query["ownerName"], Man = query["man"], Mod = query["mod"],
                                ClientName = "client-" + RandomHex(8), ClientSecret = RandomHex(16), ServerSecret = RandomHex(16),
                            };
                            SaveRegistrations();
                            status = 200;
                        }
                        else if (devices.Remove(devId))
                        {
                            SaveRegistrations();
                            status = 200;
                        }
                        break;
                    case "GET /setup":
                        if (registered)
                        {
                            body = new XElement("SetupInformation",
                                new XElement("Contract", device.Account[3]),
                                new XElement("W7URL", dmAddress),
                                new XElement("PADDR", prefix + "wap?devId=" + HttpUtility.UrlEncode(devId)),
                                new XElement("Man", device.Man),
                                new XElement("Mod", device.Mod));
                        }
                        break;
                    case "GET /wap":
                        if (registered)
                        {
                            body = new XElement("wap-provisioningdoc",
                                new XElement("characteristic", new XAttribute("type", "APPLICATION"),
                                    Parm("PROVIDER-ID", providerId),
                                    Parm("ADDR", dmAddress),
                                    new XElement("characteristic", new XAttribute("type", "APPAUTH"),
                                        Parm("AAUTHLEVEL", "CLCRED"), Parm("AAUTHNAME", device.ClientName), Parm("AAUTHSECRET", device.ClientSecret)),
                                    new XElement("characteristic", new XAttribute("type", "APPAUTH"),
                                        Parm("AAUTHLEVEL", "SRVCRED"), Parm("AAUTHSECRET", device.ServerSecret),
                                        Parm("AAUTHDATA", Convert.ToBase64String(RandomBytes(16))))));
                        }
                        break;
                }
                if (body != null)
                {
                    status = 200;
                }
                Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.Url.PathAndQuery, status);
                byte[] content = Encoding.UTF8.GetBytes(body == null ? "" : body.ToString(SaveOptions.DisableFormatting));
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = content.Length;
                context.Response.OutputStream.Write(content, 0, content.Length);
                context.Response.Close();
            }
        }
    }
}
