/*
 * Sends browser requests through the front server on port 8000 and checks what reaches a fake
 * backend on 8080 and what comes back to the browser. The Site fixture finds the folder holding
 * nginx.conf, starts the backend listener, launches both server processes there and polls until a
 * page loads. Serve copies the path, headers and body of each request it receives into public
 * fields, and the tests read those fields after awaiting their own call. Because the fields keep
 * only the latest request, each check assumes no other request came in between.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Starts the site as the README does (fastcgi-mono-server4 behind nginx, over src/ and its Web.config)
// and a small backend of its own on the RedirectPort in Tomcat's place.
public class Site : IDisposable
{
    /// <summary>
    /// Receives the requests the front server forwards; Serve answers them one at a time.
    /// </summary>
    readonly HttpListener backend = new HttpListener();
    readonly Process[] hosts;
    /// <summary>
    /// Overwritten by every request the backend receives, so they describe only the latest one.
    /// </summary>
    public string Path, Body;
    public NameValueCollection Headers;
    /// <summary>
    /// Redirects are off so tests see the 302 and 201 Location headers exactly as returned. Cookies
    /// are off so the Cookie header holds only what a test sets, and Set-Cookie headers arrive
    /// unchanged.
    /// </summary>
    public readonly HttpClient Browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        BaseAddress = new Uri("http://127.0.0.1:8000/"),
        Timeout = TimeSpan.FromSeconds(20)
    };

    public Site()
    {
        string root = AppContext.BaseDirectory;
        // Walks up from the test output directory until a folder holds nginx.conf; both processes
        // then run from that folder.
        while (!File.Exists(System.IO.Path.Combine(root, "nginx.conf")))
            root = System.IO.Path.GetDirectoryName(root);
        // Started before the hosts so the first forwarded request finds a listener.
        backend.Prefixes.Add("http://127.0.0.1:8080/");
        backend.Start();
        Task.Run(Serve);
        hosts = new[]
        {
            Process.Start(new ProcessStartInfo("fastcgi-mono-server4", "/applications=/:src /socket=tcp:127.0.0.1:9000") { WorkingDirectory = root }),
            Process.Start(new ProcessStartInfo("nginx", "-p . -c nginx.conf -g \"daemon off;\"") { WorkingDirectory = root })
        };
        // Tries up to 60 times with half-second gaps, about 30 seconds, until start.jsp returns
        // 200. Connection failures surface from .Result as AggregateException and are swallowed.
        // If the site never comes up, the constructor still returns and the tests fail on their
        // own.
        for (int i = 0; i < 60; i++)
        {
            try
            {
                if (Browser.GetAsync("start.jsp").Result.StatusCode == HttpStatusCode.OK)
                    break;
            }
            catch (AggregateException) { }
            Thread.Sleep(500);
        }
    }

    void Serve()
    {
        while (backend.IsListening)
        {
            HttpListenerContext c = backend.GetContext();
            Path = c.Request.Url.PathAndQuery;
            Headers = c.Request.Headers;
            Body = new StreamReader(c.Request.InputStream).ReadToEnd();
            string page = "<html><body>hello</body></html>";
            // The path picks the reply: redirect.jsp gets 302 and created.jsp gets 201, each with
            // a Location on the backend host. missing.jsp gets 404, and upper.jsp gets capitalised
            // tags. Every other path gets 200 and the lowercase page.
            if (Path == "/redirect.jsp")
            {
                c.Response.StatusCode = 302;
                c.Response.RedirectLocation = "http://127.0.0.1:8080/x.jsp";
                page = "";
            }
            if (Path == "/created.jsp")
            {
                c.Response.StatusCode = 201;
                c.Response.RedirectLocation = "http://127.0.0.1:8080/new.jsp";
                page = "";
            }
            if (Path == "/missing.jsp")
                c.Response.StatusCode = 404;
            if (Path == "/upper.jsp")
                page = "<HTML><BODY>hello</BODY></HTML>";
            // Both cookies go on every reply, the 404 and the redirects included.
            c.Response.AppendHeader("Set-Cookie", "JSESSIONID=fromtomcat; Path=/");
            c.Response.AppendHeader("Set-Cookie", "theme=dark; Expires=Wed, 21 Oct 2037 07:28:00 GMT; Path=/");
            byte[] bytes = Encoding.ASCII.GetBytes(page);
            c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }
    }

    public void Dispose()
    {
        // Kill(true) also ends each process's child processes.
        foreach (Process host in hosts)
            host.Kill(true);
        backend.Close();
    }
}

/// <summary>
/// One Site is shared by every test in this class.
/// </summary>
public class HandlerTests : IClassFixture<Site>
{
    readonly Site site;

    public HandlerTests(Site site)
    {
        this.site = site;
    }

    [Fact]
    public async Task GetPassesPathAndQueryAndInsertsBannerAfterBody()
    {
        HttpResponseMessage answer = await site.Browser.GetAsync("dir/page.jsp?a=1&b=two");
        string body = await answer.Content.ReadAsStringAsync();

        // The leading slash comes from resolving the relative path against BaseAddress.
        Assert.Equal("/dir/page.jsp?a=1&b=two", site.Path);
        // The banner goes right after the opening body tag; the backend page starts with
        // "<html><body>", so the table begins at character 12.
        Assert.StartsWith("<html><body><table bgcolor='blue'", body);
        Assert.Contains("demo version", body);
        // Content-Length must grow by the banner's size; string length equals byte count only
        // while the content is ASCII.
        Assert.Equal(body.Length, answer.Content.Headers.ContentLength);
    }

    [Fact]
    public async Task BannerFollowsBodyInCapitals()
    {
        string body = await site.Browser.GetStringAsync("upper.jsp");

        Assert.StartsWith("<HTML><BODY><table bgcolor='blue'", body);
    }

    [Fact]
    public async Task PostPassesFormBodyUnchanged()
    {
        // "+" and "%26" would change if decoded and re-encoded, so exact equality shows the body
        // was passed on unchanged.
        var form = new StringContent("name=a+b&x=%26", Encoding.ASCII, "application/x-www-form-urlencoded");

        (await site.Browser.PostAsync("form.jsp", form)).EnsureSuccessStatusCode();

        Assert.Equal("name=a+b&x=%26", site.Body);
        Assert.StartsWith("application/x-www-form-urlencoded", site.Headers["Content-Type"]);

        // Sent chunked without a Content-Length; the backend must still receive the whole body.
        var chunked = new HttpRequestMessage(HttpMethod.Post, "form.jsp") { Content = new StringContent("name=chunked") };
        chunked.Headers.TransferEncodingChunked = true;
        (await site.Browser.SendAsync(chunked)).EnsureSuccessStatusCode();
        Assert.Equal("name=chunked", site.Body);
    }

    [Fact]
    public async Task TellsTomcatWhoAsked()
    {
        (await site.Browser.GetAsync("who.jsp")).EnsureSuccessStatusCode();

        // The expected key is the MD5 of remote address, shared string and remote user (empty
        // here), joined in that order, then Base64.
        byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes("127.0.0.1" + "SharedWithTomcat" + ""));
        Assert.Equal("127.0.0.1", site.Headers["IIS-REMOTE-ADDR"]);
        // The expected name is the reverse lookup of the loopback address.
        Assert.Equal(Dns.GetHostEntry("127.0.0.1").HostName, site.Headers["IIS-REMOTE-NAME"]);
        Assert.Equal("", site.Headers["IIS-REMOTE-USER"]);
        Assert.Equal(Convert.ToBase64String(hash), site.Headers["IIS-HEADER-CRYPT-KEY"]);
    }

    [Fact]
    public async Task CarriesCookiesBothWays()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "session.jsp");
        request.Headers.Add("Cookie", "JSESSIONID=frombrowser");

        HttpResponseMessage answer = await site.Browser.SendAsync(request);

        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        Assert.Equal("JSESSIONID=frombrowser", site.Headers["Cookie"]);
        Assert.Contains("JSESSIONID=fromtomcat; Path=/", answer.Headers.GetValues("Set-Cookie"));
        Assert.Contains("theme=dark; Expires=Wed, 21 Oct 2037 07:28:00 GMT; Path=/", answer.Headers.GetValues("Set-Cookie"));
    }

    [Fact]
    public async Task RewritesRedirectToTheSiteHost()
    {
        // Returns once headers arrive; the 302 is not followed because the client's handler
        // disables redirects.
        HttpResponseMessage answer = await site.Browser.GetAsync("redirect.jsp", HttpCompletionOption.ResponseHeadersRead);

        Assert.Equal(HttpStatusCode.Found, answer.StatusCode);
        Assert.Equal("http://127.0.0.1:8000/x.jsp", answer.Headers.Location.ToString());

        answer = await site.Browser.GetAsync("created.jsp", HttpCompletionOption.ResponseHeadersRead);

        // The rewrite also applies to the Location on a 201, not only on redirects.
        Assert.Equal(HttpStatusCode.Created, answer.StatusCode);
        Assert.Equal("http://127.0.0.1:8000/new.jsp", answer.Headers.Location.ToString());
    }

    [Fact]
    public async Task BackendErrorNamesBothAddresses()
    {
        HttpResponseMessage answer = await site.Browser.GetAsync("missing.jsp");
        string text = await answer.Content.ReadAsStringAsync();

        // The backend's 404 reaches the browser as 500, with a page naming both the backend URL
        // and the URL the browser asked for.
        Assert.Equal(HttpStatusCode.InternalServerError, answer.StatusCode);
        Assert.Contains("Error for", text);
        Assert.Contains("http://127.0.0.1:8080/missing.jsp", text);
        Assert.Contains("http://127.0.0.1:8000/missing.jsp", text);
    }

    [Fact]
    public async Task AnswersManyRequestsInARow()
    {
        // Five requests in a row through the same client must each get 200.
        for (int i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.OK, (await site.Browser.GetAsync("again.jsp?n=" + i)).StatusCode);
    }
}
