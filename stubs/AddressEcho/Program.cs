// Stands in for the public-address service FastShare asks at each start (AppConfig.PublicAddressUrl,
// by default https://api.ipify.org): it answers every HTTP request with the caller's IP address as
// plain text. It listens on loopback only, on the port given on the command line.
//
//   dotnet run --project stubs/AddressEcho -- 8099
//   then set "PublicAddressUrl": "http://127.0.0.1:8099/" in FastShare's settings.json.
using System.Net;
using System.Text;

if (args.Length != 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: AddressEcho <port>");
    return 2;
}

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Answering with the caller's address on http://127.0.0.1:{port}/");
while (true)
{
    var context = await listener.GetContextAsync();
    byte[] body = Encoding.UTF8.GetBytes(context.Request.RemoteEndPoint.Address.ToString());
    context.Response.ContentType = "text/plain";
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
