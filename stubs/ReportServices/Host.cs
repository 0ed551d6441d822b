// Stand-in host of the two report services: a small self-made ASP.NET host (Debian's xsp4 does not
// start on this Mono). It serves the .asmx files beside it on http://127.0.0.1:<port>/ through
// HttpListener and HttpRuntime (copying its assemblies to bin/ there first) until it is killed, or until the process <parent-pid> (optional) ends.
// Usage: mono ReportServices.exe <port> [parent-pid]
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Dorvitec.ReportServices
{
    public class Host : MarshalByRefObject
    {
        static void Main(string[] args)
        {
            if (args.Length > 1)
            {
                // Mono's Process can't watch a process it did not start, so this looks in /proc.
                string parent = "/proc/" + int.Parse(args[1]);
                new Thread(() =>
                {
                    while (Directory.Exists(parent)) Thread.Sleep(1000);
                    Environment.Exit(0);
                }) { IsBackground = true }.Start();
            }
            // ASP.NET loads the services' assemblies from bin/ under the served folder only.
            string root = AppDomain.CurrentDomain.BaseDirectory, bin = Path.Combine(root, "bin");
            Directory.CreateDirectory(bin);
            foreach (string file in new[] { "ReportServices.exe", "Torvoza.Stubs.dll" })
                File.Copy(Path.Combine(root, file), Path.Combine(bin, file), true);
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", root);
            host.Run(int.Parse(args[0]));
        }

        public void Run(int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(c => HttpRuntime.ProcessRequest(new Request((HttpListenerContext)c)), context);
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    class Request : SimpleWorkerRequest
    {
        readonly HttpListenerContext context;
        readonly byte[] body;
        readonly MemoryStream output = new MemoryStream();

        public Request(HttpListenerContext context)
            : base(context.Request.Url.AbsolutePath.TrimStart('/'), context.Request.Url.Query.TrimStart('?'), TextWriter.Null)
        {
            this.context = context;
            MemoryStream input = new MemoryStream();
            context.Request.InputStream.CopyTo(input);
            body = input.ToArray();
        }

        public override string GetHttpVerbName() { return context.Request.HttpMethod; }
        public override string GetKnownRequestHeader(int index) { return context.Request.Headers[GetKnownRequestHeaderName(index)]; }
        public override string GetUnknownRequestHeader(string name) { return context.Request.Headers[name]; }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override void SendStatus(int statusCode, string statusDescription) { context.Response.StatusCode = statusCode; }
        public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            if (name == "Content-Type") context.Response.ContentType = value;
            else if (name != "Content-Length" && name != "Transfer-Encoding" && name != "Connection") context.Response.Headers[name] = value;
        }

        public override void SendResponseFromMemory(byte[] data, int length) { output.Write(data, 0, length); }
        public override void SendResponseFromFile(string filename, long offset, long length) { }
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
        public override void FlushResponse(bool finalFlush) { }

        public override void EndOfRequest()
        {
            context.Response.ContentLength64 = output.Length;
            context.Response.OutputStream.Write(output.ToArray(), 0, (int)output.Length);
            context.Response.Close();
        }
    }
}
