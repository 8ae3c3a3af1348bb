/*
 * Sends SMS messages through one of several HTTP gateways chosen by the "type" parameter, and
 * writes a fixed-width result file for the calling system. Main parses the arguments against the
 * parameters table, creates the shared logger g, and then either sends one message or reads a
 * command file of messages and sends each one through doSend. doSend cleans up the number, makes a
 * GET request, interprets the reply and reports through WriteIni. WriteIni relies on the static g,
 * p and reference, so Main must set them before any send, and it ends the process for every result
 * code except 1.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Collections;
using System.Collections.Generic;

namespace sendsms
{
	class Program
	{
		/// <summary>
		/// Set at the start of Main and used afterwards for logging and for g.filepath, the base
		/// directory of the result files.
		/// </summary>
		private static Library.G g;
		/// <summary>
		/// WriteIni names its result file after this static value, so Main updates it before each
		/// send. doSend's parameter of the same name hides it inside that method.
		/// </summary>
		static string reference;
		/// <summary>
		/// Parsed parameters. Lines from a command file overwrite entries in place, and WriteIni
		/// reads "to" and "message" back from here.
		/// </summary>
		private static Dictionary<string,string> p;

		/// <summary>
		/// Each row holds a parameter name, a one-letter code, a value and help text. Main treats
		/// "***" in "command" as meaning that no command file was given.
		/// </summary>
		private static string[,] parameters = {
			{"id","m","","username" },
			{"password","o","***","password" },
			{"path","o",Library.G.getExecutablePath(),"Velora path" },
			{"to","o","","number to send to" },
			{"from","o","Velora","number to send from (ignored for exetel)" },
			{"message","o","","message to send" },
			{"returnemail","o","notify@velora.example","return email address" },
			{"returnphone","o","0000","return phone number" },
			{"name","o","","reference" },
			{"ref","o","0","reference no." },
			{"site","o","","Site ID" },
			{"command","o","***","command file path contents eg- ref=192|to=0400000000|message=Confirming your booking ...|" },
			{"type","o","exetel","exetel or phone or smsbroadcast" }
		};

		static int Main(string[] args)
		{
			string mobile = "";
			string message = "";
			string username = "";
			string password = "";
			string type = "";
			string command = "";
			reference = "0";
			string from = "";

			p = Library.G.getParameters(args,parameters);
			g = new Library.G("sms-send","sms-send.txt",p["path"]);

			// WriteIni with code 0 ends the process with exit code 0, so help never reaches the
			// send logic.
			if(p.ContainsKey("help")) {
				g.help(parameters);
				WriteIni(0,"success");
			}
			if(p.ContainsKey("error")) {
				g.WriteLog("Error: "+p["error"]);
				g.help(parameters);
				// Code 500 is not 1, so the process exits here after printing help.
				WriteIni(500,p["error"]);
			}

			g.write_header(password,p);

			message = p["message"];
			username = p["id"];
			password = p["password"];
			type = p["type"];
			from = p["from"];
			reference = p["ref"];
			string name = p["name"];
			string site = p["site"];
			mobile = p["to"].Trim();
			command = p["command"];

			// In command-file mode, a line starting "|ref" starts a new message. Any other line
			// continues the current message text.
			if (command != "***") {
				// The file check uses WriteIni code 501, which exits, so the open below only runs
				// when the file exists.
				if (!File.Exists(command))
					WriteIni(501,"File " + command + " does not exist");

				StreamReader file = new System.IO.StreamReader(File.Open(command,FileMode.Open));
				// Cleared so that the first "|ref" line does not send anything. After parsing that
				// line, command again holds p["command"], and the next "|ref" line sends the
				// message collected so far.
				command = "";

				while (!file.EndOfStream) {
					string line = file.ReadLine();

					if (line.StartsWith("|ref")) { // new message
						if (command != "") {
							doSend(type,username,password,mobile,from,message,name,site,reference);
							command = "";
						}

						// Example: "|ref=192|to=0400000000|message=Hi|" loses its leading bar and
						// becomes the pairs ref, to and message plus an empty piece. The empty
						// piece has no '=' and is skipped. Each pair splits at its first '=' only,
						// so a value may contain '='.
						string[] parts = line.Substring(1).Split('|');
						for (int i = 0; i < parts.Length; i++) {
							string[] pair = parts[i].Split('=', 2);
							if (pair.Length > 1)
								p[pair[0]] = pair[1];
						}

						message = p["message"];
						username = p["id"];
						password = p["password"];
						type = p["type"];
						from = p["from"];
						reference = p["ref"];
						site = p["site"];
						mobile = p["to"].Trim();
						command = p["command"];
						name = p["name"];
					} else { // add line
						// Continuation text goes into the local message only. p["message"], which
						// WriteIni records, keeps just the text from the "|ref" line.
						message += "\n" + line.Replace("|", "");
					}
				}
				// Sends the last message in the file. This also runs once with the command-line
				// values when the file has no "|ref" line.
				doSend(type, username, password, mobile, from, message,name,site,reference);
				file.Close();
			} else {
				doSend(type,username,password,mobile,from,message,name,site,reference);
			}

			g.WriteLog("",0,3,false);

			return 1;
		}

		public static void doSend(string type, string username, string password, string mobile, string from, string message, string name,string site,string reference)
		{
			// Removes spaces, parentheses and hyphens, so "(04) 0000-0000" becomes "0400000000".
			mobile = mobile.Replace(" ", "");
			mobile = mobile.Replace("(", "");
			mobile = mobile.Replace(")", "");
			mobile = mobile.Replace("-", "");
			string id = "0"; 

			if (type == "smsbroadcast") {
				/* performs GET */
				WebClient smsbroadcast = new WebClient();
				smsbroadcast.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");
				smsbroadcast.QueryString.Add("username",System.Web.HttpUtility.UrlEncode(username));
				smsbroadcast.QueryString.Add("password",System.Web.HttpUtility.UrlEncode(password));
				smsbroadcast.QueryString.Add("to",System.Web.HttpUtility.UrlEncode(mobile));
				smsbroadcast.QueryString.Add("from",System.Web.HttpUtility.UrlEncode(from));
				smsbroadcast.QueryString.Add("message",System.Web.HttpUtility.UrlEncode(message));
				smsbroadcast.QueryString.Add("ref","Velora");
				smsbroadcast.QueryString.Add("maxsplit","5");

				string url = "http://api.smsbroadcast.com.au/api-adv.php";

				Stream strm = smsbroadcast.OpenRead(url);
				StreamReader reader = new StreamReader(strm);

				string reply = reader.ReadToEnd();
				strm.Close();
				reader.Close();

				// Records the raw gateway reply with code 1, whatever its content, and returns
				// before the final "Success" line.
				WriteIni(1,reply);
				return;
			} else if (type == "exetel") {
				/* get */
				string url = "https://smsgw.exetel.com.au/sendsms/api_sms.php?username=" + System.Web.HttpUtility.UrlEncode(username) + "&password=" + System.Web.HttpUtility.UrlEncode(password) + "&mobilenumber=" + System.Web.HttpUtility.UrlEncode(mobile) + "&message=\"" + System.Web.HttpUtility.UrlEncode(message) + "\"&sender=" + System.Web.HttpUtility.UrlEncode(from) + "&messagetype=Text&referencenumber=XR0001";
				System.Uri uri = new System.Uri(url);
				// Logs the URL with the encoded password replaced by "***".
				g.WriteLog(url.Replace("&password=" + System.Web.HttpUtility.UrlEncode(password) + "&", "&password=***&"));
				System.Net.HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(uri);
				System.Net.HttpWebResponse res = (HttpWebResponse)req.GetResponse();
				Stream strm = res.GetResponseStream();
				StreamReader reader = new StreamReader(strm, System.Text.Encoding.GetEncoding("utf-8"));
				string strData = "";

				strData = reader.ReadToEnd();
				string[] pieces = strData.Split('|');
				// The result comes from the first '|'-separated field of the reply. Any value
				// other than "1", "0" or "2" writes no result file at all.
				if (pieces[0]=="1")
					WriteIni(1,"Success");
				else if (pieces[0]=="0")
					WriteIni(1000,"Request Rejected");
				else if (pieces[0]=="2")
					WriteIni(1001,"SMS Send Failed");
				g.WriteLog(strData);
				res.Close();
				return;
			} else if (type == "phone") {
				if (password=="***")
					password="YOUR_PASSWORD";

				Guid id2 = Guid.NewGuid();

				string url = "http://velora.example/admin/notification.php?user=" + username + "&context=sms&message=sms:" + System.Web.HttpUtility.UrlEncode(mobile) + "&text=" + System.Web.HttpUtility.UrlEncode(message) + "&id=" + System.Web.HttpUtility.UrlEncode(id2.ToString()) + "&date=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
				System.Uri uri = new System.Uri(url);
				g.WriteLog(url);
				System.Net.HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(uri);
				System.Net.HttpWebResponse res = (HttpWebResponse)req.GetResponse();
				Stream strm = res.GetResponseStream();
				StreamReader reader = new StreamReader(strm, System.Text.Encoding.GetEncoding("utf-8"));
				string strData = "";

				strData = reader.ReadToEnd();

				Hashtable reply = null;

				try {
					reply = (Hashtable)Library.JSON.JsonDecode(strData);				
				} catch {
					// A reply that cannot be decoded is recorded with code -1, and the process
					// exits.
					WriteIni(-1,strData);
				}

				g.WriteLog(strData);
				if (reply==null)
					WriteIni(1002,"Server Error");

				// A nonzero "failure" field stops this message with code 1003. Otherwise "id"
				// becomes the id in the success result.
				if ((double)reply["failure"]!=0) {
					WriteIni(1003,"Could not connect to Google");
					res.Close();
					return;
				}
				id = (string) reply["id"];
				res.Close();
			} else if (type == "smsserver-old") {
				if (password=="***")
					password="YOUR_PASSWORD";

				string url = "https://portal.velora.example/admin/notification.php?context=smsserver&message=sms:" + System.Web.HttpUtility.UrlEncode(mobile) + "&text=" + System.Web.HttpUtility.UrlEncode(message) + "&id=0&date=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "&email=" + System.Web.HttpUtility.UrlEncode(p["returnemail"]) + "&phone=" + System.Web.HttpUtility.UrlEncode(p["returnphone"]);
				System.Uri uri = new System.Uri(url);
				g.WriteLog(url);
				System.Net.HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(uri);
				System.Net.HttpWebResponse res = (HttpWebResponse)req.GetResponse();
				Stream strm = res.GetResponseStream();
				StreamReader reader = new StreamReader(strm, System.Text.Encoding.GetEncoding("utf-8"));
				string strData = "";

				strData = reader.ReadToEnd();

				Hashtable reply = null;
				g.WriteLog(strData);

				try {
					reply = (Hashtable)Library.JSON.JsonDecode(strData);				
				} catch {
				}

				if (reply==null)
					WriteIni(1002,"Server Error");

				// A "status" other than "0" is reported with the server's own "message" text as
				// code 1003.
				if (reply["status"].ToString()!="0") {
					WriteIni(1003,reply["message"].ToString());
					res.Close();
					return;
				}
				id = reply["id"].ToString();
				res.Close();
			} else if (type == "smsserver") {
				if (password=="***")
					password="YOUR_PASSWORD";

				// Like smsserver-old, but it sends only the date part and adds name, ref and site.
				string url = "http://sms.velora.example/admin/notification.php?context=smsserver&message=sms:" + System.Web.HttpUtility.UrlEncode(mobile) + "&text=" + System.Web.HttpUtility.UrlEncode(message) + "&id=0&date=" + DateTime.Now.ToString("yyyy-MM-dd") + "&email=" + System.Web.HttpUtility.UrlEncode(p["returnemail"]) + "&phone=" + System.Web.HttpUtility.UrlEncode(p["returnphone"]) + "&name=" + System.Web.HttpUtility.UrlEncode(name) + "&ref=" + System.Web.HttpUtility.UrlEncode(reference) + "&site=" + System.Web.HttpUtility.UrlEncode(site);
				System.Uri uri = new System.Uri(url);
				g.WriteLog(url);
				System.Net.HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(uri);
				System.Net.HttpWebResponse res = (HttpWebResponse)req.GetResponse();
				Stream strm = res.GetResponseStream();
				StreamReader reader = new StreamReader(strm, System.Text.Encoding.GetEncoding("utf-8"));
				string strData = "";

				strData = reader.ReadToEnd();

				Hashtable reply = null;
				g.WriteLog(strData);

				try {
					reply = (Hashtable)Library.JSON.JsonDecode(strData);				
				} catch {
				}

				if (reply==null)
					WriteIni(1002,"Server Error");

				if (reply["status"].ToString()!="0") {
					WriteIni(1003,reply["message"].ToString());
					res.Close();
					return;
				}
				id = reply["id"].ToString();
				res.Close();
			}

			// Both successful JSON branches reach this line. So does any type that matches no
			// branch, which sends nothing and reports "Success {0}".
			WriteIni(1,"Success {"+id+"}");
		}

		private static void WriteIni(int i, string Message)
		{
			g.WriteLog(Message);
			// int.Parse throws on a reference that is not numeric. The number is zero-padded to
			// nine digits, so ref 192 writes "in-sms-send-000000192.txt", and a later result for
			// the same ref overwrites that file.
			int n = int.Parse(reference);
			TextWriter tw = new StreamWriter(g.filepath + "interface\\in-sms-send-" + n.ToString("000000000") + ".txt");
			string output = n.ToString("000000000") + " " + DateTime.Now.ToString("dd/MM/yy  ") + DateTime.Now.ToString("HH:mm:ss  ") + "sms-send  result    ";
			string message = "ref=" + n.ToString() + "|result=" + i.ToString() + "|meaning=" + Message + "|to=" + p["to"] + "|message=" + p["message"].Replace('\r',' ').Replace('\n',' ') + "|";
			// In the custom format, the spaces after "000" are literal, so a length of 57 becomes
			// "057" followed by seven spaces.
			output += message.Length.ToString("000       ");
			output += " ".PadRight(10,' ');
			output += " ".PadRight(10,' ');
			output += " ".PadRight(10,' ');
			output += " ".PadRight(10,' ');
			// PadRight only widens the text, so a message longer than 200 characters is written in
			// full.
			output += message.PadRight(200,' ');
			tw.WriteLine(output);
			tw.Close();

			// Code 1 lets the caller continue with further messages. Any other code ends the
			// process with that exit code.
			if (i!=1)
				Environment.Exit(i);
		}
	}
}
