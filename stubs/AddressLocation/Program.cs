// Stand-in for the NSW address-location web service (Address_Location), which can't be reached
// here. It answers the GET that SOLVOFEN and SeldaLin send, reached through the caller's proxy
// setting, from the small address table addresses.csv beside it. Run: mono AddressLocation.exe PORT
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace AddressLocation
{
    /// <summary>
    /// Builds each reply only from the rows of the CSV file: road name, road type and suburb must
    /// match, matching the postcode narrows the rows only when at least one row fits it, and a
    /// house number with no exact match falls back to the numerically nearest row.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0])).Join();
        }

        public static Thread Start(int port)
        {
            var table = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "addresses.csv"))
                .Skip(1).Select(line => line.Split(',')).ToArray();
            var listener = new HttpListener();
            // The request carries the service's absolute URL and host, so any host is accepted.
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            var thread = new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    byte[] body;
                    try
                    {
                        body = Encoding.UTF8.GetBytes(Answer(table, context.Request.QueryString).ToString());
                        context.Response.ContentType = "application/json";
                    }
                    catch (Exception e)
                    {
                        // A request it can't answer, such as a house number with a letter, is a server error.
                        body = Encoding.UTF8.GetBytes(e.Message);
                        context.Response.StatusCode = 500;
                    }
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true };
            thread.Start();
            return thread;
        }

        static JObject Answer(string[][] table, System.Collections.Specialized.NameValueCollection query)
        {
            string projection = query["projection"] ?? "";
            bool mercator = projection.Equals("EPSG:3857", StringComparison.OrdinalIgnoreCase);
            if (!mercator && !projection.Equals("EPSG:4326", StringComparison.OrdinalIgnoreCase))
                return Reply("Unsupported projection " + projection, new JArray(), new string[0][], false);

            var rows = table.Where(row => Fits(row[1], query["roadName"], false) && Fits(row[2], query["roadType"], false)
                && Fits(row[3], query["suburb"], true)).ToArray();
            if (rows.Length == 0)
                return Reply("No road found for the given address", new JArray(), rows, false);

            var descriptions = new JArray();
            var inPostCode = rows.Where(row => Fits(row[4], query["postCode"], true)).ToArray();
            if (inPostCode.Length > 0)
            {
                descriptions.Add("Input parameters matched");
                rows = inPostCode;
            }
            descriptions.Add("Address Returned");
            var found = rows.Where(row => row[0] == query["houseNumber"]).ToArray();
            if (found.Length == 0)
            {
                descriptions.Add("Closest house number found");
                int houseNumber = int.Parse(query["houseNumber"]);
                found = rows.OrderBy(row => Math.Abs(int.Parse(row[0]) - houseNumber)).Take(1).ToArray();
            }
            return Reply(null, descriptions, found, mercator);
        }

        // An empty suburb or postCode matches any row.
        static bool Fits(string value, string wanted, bool emptyFitsAll)
        {
            return (emptyFitsAll && string.IsNullOrEmpty(wanted)) || string.Equals(value, wanted, StringComparison.OrdinalIgnoreCase);
        }

        static JObject Reply(string errMsg, JArray descriptions, string[][] rows, bool mercator)
        {
            var addresses = new JArray(rows.Select(row =>
            {
                double longitude = double.Parse(row[5], System.Globalization.CultureInfo.InvariantCulture);
                double latitude = double.Parse(row[6], System.Globalization.CultureInfo.InvariantCulture);
                if (mercator)
                {
                    longitude = 6378137 * longitude * Math.PI / 180;
                    latitude = 6378137 * Math.Log(Math.Tan(Math.PI / 4 + latitude * Math.PI / 360));
                }
                return new JObject(new JProperty("addressPoint", new JObject(new JProperty("centreX", longitude), new JProperty("centreY", latitude))));
            }));
            return new JObject(new JProperty("addressResult", new JObject(
                new JProperty("errMsg", errMsg),
                new JProperty("numRecs", addresses.Count),
                new JProperty("searchMethod", new JObject(new JProperty("methodDescriptions", descriptions))),
                new JProperty("addresses", addresses))));
        }
    }
}
