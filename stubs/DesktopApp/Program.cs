// Stand-in of the vendor's desktop app, as a console program: listens at ws://localhost:8080/ws, prints each message
// it receives on one line, and sends each line of standard input, "MESSAGE_TYPE_ID PAYLOAD_JSON", as a request.
namespace DesktopApp;

public static class Program
{
    public static void Main()
    {
        using var server = new DesktopAppServer();
        server.Start();
        Console.WriteLine("DesktopApp listening on ws://localhost:8080/ws");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0)
                continue;
            var space = line.IndexOf(' ');
            var messageTypeId = space < 0 ? line : line.Substring(0, space);
            var payload = space < 0 ? "" : line.Substring(space + 1).Trim();
            try
            {
                Console.WriteLine("sent " + server.Send(messageTypeId, payload.Length == 0 ? "{}" : payload));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("not sent: " + e.Message);
            }
        }
    }
}
