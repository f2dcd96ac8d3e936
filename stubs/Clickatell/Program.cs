// Stand-in for the Clickatell SMS gateway's HTTP API (GET /messages/http/send?apiKey=&to=&content=),
// which cannot be reached from here. It listens on 127.0.0.1, accepts the one API key it is given,
// records each accepted message as a line on standard output and answers an unknown key with an
// errorDescription, as the service reads it.
// Start: mono ClickatellStandIn.exe <port> <apiKey>
using System;
using System.Net;
using System.Text;
using System.Web;

namespace ClickatellStandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            int nPort = int.Parse(args[0]);
            string sApiKey = args[1];
            int nMessageId = 0;

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + nPort + "/");
            listener.Start();
            Console.WriteLine("listening " + nPort);

            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                var query = HttpUtility.ParseQueryString(ctx.Request.Url.Query);
                string sAnswer;
                if (ctx.Request.Url.AbsolutePath != "/messages/http/send")
                {
                    ctx.Response.StatusCode = 404;
                    sAnswer = "{\"errorCode\":404,\"errorDescription\":\"Unknown resource\"}";
                }
                else if (query["apiKey"] != sApiKey)
                {
                    ctx.Response.StatusCode = 401;
                    sAnswer = "{\"errorCode\":1,\"errorDescription\":\"Invalid or missing API key\"}";
                }
                else if (string.IsNullOrEmpty(query["to"]) || string.IsNullOrEmpty(query["content"]))
                {
                    ctx.Response.StatusCode = 400;
                    sAnswer = "{\"errorCode\":2,\"errorDescription\":\"Missing recipient or content\"}";
                }
                else
                {
                    nMessageId++;
                    Console.WriteLine("sms to=" + query["to"] + " content=" + query["content"].Replace("\n", "\\n"));
                    sAnswer = "{\"messages\":[{\"apiMessageId\":\"" + nMessageId + "\",\"accepted\":true,\"to\":\"" + query["to"] + "\"}]}";
                }
                byte[] data = Encoding.UTF8.GetBytes(sAnswer);
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
        }
    }
}
