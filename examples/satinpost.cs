#:project ../src/Library/Library.csproj
#:property PublishAot=false
// Example: satinPost's jobs, for programs that use it. It posts a record to the ticket portal,
// uploads the file named on its command line into a site's folder and prints the record's
// templates, showing each return code. Failures of the post are logged through Library.G.
// Under the stand-in: python3 stubs/gateways.py 8089 /tmp/out dotnet run examples/satinpost.cs README.md
using Library;

G g = new G("satinpost", "satinpost.txt", Path.GetTempPath());
satinPost ticket = new satinPost();
ticket.add("record_type", "job");
ticket.add("action", "insert");
ticket.add("customer", "Demo Customer");
ticket.add("phone", "0400000000");
Console.WriteLine("post: " + ticket.post(g.WriteLog));
Console.WriteLine("postfile: " + ticket.postfile(args[0], "demo"));
Console.WriteLine("print: " + ticket.print());
