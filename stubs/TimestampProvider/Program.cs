// Stand-in: a small working replacement of the timestamp provider's web service, for tries of the
// example host. It keeps its customers in memory while it runs.
//   GET /order?value=&prodString=&tsOrg=&tsNIF=&tsEmail=...  credits value timestamps to tsNIF
//   GET /balance?nif=N        the customer's timestamps as a bare integer
//   GET /balance/json?nif=N   the customer's balance as JSON
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace TimestampProvider
{
    static class Program
    {
        class Customer
        {
            public int InitialTimestamps;
            public int Timestamps;
            public DateTime CreationDate;
        }

        static readonly Dictionary<string, Customer> customers = new Dictionary<string, Customer>();
        static int orders;

        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:8085/");
            listener.Start();
            Console.WriteLine("Listening on " + string.Join(" ", listener.Prefixes));

            while (true)
            {
                var context = listener.GetContext();
                var url = context.Request.RawUrl;
                Console.WriteLine(context.Request.HttpMethod + " " + url);

                var query = HttpUtility.ParseQueryString(url.Substring(url.IndexOf('?') + 1), Encoding.GetEncoding("ISO-8859-1"));
                var status = 200;
                string body;
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/order":
                        body = Order(query);
                        break;
                    case "/balance":
                    case "/balance/json":
                        body = Balance(query["nif"], context.Request.Url.AbsolutePath == "/balance/json", out status);
                        break;
                    default:
                        status = 404;
                        body = "Not found";
                        break;
                }

                Console.WriteLine(status + " " + body);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static string Order(NameValueCollection query)
        {
            int value;
            if (!int.TryParse(query["value"], out value) || value <= 0)
            {
                return "-1 value must be a positive whole number";
            }

            var missing = new[] { "prodString", "tsOrg", "tsNIF", "tsEmail" }.FirstOrDefault(name => query[name] == null);
            if (missing != null)
            {
                return "-1 missing " + missing;
            }

            Customer customer;
            if (!customers.TryGetValue(query["tsNIF"], out customer))
            {
                customers[query["tsNIF"]] = customer = new Customer { InitialTimestamps = value, CreationDate = DateTime.Now };
            }

            customer.Timestamps += value;
            return string.Format("{0} {1:s} {2} timestamps for {3} ({4})", ++orders, DateTime.Now, value, query["tsNIF"], query["tsOrg"]);
        }

        static string Balance(string nif, bool json, out int status)
        {
            Customer customer;
            if (nif == null || !customers.TryGetValue(nif, out customer))
            {
                status = 403;
                return json ? "{\"code\":\"403\",\"detail\":\"Unknown user\"}" : "Unknown user";
            }

            status = 200;
            return json
                ? string.Format("{{\"initialTimestamps\":{0},\"timestamps\":{1},\"creationDate\":\"{2:s}\",\"expires\":12}}",
                                customer.InitialTimestamps, customer.Timestamps, customer.CreationDate)
                : customer.Timestamps.ToString();
        }
    }
}
