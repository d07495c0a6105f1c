// Replacement for the telemetry server that the launcher posts its events to: it listens on
// 127.0.0.1 at the port given (8765 without one), answers each POST with 200 and prints its JSON
// body on one line.
using System;
using System.IO;
using System.Net;

static class Program
{
    static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8765") + "/");
        listener.Start();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
            {
                Console.WriteLine(reader.ReadToEnd());
            }
            context.Response.StatusCode = 200;
            context.Response.Close();
        }
    }
}
