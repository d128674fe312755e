/*
 * Builds a diagnostic dump of an ASP.NET request and its hosting process as a list of tag/value
 * rows that already hold HTML-encoded text, ready to go into table cells. The constructor calls
 * init, which walks fixed sections in order: version info, query string, form, uploaded files,
 * server variables, environment, request properties, browser capabilities and time. Each section
 * starts with a bold header row followed by detail rows. The typed addRow overloads turn values
 * into strings or expand collections, URIs and identities into indexed or dotted sub-tags, and all
 * of them end in the string overload, which encodes the text and marks null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace hyper {
    public class Show {
        /// <summary>
        /// Both fields of every row are already encoded markup, so encoding them again would show
        /// the entities literally.
        /// </summary>
        public List<Row> rows;

        /// <summary>
        /// A null value marks a section header row, which keeps it apart from a null data value,
        /// since that becomes an italic "&lt;null&gt;" placeholder instead.
        /// </summary>
        public struct Row {
            public string tag;
            public string value;

            public Row(string tag,string value) {
                this.tag = tag;
                this.value = value;
            }
        }

        /// <summary>
        /// This single-member marker exists only to pick the overload that writes an italic
        /// "&lt;empty&gt;" placeholder, so an empty collection looks different from null and from
        /// an empty string.
        /// </summary>
        private enum Empty {
            Value
        }

        public Show(HttpRequest request) {
            rows = new List<Row>();
            // The list must exist before init runs because every addRow appends to it.
            init(request);
        }

        private string escapeHtml(string text) {
            return HttpUtility.HtmlEncode(text);
        }

        private void makeRow(string htmlTag,string htmlText) {
            rows.Add(new Row(htmlTag,htmlText));
        }

        private void addRow(string tag) {
            makeRow("<b>"+escapeHtml(tag)+"</b>",null);
        }

        private void addRow(string tag,Empty value) {
            // The placeholder text is encoded so its angle brackets display as text, while the
            // surrounding italic tags stay as real markup.
            makeRow(escapeHtml(tag),"<i>"+escapeHtml("<empty>")+"</i>");
        }

        private void addRow(string tag,string value) {
            // A null value gets a visible placeholder, while an empty string produces an empty
            // cell.
            if (value==null)
                makeRow(escapeHtml(tag),"<i>"+escapeHtml("<null>")+"</i>");
            else
                makeRow(escapeHtml(tag),escapeHtml(value));
        }

        private void addRow(string tag,bool value) {
            addRow(tag,Convert.ToString(value));
        }

        private void addRow(string tag,int value) {
            addRow(tag,Convert.ToString(value));
        }

        private void addRow(string tag,Version value) {
            // Convert.ToString(object) returns an empty string for null, so a null Version shows
            // an empty cell rather than the "<null>" placeholder.
            addRow(tag,Convert.ToString(value));
        }

        /// <summary>
        /// Each key becomes its own sub-tag; for example, headers Host and Accept give
        /// "Headers[Host]" and "Headers[Accept]". The indexer joins a key's multiple values with
        /// commas.
        /// </summary>
        private void addRow(string tag,NameValueCollection values) {
            if (null==values)
                addRow(tag,(string)null);
            else if (0==values.Count)
                addRow(tag,Empty.Value);
            else
                foreach (string entry in values)
                    addRow(tag+"["+entry+"]",values[entry]);
        }

        private void addRow(string tag,IEnumerator e) {
            int count = 0;
            if (e.MoveNext())
                for (;;) {
                    addRow(tag+"["+count+"]",Convert.ToString(e.Current));
                    count++;
                    if (!e.MoveNext()) break;
                }
            else
                addRow(tag,Empty.Value);
        }

        private void addRow(string tag,IEnumerable values) {
            if (null==values)
                addRow(tag,(string)null);
            else
                addRow(tag,values.GetEnumerator());
        }

        /// <summary>
        /// Enumerating this base class yields its keys, so for the file collection the rows list
        /// the form field names rather than the file objects.
        /// </summary>
        private void addRow(string tag,NameObjectCollectionBase values) {
            if (null==values)
                addRow(tag,(string)null);
            else
                addRow(tag,values.GetEnumerator());
        }

        /// <summary>
        /// Cookies are indexed by position, and each one adds a Name row and a Value row, so two
        /// cookies give four rows from "Cookies[0].Name" to "Cookies[1].Value".
        /// </summary>
        private void addRow(string tag,HttpCookieCollection cookies) {
            if (0==cookies.Count)
                addRow(tag,Empty.Value);
            else
                for (var i = 0;i!=cookies.Count;i++) {
                    var cookie = cookies[i];
                    var name = tag+"["+i+"]";
                    addRow(name+".Name",cookie.Name);
                    addRow(name+".Value",cookie.Value);
                }
        }

        /// <summary>
        /// One row holds the whole URI, followed by dotted rows for each left-part prefix and each
        /// unescaped component, which makes it easy to compare how the parts were split.
        /// </summary>
        private void addRow(string tag,Uri uri) {
            if (null==uri) {
                addRow(tag,(string)null);
                return;
            }
            addRow(tag,Convert.ToString(uri));
            addRow(tag+".AbsolutePath",uri.AbsolutePath);
            addRow(tag+".AbsoluteUri",uri.AbsoluteUri);
            addRow(tag+".GetLeftPart(Scheme)",uri.GetLeftPart(UriPartial.Scheme));
            addRow(tag+".GetLeftPart(Authority)",uri.GetLeftPart(UriPartial.Authority));
            addRow(tag+".GetLeftPart(Path)",uri.GetLeftPart(UriPartial.Path));
            addRow(tag+".GetLeftPart(Query)",uri.GetLeftPart(UriPartial.Query));
            addRow(tag+".GetComponents(Scheme)",uri.GetComponents(UriComponents.Scheme,UriFormat.Unescaped));
            addRow(tag+".GetComponents(UserInfo)",uri.GetComponents(UriComponents.UserInfo,UriFormat.Unescaped));
            addRow(tag+".GetComponents(Host)",uri.GetComponents(UriComponents.Host,UriFormat.Unescaped));
            addRow(tag+".GetComponents(Port)",uri.GetComponents(UriComponents.Port,UriFormat.Unescaped));
            addRow(tag+".GetComponents(Path)",uri.GetComponents(UriComponents.Path,UriFormat.Unescaped));
            addRow(tag+".GetComponents(Query)",uri.GetComponents(UriComponents.Query,UriFormat.Unescaped));
            addRow(tag+".GetComponents(Fragment)",uri.GetComponents(UriComponents.Fragment,UriFormat.Unescaped));
        }

        /// <summary>
        /// A null identity becomes a single "&lt;null&gt;" row; otherwise the owner and
        /// impersonation level are shown through their string forms.
        /// </summary>
        private void addRow(string tag,WindowsIdentity id) {
            if (null==id) {
                addRow(tag,(string)null);
                return;
            }
            addRow(tag+".Name",id.Name);
            addRow(tag+".IsAnonymous",Convert.ToString(id.IsAnonymous));
            addRow(tag+".IsAuthenticated",Convert.ToString(id.IsAuthenticated));
            addRow(tag+".IsSystem",Convert.ToString(id.IsSystem));
            addRow(tag+".IsGuest",Convert.ToString(id.IsGuest));
            addRow(tag+".AuthenticationType",id.AuthenticationType);
            addRow(tag+".Owner",Convert.ToString(id.Owner));
            addRow(tag+".ImpersonationLevel",Convert.ToString(id.ImpersonationLevel));
        }

        /// <summary>
        /// Rows come out in exactly this call order, so moving a block moves its section in the
        /// output.
        /// </summary>
        protected void init(HttpRequest request) {
            addRow("Version info");
            {
                var executingAssembly = Assembly.GetExecutingAssembly();
                var assemblyName = executingAssembly.GetName();
                var modules = executingAssembly.GetModules(true);
                foreach (var module in modules) {
                    addRow("Module",module.FullyQualifiedName);
                }

                addRow("Assembly FullName",assemblyName.FullName);
                addRow("Assembly Name",assemblyName.Name);
                addRow("Assembly Version",assemblyName.Version);
                addRow("AppDomain");
                addRow("Id",AppDomain.CurrentDomain.Id);
                addRow("FriendlyName",AppDomain.CurrentDomain.FriendlyName);
                addRow("BaseDirectory",AppDomain.CurrentDomain.BaseDirectory);
                addRow("DynamicDirectory",AppDomain.CurrentDomain.DynamicDirectory);
                addRow("RelativeSearchPath",AppDomain.CurrentDomain.RelativeSearchPath);
            }
            addRow("QueryString");
            // Each key is used as the tag and its comma-joined values as the value.
            foreach (string name in request.QueryString)
                addRow(name,request.QueryString[name]);
            addRow("Form");
            foreach (string name in request.Form)
                addRow(name,request.Form[name]);
            addRow("Files");
            // Only a preview of the content is kept: lines are joined with no separator until the
            // total goes over 80 characters, and then "..." is added. For example, three
            // 30-character lines reach 90 after the third, so the preview ends there with "...".
            foreach (string name in request.Files) {
                var file = request.Files.Get(name);
                addRow(name,file.FileName);
                var sb = new StringBuilder();
                // Disposing the reader also closes the upload's input stream.
                using (var reader = new StreamReader(file.InputStream)) {
                    // The do-while reads once even on an empty stream; ReadLine then returns null,
                    // and appending null adds nothing.
                    do {
                        sb.Append(reader.ReadLine());
                        if (sb.ToString().Length>80) {
                            sb.Append("...");
                            break;
                        }
                    } while (!reader.EndOfStream);
                }
                addRow(name+" content",sb.ToString());
            }
            addRow("ServerVariables");
            foreach (string name in request.ServerVariables)
                addRow(name,request.ServerVariables[name]);
            addRow("Environment");
            {
                // The variables come back in a hashtable, so their order is not fixed.
                var envs = Environment.GetEnvironmentVariables();
                foreach (DictionaryEntry entry in envs)
                    addRow(Convert.ToString(entry.Key),Convert.ToString(entry.Value));
            }
            addRow("HttpRequest");
            {
                var r = request;
                // AcceptTypes and UserLanguages are string arrays, so they go through the
                // IEnumerable overload and get indexed rows, while Headers uses the
                // NameValueCollection overload.
                addRow("AcceptTypes",r.AcceptTypes);
                addRow("AnonymousID",r.AnonymousID);
                addRow("ApplicationPath",r.ApplicationPath);
                addRow("AppRelativeCurrentExecutionFilePath",r.AppRelativeCurrentExecutionFilePath);
                addRow("Cookies",r.Cookies);
                addRow("ContentEncoding",Convert.ToString(r.ContentEncoding));
                addRow("ContentLength",Convert.ToString(r.ContentLength));
                addRow("CurrentExecutionFilePath",r.CurrentExecutionFilePath);
                addRow("FilePath",r.FilePath);
                // This shows the upload field names again, this time as indexed rows.
                addRow("Files",r.Files);
                addRow("Headers",r.Headers);
                addRow("HttpMethod",r.HttpMethod);
                addRow("IsAuthenticated",r.IsAuthenticated);
                addRow("IsLocal",Convert.ToString(r.IsLocal));
                addRow("IsSecureConnection",Convert.ToString(r.IsSecureConnection));
                // A NotImplementedException thrown by the property is caught so the dump carries
                // on; its message is stored under the plain tag in place of the dotted identity
                // rows.
                try {
                    addRow("LogonUserIdentity",r.LogonUserIdentity);
                }
                catch (NotImplementedException ex) {
                    addRow("LogonUserIdentity",ex.Message);
                }
                addRow("Path",r.Path);
                addRow("PathInfo",r.PathInfo);
                addRow("PhysicalApplicationPath",r.PhysicalApplicationPath);
                addRow("PhysicalPath",r.PhysicalPath);
                addRow("RawUrl",r.RawUrl);
                addRow("RequestType",r.RequestType);
                addRow("TotalBytes",Convert.ToString(r.TotalBytes));
                addRow("Url",r.Url);
                addRow("UrlReferrer",r.UrlReferrer);
                addRow("UserAgent",r.UserAgent);
                addRow("UserHostAddress",r.UserHostAddress);
                addRow("UserHostName",r.UserHostName);
                addRow("UserLanguages",r.UserLanguages);
            }
            {
                var browser = request.Browser;
                addRow("Browser Capabilities");
                addRow("Type",browser.Type);
                addRow("Browser",browser.Browser);
                // MajorVersion is an int and EcmaScriptVersion is a Version, so each one picks its
                // matching overload, while the minor version is shown as its string form.
                addRow("MajorVersion",browser.MajorVersion);
                addRow("MinorVersion",browser.MinorVersionString);
                addRow("Platform",browser.Platform);
                addRow("Beta",browser.Beta);
                addRow("Crawler",browser.Crawler);
                addRow("AOL",browser.AOL);
                addRow("Win16",browser.Win16);
                addRow("Win32",browser.Win32);
                addRow("Frames",browser.Frames);
                addRow("Tables",browser.Tables);
                addRow("Cookies",browser.Cookies);
                addRow("VBScript",browser.VBScript);
                addRow("EcmaScriptVersion",browser.EcmaScriptVersion);
                addRow("JavaApplets",browser.JavaApplets);
                addRow("ActiveXControls",browser.ActiveXControls);
                addRow("CDF",browser.CDF);
            }
            addRow("Time");
            // Now is formatted with the current culture, while the next row uses the invariant "u"
            // format so it reads the same whatever the server culture.
            addRow("DateTime.Now",Convert.ToString(DateTime.Now));
            addRow("DateTime.UtcNow",DateTime.UtcNow.ToString("u",CultureInfo.InvariantCulture));
            // Each row reads the clock separately, so this tick count may be slightly later than
            // the UtcNow row above.
            addRow("DateTime.UtcNow.Ticks",Convert.ToString(DateTime.UtcNow.Ticks));
        }
    }
}
