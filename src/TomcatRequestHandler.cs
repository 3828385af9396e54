/*
 * Forwards each incoming ASP.NET request to a backend HTTP server at a configured host and port,
 * then copies the backend's status, headers and body back to the client. The static constructor
 * reads appSettings once and fills the shared static fields that every request reads.
 * ProcessRequest builds the backend URL, copies headers and cookies through PrepareRequestHeaders,
 * streams any request body with WriteRequestData, rewrites response headers in
 * PrepareResponseHeaders, and then streams the body through TransferBuffer. When the licence
 * settings are missing or left at their placeholders, an HTML banner goes in after the first body
 * tag and Content-Length grows to match.
 */
using System;
using System.Security.Cryptography;

namespace JspISAPI.Net
{
  public class TomcatRequestHandler : System.Web.IHttpHandler
  {
    private static string _CryptKey = "";
    /// <summary>
    /// Starts at 8080; the static constructor overwrites it with the parsed RedirectPort setting.
    /// </summary>
    private static int _RedirectPort = 8080;
    /// <summary>
    /// Null means the backend host is taken from the incoming request's URL; an empty setting is
    /// turned into null.
    /// </summary>
    private static string _RedirectHost = null;
    /// <summary>
    /// Decides whether responses pass through untouched or get the banner and a larger
    /// Content-Length.
    /// </summary>
    private static bool _IsLicensed = false;
        private static string CryptKey
        {
            get
            {
                return _CryptKey;
            }
        }

        private static int RedirectPort
        {
            get
            {
                return _RedirectPort;
            }
        }

        public static string RedirectHost
        {
            get
            {
                return _RedirectHost;
            }
        }

        private static bool IsLicensed
        {
            get
            {
                return _IsLicensed;
            }
        }
        /// <summary>
        /// False, so ASP.NET does not pool and reuse one instance of this handler across requests.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    /// <summary>
    /// The static constructor appends the remaining rows; PrepareResponseHeaders adds this string's
    /// Length to Content-Length.
    /// </summary>
    static private string PromoString = "<table bgcolor='blue' cellspacing='1' cellpadding='1' style='font-family:Verdana;' width='700' align='center'><tr>";

    
        /// <summary>
        /// Runs once before the type is first used; a missing CryptKey throws here, and every later
        /// use of the type then fails with TypeInitializationException.
        /// </summary>
        static TomcatRequestHandler()
    {
      PromoString += "<td align='left' bgcolor='blue'><font size='3' color='white'>JspISAPI Demo</font></td></tr>";
      PromoString += "<tr><td align='left' bgcolor='white'><font size='2'>This is demo version, <a href='http://www.product-vendor.example/Products/JspISAPI.aspx' target='_blank'>click here</a> to buy full version.</font></td></tr></table><br>";


      string port = System.Configuration.ConfigurationManager.AppSettings["RedirectPort"];
      if(port == null)
        port = "8080";
      int.TryParse(port, out _RedirectPort);

      _CryptKey = System.Configuration.ConfigurationManager.AppSettings["CryptKey"];
      if (_CryptKey == null)
          throw new System.Configuration.ConfigurationErrorsException("CryptKey is not set in appSettings");


      _RedirectHost = System.Configuration.ConfigurationManager.AppSettings["RedirectHost"];
      if (_RedirectHost == "")
      {
          _RedirectHost = null;
      }

      string email = System.Configuration.ConfigurationManager.AppSettings["EmailAddress"];
      // Licensing needs all three conditions: EmailAddress set, EmailAddress different from its
      // placeholder, and Password different from its placeholder.
      if (!string.IsNullOrEmpty(email))
      {
          if (email != "*@*.com")
          {
              string password = System.Configuration.ConfigurationManager.AppSettings["Password"];
              if (password != "#####")
              {
                  _IsLicensed = true;
              }
          }
      }
    }


    #region IHttpHandler Members


    public void ProcessRequest(System.Web.HttpContext context)
    {
      
          Uri redirectUri = null;
          try
          {
      string rawUrl = context.Request.RawUrl;

      string host = RedirectHost ?? context.Request.Url.Host;

		  host = string.Format("{0}:{1}", host,RedirectPort);
          redirectUri = new Uri(string.Format("http://{0}{1}", host, rawUrl));
          System.Net.HttpWebRequest redirectRequest = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.CreateDefault(redirectUri);
          // Redirects are not followed, so 3xx responses reach the client with their Location
          // rewritten.
          redirectRequest.AllowAutoRedirect = false;

          // Headers must be set before WriteRequestData opens the request stream, because
          // HttpWebRequest rejects header changes after that.
          PrepareRequestHeaders(context, redirectUri.Host, redirectRequest, context.Request);
          if (context.Request.ContentLength > 0)
          {
              WriteRequestData(redirectRequest, context.Request);
          }

          // Status codes of 400 and above make GetResponse throw WebException; the catch below
          // wraps it with the backend URL and the original URL.
          System.Net.HttpWebResponse redirectResponse = (System.Net.HttpWebResponse)redirectRequest.GetResponse();

          PrepareResponseHeaders(context, context.Request.Url.Host, context.Response, redirectResponse);

          System.IO.Stream ostream = context.Response.OutputStream;

          System.IO.Stream istream = redirectResponse.GetResponseStream();

          TransferBuffer(istream, ostream);
          redirectResponse.Close();

          ostream.Close();
      }
      catch (System.Net.WebException wex)
      {
          throw new Exception(string.Format("Error for : \r\n{0}\r\n", redirectUri.ToString())+context.Request.Url.ToString(), wex);
      }
    }

    /// <summary>
    /// Decodes Base64 text and reads the bytes with the system default code page.
    /// </summary>
    string ToStringFromBase64(string sessionID)
    {
        return System.Text.Encoding.Default.GetString(Convert.FromBase64String(sessionID));
    }

    private void PrepareResponseHeaders(System.Web.HttpContext context, string host, System.Web.HttpResponse outResponse,System.Net.HttpWebResponse inResponse)
    {
      outResponse.ClearHeaders();
      outResponse.StatusCode = (int)inResponse.StatusCode;

      foreach (string key in inResponse.Headers.Keys)
      {
        string value = inResponse.Headers[key];
       
        if (string.Compare(key, "Location", true) == 0)
        {
          if (context.Request.IsSecureConnection)
          {
            if (value.ToLower().StartsWith("http://"))
            {
              value = "https" + value.Substring(4);
            }
          }
          string hostport = (RedirectHost ?? context.Request.Url.Host) + ":" + RedirectPort.ToString();
          value = value.Replace(hostport, context.Request.Url.Authority);

        }

        // Example: a backend length of 1000 becomes 1000 plus the banner's length, matching what
        // TransferBuffer inserts.
        if (string.Compare(key, "Content-Length", true) == 0)
        {
            if (!IsLicensed)
            {
                int count = int.Parse(value);
                count += PromoString.Length;
                value = count.ToString();
            }
        }


        // Dropped because the response stream gives back the body already decoded, so the
        // backend's chunked framing no longer applies.
        if (string.Compare(key, "Transfer-Encoding", true) == 0)
        {
            continue;
        }
        if (string.Compare(key, "Set-Cookie", true) == 0)
        {
            // The indexer joins multiple Set-Cookie values with commas; GetValues by index returns
            // each value separately, so each cookie gets its own header.
            foreach (string cookie in inResponse.Headers.GetValues(Array.IndexOf(inResponse.Headers.AllKeys, key)))
                outResponse.AddHeader(key, cookie);
            continue;
        }
        outResponse.AddHeader(key, value);
      }
    }

    private void WriteRequestData(System.Net.HttpWebRequest outRequest, System.Web.HttpRequest inRequest)
    {
        System.IO.Stream istream = inRequest.InputStream;

        System.IO.Stream ostream = outRequest.GetRequestStream();

        TransferBuffer(istream, ostream);

        ostream.Close();
    }

    /// <summary>
    /// Copies in 10 KB reads until Read returns 0. Without a licence it searches each read for
    /// "&lt;body&gt;", then "&lt;BODY&gt;", until one banner has been inserted. A match must lie
    /// entirely inside one read.
    /// </summary>
    static void TransferBuffer(System.IO.Stream sin, System.IO.Stream sout)
    {
        if (_IsLicensed)
        {
            byte[] buffer = new byte[10240];
            int count = sin.Read(buffer, 0, buffer.Length);
            while (count > 0)
            {
                sout.Write(buffer, 0, count);
                count = sin.Read(buffer, 0, buffer.Length);
            }
        }
        else
        {
            bool promoAdded = false;
            byte[] buffer = new byte[10240];
            byte[] bodyTag = System.Text.Encoding.Default.GetBytes("<body>");
            byte[] upperBodyTag = System.Text.Encoding.Default.GetBytes("<BODY>");

            int count = sin.Read(buffer, 0, buffer.Length);
            while (count > 0)
            {
                if (!promoAdded)
                {
                    int bindex = FindBuffer(buffer, count, bodyTag);
                    if (bindex == -1)
                        bindex = FindBuffer(buffer, count, upperBodyTag);
                    if (bindex != -1)
                    {
                        promoAdded = true;
                        // Example: count 500 and bindex 100 write 106 bytes through the tag, then
                        // the banner, then the 394 bytes that start at offset 106.
                        sout.Write(buffer, 0, bindex + bodyTag.Length);
                        byte[] promobuffer = System.Text.Encoding.Default.GetBytes(PromoString);
                        sout.Write(promobuffer, 0, promobuffer.Length);
                        sout.Write(buffer, bindex + bodyTag.Length, count - bindex - bodyTag.Length);
                        count = sin.Read(buffer, 0, buffer.Length);
                        continue;
                    }
                }
                sout.Write(buffer, 0, count);
                count = sin.Read(buffer, 0, buffer.Length);
            }
        }
    }

    /// <summary>
    /// Scans only the first count bytes. On a mismatch it moves on one byte and restarts the
    /// pattern. A match that ends at bi 106 with a 6-byte pattern returns 100; no match returns -1.
    /// </summary>
    static int FindBuffer(byte[] buffer, int count, byte[] bf)
    {
        int bi = 0;
        int bfi = 0;
        int found = 0;
        while (bi < count && bfi < bf.Length)
        {
            if (buffer[bi] == bf[bfi])
            {
                bi++;
                bfi++;
                found++;
                if (found == bf.Length)
                    break;
            }
            else
            {
                bi++;
                bfi = 0;
                found = 0;
            }
        }
        if (found == bf.Length)
            return bi - bf.Length;
        return -1;

    }

    private void PrepareRequestHeaders(System.Web.HttpContext context, string host, System.Net.HttpWebRequest outRequest, System.Web.HttpRequest inRequest)
    {
      foreach (string key in inRequest.Headers.Keys)
      {
        // Restricted headers such as Accept, Referer and Content-Length throw if set through
        // Headers, so they are set through the properties below instead.
        if (!System.Net.WebHeaderCollection.IsRestricted(key, false))
        {
          string value = inRequest.Headers[key];
          outRequest.Headers[key] = value;
        }
      }

      if ((inRequest.AcceptTypes != null) && (inRequest.AcceptTypes.Length > 0))
        outRequest.Accept = string.Join(",", inRequest.AcceptTypes);

      outRequest.KeepAlive = true;
      outRequest.ContentLength = inRequest.ContentLength;
      outRequest.ContentType = inRequest.ContentType;

      string headerValue = null;

      if ((headerValue = inRequest.Headers["Expect"]) != null)
      {
        // HttpWebRequest's Expect property refuses a value containing 100-continue, so that header
        // is left out.
        if (!headerValue.ToLower().Contains("100-continue"))
          outRequest.Expect = headerValue;
      }

      if ((headerValue = inRequest.Headers["If-Modified-Since"]) != null)
      {
        DateTime ifmod = DateTime.MinValue;
        // If parsing fails, ifmod stays MinValue and no If-Modified-Since is sent.
        DateTime.TryParse(headerValue, out ifmod);
        if (ifmod != DateTime.MinValue)
          outRequest.IfModifiedSince = ifmod;
      }

      if (inRequest.Headers["Transfer-Encoding"] != null)
      {
          outRequest.SendChunked = true;
      }

      if (inRequest.UrlReferrer != null)
        outRequest.Referer = inRequest.UrlReferrer.ToString();

      outRequest.UserAgent = inRequest.UserAgent;
      // Passes the client's address, host name and authenticated user name on to the backend as
      // extra headers.
      outRequest.Headers["IIS-REMOTE-ADDR"] = inRequest.UserHostAddress;
      outRequest.Headers["IIS-REMOTE-NAME"] = inRequest.UserHostName;
      outRequest.Headers["IIS-REMOTE-USER"] = context.User.Identity.Name;

      outRequest.Headers["IIS-HEADER-CRYPT-KEY"] = GetCryptKey(inRequest.UserHostAddress, context.User.Identity.Name);

      outRequest.Method = inRequest.HttpMethod;
      outRequest.CookieContainer = new System.Net.CookieContainer();

      foreach (string s in inRequest.Cookies.Keys)
      {
        System.Web.HttpCookie hcookie = inRequest.Cookies[s];
        

        System.Net.Cookie cookie = new System.Net.Cookie();
        cookie.Name = hcookie.Name;
        cookie.HttpOnly = hcookie.HttpOnly;
        // The domain is the backend host from ProcessRequest, so the container sends each cookie
        // on this request to that host.
        cookie.Domain = host;
        cookie.Value = hcookie.Value;
        cookie.Path = hcookie.Path;
        cookie.Secure = false;

        outRequest.CookieContainer.Add(cookie);
      }
    }
    /// <summary>
    /// MD5 of the trimmed client address, the configured key and the trimmed user name, with the
    /// text turned into bytes using the default code page. The 16-byte hash becomes a 24-character
    /// Base64 string.
    /// </summary>
    private string GetCryptKey(string hostAddress, string userName)
    {
        string s = hostAddress.Trim() + CryptKey + userName.Trim();
        MD5 md5 = MD5.Create();

        return Convert.ToBase64String( md5.ComputeHash(System.Text.Encoding.Default.GetBytes(s)));
    }
    #endregion
  }
}
