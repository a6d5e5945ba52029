/*
 * Tests HTTP_Helper against a small in-process HTTP server. The constructor picks a free port by
 * binding a TcpListener to port 0, then serves an in-memory map from path to bytes on a background
 * thread. The server answers 401 unless the Authorization header is Basic for user:secret, and 404
 * for unknown paths. Asynchronous downloads are awaited with a ManualResetEventSlim that either
 * the completion or the error event sets, within a 30-second limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using POPs_UpdateMiddleEast.Classes;
using Xunit;

//an update server on 127.0.0.1 and a free port, which checks the basic credentials itself
public class HTTP_HelperTests : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    readonly string server;

    public HTTP_HelperTests()
    {
        // Port 0 lets the operating system choose a free port, and the probe is stopped at once so
        // the HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        server = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();

        files["/versions.xml"] = Encoding.UTF8.GetBytes(VersionXMLTests.Xml);
        // These are 300,000 random bytes from the fixed seed 1, so the content is the same on each
        // run, and the test compares every byte.
        var zip = new byte[300000];
        new Random(1).NextBytes(zip);
        files["/1023/Files.zip"] = zip;

        listener.Prefixes.Add(server);
        listener.Start();
        // It runs as a background thread so it cannot keep the test process alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, GetContext throws HttpListenerException, and
            // returning here ends the serving thread.
            try { context = listener.GetContext(); }
            catch (HttpListenerException) { return; }
            byte[] body;
            if (context.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret")))
                context.Response.StatusCode = 401;
            else if (files.TryGetValue(context.Request.Url.AbsolutePath, out body))
            {
                // Sending the length lets the client know the total size, so the progress
                // percentage can reach 100.
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        listener.Close();
    }

    [Fact]
    public void VersionsXmlComesBackWithTheCredentials()
    {
        Assert.Equal(VersionXMLTests.Xml, new HTTP_Helper(server, "user", "secret").GetVersionsXML());
        // A wrong password gets a 401, which DownloadString raises as a WebException.
        Assert.Throws<WebException>(() => new HTTP_Helper(server, "user", "wrong").GetVersionsXML());
    }

    [Fact]
    public void DownloadEndsInCompleteWithTheWholeFile()
    {
        var helper = new HTTP_Helper(server, "user", "secret");
        var done = new ManualResetEventSlim();
        int lastProgress = 0;
        helper.DownloadProgress += (p) => lastProgress = p;
        helper.DownloadDataComplete += () => done.Set();
        // The error event also sets done, so a failed download ends the wait early and the byte
        // comparison fails instead of the wait timing out.
        helper.DownloadError += (e) => done.Set();
        var path = Path.GetTempFileName();

        helper.Download_FilesZip(1023, path);

        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(files["/1023/Files.zip"], File.ReadAllBytes(path));
        // The last progress report must be 100, which depends on the content length the server
        // sends.
        Assert.Equal(100, lastProgress);
        File.Delete(path);
    }

    [Fact]
    public void MissingFileEndsInDownloadError()
    {
        var helper = new HTTP_Helper(server, "user", "secret");
        var done = new ManualResetEventSlim();
        Exception error = null;
        helper.DownloadDataComplete += () => done.Set();
        helper.DownloadError += (e) => { error = e; done.Set(); };

        // The map has no /1023/SQL.zip, so the server answers 404 and the error event carries a
        // WebException.
        helper.Donwload_SQLCHANGE(1023, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip"));

        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        Assert.IsType<WebException>(error);
    }
}
