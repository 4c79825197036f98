// Stand-in for one access-control server's REST API, which can't be had here: the calls the
// service makes (login, logout, users, users/{id}) under http://127.0.0.1:<port>/api/, with its
// own admin login, sessions in the bs-session-id header, and its own users, first read from a
// JSON file. Each request is printed as: port, method, path, status.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

sealed class AccessControlStandIn(int port, string login, string password, string usersFile)
{
    readonly List<JsonObject> users = JsonNode.Parse(File.ReadAllText(usersFile))!.AsArray()
        .Select(user => user!.AsObject()).ToList();
    readonly HashSet<string> sessions = new();

    public void Start()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/api/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        Handle(context);
                    }
                    catch (HttpListenerException ex)
                    {
                        Console.WriteLine(port + " " + ex.Message);
                    }
                });
            }
        }) { IsBackground = true }.Start();
    }

    void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = Uri.UnescapeDataString(request.Url!.AbsolutePath).Substring("/api/".Length).TrimEnd('/');
        var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        int status;
        JsonNode answer;
        lock (users)
        {
            try
            {
                (status, answer) = Answer(request.HttpMethod, path, body, request.Headers["bs-session-id"], context.Response);
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException)
            {
                (status, answer) = (400, Message("The body is not the JSON expected"));
            }
        }
        Console.WriteLine(port + " " + request.HttpMethod + " /api/" + path + " " + status);
        var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    (int, JsonNode) Answer(string method, string path, string body, string? session, HttpListenerResponse response)
    {
        if (method == "POST" && path == "login")
        {
            var user = JsonNode.Parse(body)?["User"];
            if ((string?)user?["login_id"] != login || (string?)user?["password"] != password)
                return (401, Message("Login failed"));
            var id = Guid.NewGuid().ToString("N");
            sessions.Add(id);
            response.Headers["bs-session-id"] = id;
            return (200, new JsonObject { ["User"] = new JsonObject { ["login_id"] = login } });
        }
        if (session == null || !sessions.Contains(session))
            return (401, Message("Login required"));
        if (method == "POST" && path == "logout")
        {
            sessions.Remove(session);
            return (200, Message("Logged out"));
        }
        if (method == "GET" && path == "users")
            return (200, new JsonObject { ["rows"] = new JsonArray(users.Select(user => user.DeepClone()).ToArray()) });
        if (method == "POST" && path == "users")
        {
            var user = JsonNode.Parse(body)?["User"]?.AsObject();
            var id = user?["user_id"]?.ToString();
            if (string.IsNullOrEmpty(id)) return (400, Message("user_id is missing"));
            if (Find(id) != null) return (409, Message("user_id " + id + " exists already"));
            users.Add(user!.DeepClone().AsObject());
            return (200, Message("Created"));
        }
        if (method == "PUT" && path.StartsWith("users/"))
        {
            var stored = Find(path.Substring("users/".Length));
            if (stored == null) return (404, Message("No such user"));
            var fields = JsonNode.Parse(body)?["User"]?.AsObject();
            if (fields == null) return (400, Message("User is missing"));
            foreach (var (name, value) in fields)
                stored[name] = value?.DeepClone();
            return (200, Message("Updated"));
        }
        return (404, Message("No such call"));
    }

    JsonObject? Find(string id) => users.FirstOrDefault(user => user["user_id"]?.ToString() == id);

    static JsonObject Message(string text) => new() { ["Response"] = new JsonObject { ["message"] = text } };
}
