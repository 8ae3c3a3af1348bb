/*
 * Collects form fields in one shared collection and uses them three ways. It posts them
 * URL-encoded to a web service with Basic authorization and turns the pipe-separated reply into a
 * status code. It uploads a single file to a second endpoint. It writes a .sql file of generated
 * text fragments (table DDL, a PHP-style INSERT, Java field, constructor and cursor lines, Android
 * layout rows) built from the field names. Fields must be added with add before post or print;
 * print also expects a "record_type" field and leaves it and "action" out of most sections.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Web;
using System.IO;
namespace Library
{
    public class satinPost
    {
    	/// <summary>
    	/// Static and shared by every instance; post sends its request here.
    	/// </summary>
    	public static String URL = "https://ticket.example/portal/service.php";
        /// <summary>
        /// postfile appends a "site" query parameter to this address.
        /// </summary>
        public static String file_URL = "http://ticket.example/portal/file_upload.php";
        private NameValueCollection nvc;
        public delegate void WriteLogDelegate(String Message);

        public satinPost()
        {
            // An empty query string gives a collection whose ToString writes its pairs as form
            // data, such as "a=1&b=2", which post sends as the body.
            nvc = HttpUtility.ParseQueryString("");

        }
        /// <summary>
        /// NameValueCollection.Add keeps every value of a repeated name instead of replacing it.
        /// </summary>
        public void add(String name, String value)
        {
            nvc.Add(name, value);
        }
        /// <summary>
        /// Returns 0 on success and -1 when a WebException is thrown; other exceptions pass to the
        /// caller.
        /// </summary>
        public int postfile(String Filename,String folder,bool debug=false)
        {
 			using WebClient client = new WebClient();
            try {
                // folder is escaped so a value such as "my docs" arrives as "my%20docs".
                client.UploadFile(file_URL+"?site="+Uri.EscapeDataString(folder), Filename);
                 return 0;
              }
            
            catch(System.Net.WebException e) {
                HttpWebResponse response = null;
                response = (HttpWebResponse)e.Response;
                // No response at all, for example when the host cannot be reached, gives -1
                // without reading a body.
                if (response == null) return (-1);
                Stream objStream;

                // The error body is read to the end before the response is closed; the result is
                // -1 either way.
                objStream = response.GetResponseStream();
                StreamReader objReader = new StreamReader(objStream, System.Text.Encoding.GetEncoding("utf-8"));
                string sLine = "";
                sLine = objReader.ReadToEnd();
                response.Close();
                return(-1);
            }

        }
        public int print()
        {
            StreamWriter wr;
            // FileMode.Create overwrites an earlier file; without a "record_type" field the name
            // becomes just ".sql".
            wr = new StreamWriter(System.IO.File.Open(@"c:\satin\sql\" + nvc["record_type"] + ".sql", System.IO.FileMode.Create));
            wr.WriteLine("DROP TABLE IF EXISTS `" + nvc["record_type"] + "`;");
            wr.WriteLine("CREATE TABLE IF NOT EXISTS  `" + nvc["record_type"] + "`(");
            wr.WriteLine("`id` int(11) NOT NULL AUTO_INCREMENT,");
            // Every field becomes a varchar(32) column; the table name comes from "record_type".
            foreach (String key in nvc.AllKeys)
            {
                if (key != "record_type" && key != "action") wr.WriteLine("`" + key + "` varchar(32) NOT NULL,");
            }
            wr.WriteLine("`changed` timestamp NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,");
            wr.WriteLine("PRIMARY KEY (`id`)");
            wr.WriteLine(") ENGINE=InnoDB  DEFAULT CHARSET=latin1 AUTO_INCREMENT=219 ;");
            // This marker line separates the generated sections.
            wr.WriteLine("/*****/");
            wr.Write("INSERT INTO  `" + nvc["record_type"] + "`(");
            // comma is empty for the first name and "," after it, so the list has no leading
            // comma.
            String comma = "";
            foreach (String key in nvc.AllKeys)
            {
                if (key != "record_type" && key != "action") { wr.Write(comma + "`" + key + "`"); comma = ","; }
            }
            wr.WriteLine(") ");
            wr.Write("VALUES (\"");
            comma = "";
            foreach (String key in nvc.AllKeys)
            {
                // For fields name and age the result is VALUES
                // ("'".$_POST["name"]."','".$_POST["age"]."'");.
                if (key != "record_type" && key != "action") { wr.Write(comma + "'\".$_POST[\"" + key + "\"].\"'"); comma = ","; }
            }
            wr.WriteLine("\");");

            wr.WriteLine("/*****/");

            // Writes a CREATE TABLE string as quoted pieces joined with +, with every field as a
            // text column.
            wr.WriteLine("\"CREATE TABLE IF NOT EXISTS " + nvc["record_type"] + "(_id integer primary key autoincrement,\"");
            wr.WriteLine("+ \"id integer NULL, \"");
            foreach (String key in nvc.AllKeys)
            {
                if (key != "record_type" && key != "action") wr.WriteLine("   + \"" + key + " text NULL, \"");
            }
            wr.WriteLine("+ \"changed text NULL) \";");

            wr.WriteLine("/*****/");

            foreach (String key in nvc.AllKeys)
            {
                if (key != "record_type" && key != "action") wr.WriteLine("   public String " + key + ";");
            }
            wr.WriteLine("/*****/");
            foreach (String key in nvc.AllKeys)
            {
                // Each parameter line ends with a comma, the last one included.
                if (key != "record_type" && key != "action") wr.WriteLine("   String " + key + ",");
            }

            wr.WriteLine("/*****/");
            foreach (String key in nvc.AllKeys)
            {
                if (key != "record_type" && key != "action") wr.WriteLine("   this." + key + " = " + key + ";");

            }

            wr.WriteLine("/*****/");
            // Writes the same assignment lines as the section above.
            foreach (String key in nvc.AllKeys)
            {
                if (key != "record_type" && key != "action") wr.WriteLine("   this." + key + " = " + key + ";");

            }

            wr.WriteLine("/*****/");
            foreach (String key in nvc.AllKeys)
            {
                if (key != "record_type" && key != "action") wr.WriteLine("c.getString(c.getColumnIndex(\"" + key + "\")),");

            }
            wr.WriteLine("/*****/");
            // Unlike the earlier sections, this loop and the last one include every key,
            // "record_type" and "action" too.
            foreach (String key in nvc.AllKeys)
            {
                wr.WriteLine("<TableRow>");
                wr.WriteLine("<TextView");
                wr.WriteLine("    android:padding=\"3dip\"");
                // The label replaces underscores with spaces, so "first_name" shows as "first
                // name".
                wr.WriteLine("   android:text=\"" + key.Replace("_", " ") + "\"");
                wr.WriteLine("    android:textColor=\"@drawable/green\"");
                wr.WriteLine("    android:textStyle=\"bold\" />");
                wr.WriteLine("<TextView");
                // The view id is record_type, an underscore and the key; the setText lines in the
                // last section use the same id.
                wr.WriteLine("    android:id=\"@+id/" + nvc["record_type"] + "_" + key + "\"");
                wr.WriteLine("    android:gravity=\"right\"");
                wr.WriteLine("    android:padding=\"3dip\"");
                wr.WriteLine("    android:text=\" \"");
                wr.WriteLine("    android:textColor=\"@drawable/black\" />");
                wr.WriteLine("</TableRow>");
            }
            wr.WriteLine("/*****/");
            foreach (String key in nvc.AllKeys)
            {
                wr.WriteLine("((TextView)rootView.findViewById(R.id." + nvc["record_type"] + "_" + key + ")).setText(mItem." + key + ");");
            }
            // Closing flushes the buffered writer; an exception from File.Open leaves the method
            // before any of this.
            wr.Close();
            return (0);
        }
        /// <summary>
        /// Returns 404 if the request stream cannot be opened, the HTTP status for an error reply,
        /// 500 for no reply, another exception or a reply with no leading number, and otherwise the
        /// number the server returns.
        /// </summary>
        public int post(WriteLogDelegate wl, bool debug = false)
        {

            HttpWebRequest objRequest = (HttpWebRequest)System.Net.WebRequest.Create(URL);
            IWebProxy p = objRequest.Proxy;

            if (p != null)
            {
                // When a default proxy exists, the proxy address for this URL is resolved and used
                // to build an explicit proxy with the default credentials.
                string strProxy = p.GetProxy(objRequest.RequestUri)?.ToString();
                objRequest.UseDefaultCredentials = true;
                try
                {
                    objRequest.Proxy = new WebProxy(strProxy, false);
                    objRequest.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                }
                catch
                {
                    // A fresh request drops the UseDefaultCredentials set above and keeps the
                    // default proxy.
                    objRequest = (HttpWebRequest)System.Net.WebRequest.Create(URL);	//no proxy available so use the original 
                }
            }
			// Environment variables take precedence; the placeholders are used only when a
			// variable is unset.
			String username=Environment.GetEnvironmentVariable("SATIN_USERNAME") ?? "YOUR_USERNAME";
			String password=Environment.GetEnvironmentVariable("SATIN_PASSWORD") ?? "YOUR_PASSWORD";
			objRequest.Credentials = new NetworkCredential(username, password);
			objRequest.PreAuthenticate = true;
			// Create authorization header
			byte[] credentialsBytes = new System.Text.UTF8Encoding().GetBytes(username + ':' + password);
			// The header is set directly so the first request already carries the credentials; "u"
			// and "p" give "Basic dTpw".
			objRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + System.Convert.ToBase64String(credentialsBytes));
            objRequest.Method = "POST";


            objRequest.ContentType = "application/x-www-form-urlencoded";
            Stream stIn = null;
            try
            {
                stIn = objRequest.GetRequestStream();
            }
            catch (Exception e)
            {

                wl("Problem accessing website "+e.Message);
                return (404);
            }
            byte[] postBytes = System.Text.Encoding.UTF8.GetBytes(nvc.ToString());
            stIn.Write(postBytes, 0, postBytes.Length);
            stIn.Close();
            HttpWebResponse objResponse = null;
            try
            {

                objResponse = (HttpWebResponse)objRequest.GetResponse();

            }
            catch (System.Net.WebException e)
            {
                // An error status still comes with a response; its body is read and its status
                // code, such as 401, is returned.
                objResponse = (HttpWebResponse)e.Response;
                if (objResponse == null)
                {
                    return (500);
                }
                Stream objStream;

                objStream = objResponse.GetResponseStream();
                StreamReader objReader = new StreamReader(objStream, System.Text.Encoding.GetEncoding("utf-8"));
                string sLine = "";
                sLine = objReader.ReadToEnd();
                objReader.Close();
                return ((int)objResponse.StatusCode);
            }
            catch (Exception e)
            {
                return (500);
            }


            Stream stOut = objResponse.GetResponseStream();
            StreamReader objReader2 = new StreamReader(stOut, System.Text.Encoding.GetEncoding("utf-8"));

            String sLine2 = "";
            sLine2 = objReader2.ReadToEnd();
            objResponse.Close();
            // The reply is expected as "code|message". "0|ok" returns 0. "3|bad" logs "Failed:bad"
            // and returns 3. "oops" or an empty reply cannot be parsed, so it is logged whole and
            // gives 500.
            string[] ParseIn = sLine2.Split('|');
            int r_errorFn;

            if (!int.TryParse(ParseIn[0], out r_errorFn))
            {
                wl("Failed:" + sLine2);
                return (500);
            }
            // A nonzero code without a message part logs the whole reply.
            if (r_errorFn != 0) wl("Failed:" + (ParseIn.Length > 1 ? ParseIn[1] : sLine2));
            return (r_errorFn);
        }
    }
}
