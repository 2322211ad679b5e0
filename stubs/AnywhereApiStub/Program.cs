// Stand-in for the Anywhere API server, which can't be had here: a small HttpListener program
// that keeps its meeting rooms in memory. It serves the calls that AnywhereClient makes:
// POST /Token (password grant), and GET, POST and DELETE on /api/client/v1/conference.
// Usage: AnywhereApiStub.exe PREFIX USER PASSWORD, e.g. http://127.0.0.1:8085/ ldapsync anywhere-secret
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AnywhereApiStub
{
    public static class Program
    {
        private const string ConferencePath = "/api/client/v1/conference";
        private static readonly HashSet<string> tokens = new HashSet<string>();
        private static readonly Dictionary<int, JObject> rooms = new Dictionary<int, JObject>();
        private static int nextId = 1;

        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Anywhere API stand-in listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status;
                object body;
                try
                {
                    status = Handle(context.Request, args[1], args[2], out body);
                }
                catch (Exception ex)
                {
                    status = 400;
                    body = Error("bad_request", ex.Message);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static int Handle(HttpListenerRequest request, string user, string password, out object body)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            string text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();

            if (request.HttpMethod == "POST" && path == "/Token")
            {
                var form = HttpUtility.ParseQueryString(text);
                if (form["grant_type"] != "password" || form["username"] != user || form["password"] != password)
                {
                    body = new { error = "invalid_grant", error_description = "The user name or password is incorrect." };
                    return 400;
                }
                string token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                body = new { access_token = token, expires_in = 3600, token_type = "bearer" };
                return 200;
            }

            string authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring(7)))
            {
                body = Error("unauthorized", "A valid bearer token is required.");
                return 401;
            }

            if (path == ConferencePath && request.HttpMethod == "GET")
            {
                body = rooms.Values.ToList();
                return 200;
            }
            if (path == ConferencePath && request.HttpMethod == "POST")
            {
                JObject room = JObject.Parse(text);
                string name = (string)room["name"];
                if (string.IsNullOrEmpty(name) || rooms.Values.Any(r => (string)r["name"] == name))
                {
                    body = Error("invalid_room", string.IsNullOrEmpty(name) ? "A room needs a name." : "A room named " + name + " exists.");
                    return 400;
                }
                room["id"] = nextId;
                rooms[nextId++] = room;
                body = room;
                return 201;
            }
            if (path.StartsWith(ConferencePath + "/") && request.HttpMethod == "DELETE")
            {
                int.TryParse(path.Substring(ConferencePath.Length + 1), out int id);
                if (!rooms.TryGetValue(id, out JObject room))
                {
                    body = Error("not_found", "No room has the id " + id + ".");
                    return 404;
                }
                rooms.Remove(id);
                body = room;
                return 200;
            }
            body = Error("not_found", "No such resource.");
            return 404;
        }

        private static object Error(string error, string message)
        {
            return new { error, message };
        }
    }
}
