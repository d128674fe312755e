/*
 * Serves a small debug area under the application's 'hyper/server/debug/' path. ProcessRequest
 * turns the request path and the application root into absolute paths with urlCombine, compares
 * the path case-insensitively against three fixed routes with routeMatch, and passes the response
 * to one writer. The writers produce a status page linking the other endpoints, an HTML table
 * built from a Show (local requests only), or the embedded readme text. Any other path gets a
 * plain-text 404. The class holds no fields, so one instance can serve many requests, as
 * IsReusable reports.
 */
using System;
using System.Reflection;
using System.Security.Principal;
using System.Web;

namespace hyper {
    public class Debug : IHttpHandler {
        public void ProcessRequest(HttpContext context) {
            var request = context.Request;

            // The Path component comes back without its leading slash, so '/' is prefixed:
            // 'app/hyper/server/debug/' becomes '/app/hyper/server/debug/'.
            var url = urlCombine("/",request.Url.GetComponents(UriComponents.Path,UriFormat.UriEscaped));
            // ApplicationPath is '/' at a site root or something like '/app', and combining with
            // '/' gives '/' or '/app'.
            var app = urlCombine("/",request.ApplicationPath);
            // Matching is exact apart from case, so the trailing slash is required:
            // '/hyper/server/debug' falls through to the 404 branch.
            if (routeMatch(url,urlCombine(app,"hyper/server/debug/")))
                writeStatus(context.Response);
            else if (routeMatch(url,urlCombine(app,"hyper/server/debug/show/"))) {
                // IsLocal gates the show page, so requests that IsLocal does not treat as local
                // get a 403 instead.
                if (request.IsLocal)
                    writeShow(context.Response,context.Request);
                else
                    writeError(context.Response,"Forbidden, 'hyper/server/debug/show/' answers local requests only",403);
            }
            else if (routeMatch(url,urlCombine(app,"hyper/server/debug/readme.txt")))
                writeReadme(context.Response);
            else
                writeError(
                    context.Response,
                    "Unknown endpoint, please open 'hyper/server/debug/' to see the valid endpoints",
                    404);
        }

        /// <summary>
        /// Joins two segments with exactly one slash, for example '/app/' plus '/x' gives '/app/x'
        /// and 'a' plus 'b' gives 'a/b'. An empty or null side returns the other side unchanged.
        /// </summary>
        private string urlCombine(string s1,string s2) {
            if (string.IsNullOrEmpty(s1))
                return s2;
            if (string.IsNullOrEmpty(s2))
                return s1;
            var endsWithSlash = s1[s1.Length-1]=='/';
            var startsWithSlash = s2[0]=='/';
            if (endsWithSlash && startsWithSlash)
                return s1.Substring(0,s1.Length-1)+s2;
            if (endsWithSlash || startsWithSlash)
                return s1+s2;
            return s1+'/'+s2;
        }

        private bool routeMatch(string requestRoute,string route) {
            return string.Compare(requestRoute,route,StringComparison.InvariantCultureIgnoreCase)==0;
        }

        /// <summary>
        /// Looks in the query string first and falls back to posted form fields, returning an empty
        /// string rather than null when the tag is absent.
        /// </summary>
        private string getRequestString(string tag,HttpRequest request) {
            var val = request.QueryString[tag] ?? request.Form[tag];
            if (val ==null)
                val = "";
            return val;
        }

        private void writeShow(HttpResponse r,HttpRequest request) {
            r.ContentType = "text/html";
            r.Write("<!DOCTYPE html>\r\n");
            r.Write("<html lang=\"en\" xmlns=\"http://www.w3.org/1999/xhtml\">\r\n");
            r.Write("<head>\r\n");
            r.Write("  <meta charset=\"utf-8\" />\r\n");
            r.Write("  <title>Show</title>\r\n");
            r.Write("  <style>\n");
            r.Write("    table { border-collapse:collapse; }\n");
            r.Write("    table, td, th { border:1px solid black; }\n");
            r.Write("  </style>\n");
            r.Write("</head>\r\n");
            r.Write("<body>\r\n");
            r.Write("  <h1>Show</h1>\r\n");
            r.Write("  <table>\r\n");
            var show = new Show(request);
            foreach (var row in show.rows) {
                r.Write("    <tr>");
                // A row without a value is written as a single cell spanning both columns.
                if (row.value==null) {
                    r.Write("<td colspan=\"2\">");
                    r.Write(row.tag);
                    r.Write("</td>");
                }
                else {
                    r.Write("<td>");
                    r.Write(row.tag);
                    r.Write("</td><td>");
                    r.Write(row.value);
                    r.Write("</td>");
                }
                r.Write("</tr>\r\n");
            }
            r.Write("  </table>\r\n");
            r.Write("</body>\r\n");
            r.Write("</html>\r\n");
        }

        private void writeStatus(HttpResponse r) {
            r.ContentType = "text/html";
            r.Write("<!DOCTYPE html>\r\n");
            r.Write("<html lang=\"en\" xmlns=\"http://www.w3.org/1999/xhtml\">\r\n");
            r.Write("<head>\r\n");
            r.Write("  <meta charset=\"utf-8\" />\r\n");
            r.Write("  <title>Hyper Server Debug Status</title>\r\n");
            r.Write("</head>\r\n");
            r.Write("<body>\r\n");
            r.Write("  <h1>Hyper Server Debug</h1>\r\n");
            r.Write("    <p>Please start reading this: <a href=\"readme.txt\">readme.txt</a></p>\r\n");
            r.Write("    <p>The endpoints can he tried here:<ul>\r\n");
            r.Write("      <li><a href=\"show/\">show/</a></li>\r\n");
            r.Write("    </p></ul>\r\n");
            r.Write("</body>\r\n");
            r.Write("</html>\r\n");
        }

        private void writeReadme(HttpResponse r) {
            r.ContentType = "text/plain";
            try {
                var executingAssembly = Assembly.GetExecutingAssembly();
                // If the resource is missing, the stream is null and CopyTo throws, which lands in
                // the catch below.
                using (var resourceStream = executingAssembly.GetManifestResourceStream("hyper.readme.txt"))
                    resourceStream.CopyTo(r.OutputStream);
            }
            catch (Exception ex) {
                // The exception's full text, including its stack trace, is written into the
                // plain-text body.
                r.Write("Can not open resource: "+ex);
            }
        }

        private void writeError(HttpResponse r,string error,int statusCode) {
            r.ContentType = "text/plain";
            r.Write(error);
            r.StatusCode = statusCode;
        }

        public bool IsReusable {
            get {
                return true;
            }
        }
    }
}
